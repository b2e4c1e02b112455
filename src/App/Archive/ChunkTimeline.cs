/*
 * Keeps a timeline of recorded times and positions. It holds a state with the first and last saved
 * markers, a thinned list of markers, and time ranges that merge when records are close together.
 * Each Record call updates the markers and state first and the ranges second. Appending builds a
 * new array, while merging overwrites the last slot of the current array in place.
 */
using System;
using System.Linq;

namespace App.Archive
{
    internal class ChunkTimeline
    {
        public TimeRange[] timeRanges;
        public TimeMarker[] markers;
        public TimelineState current;

        private bool isFirst = true;

        public ChunkTimeline(TimelineState state)
        {
            timeRanges = new TimeRange[0];
            markers = new TimeMarker[0];
            current = state;
        }

        public void Record(bool skipMarker, DateTime time, long position)
        {
            UpdateMarkers(skipMarker, time, position);
            UpdateTimeRanges(time);
        }

        private void UpdateMarkers(bool skipMarker, DateTime time, long position)
        {
            var marker = new TimeMarker(time, position);

            // On the first record only, the FirstSaved marker keeps its time but takes the
            // position of this record.
            if (isFirst)
            {
                current = new TimelineState(new TimeMarker(current.FirstSaved.TimeUtc(), position), current.LastSaved, current.FileLength, current.PrevFileId, current.NextFileId, current.DeepnessInfo);
            }
            isFirst = false;

            // The LastSaved marker always moves to the latest record, even when skipMarker is
            // set.
            current = new TimelineState(current.FirstSaved, marker, current.FileLength, current.PrevFileId, current.NextFileId, current.DeepnessInfo);
            if (skipMarker)
            {
                return;
            }
            var existing = markers;
            var count = existing.Length;
            // The first two records that are not skipped are always kept as markers.
            if (count < 2)
            {
                AppendMarker(count, marker);
                return;
            }

            // Say markers sit at 0 s and 1 s. A record at 2 s is under 3 s from the 0 s marker, so
            // it replaces the 1 s marker. A record at 4 s is appended instead.
            if (Math.Abs((existing[existing.Length - 2].TimeUtc() - time).TotalSeconds) < 3)
            {
                existing[existing.Length - 1] = marker;
                return;
            }
            AppendMarker(count, marker);
        }

        private void UpdateTimeRanges(DateTime time)
        {
            var ranges = timeRanges;
            var count = ranges.Length;

            if (count < 1)
            {
                AppendTimeRange(time);
                return;
            }
            // A time within 3 s of the last range's end, before or after it, becomes the new end.
            // Any other time starts a new zero-length range at that time.
            if (Math.Abs((ranges.Last().ToTimeUtc - time).TotalSeconds) < 3)
            {
                ranges[ranges.Length - 1] = new TimeRange(ranges.Last()
                    .FromTimeUtc, time);
                return;
            }
            AppendTimeRange(time);
        }

        private void AppendMarker(int count, TimeMarker marker)
        {
            var extended = new TimeMarker[count + 1];
            Array.Copy(
                markers,
                extended,
                count);
            extended[count] = marker;
            markers = extended;
        }

        private void AppendTimeRange(DateTime time)
        {
            TimeRange[] ranges = timeRanges;
            var extended = new TimeRange[ranges.Length + 1];
            Array.Copy(
                ranges,
                extended,
                ranges.Length);
            extended[ranges.Length] = new TimeRange(time, time);
            timeRanges = extended;
        }
    }
}
