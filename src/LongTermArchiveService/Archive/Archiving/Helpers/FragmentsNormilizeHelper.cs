/*
 * Reduces recording fragments to a sorted list with no overlaps and no short gaps. Each fragment
 * becomes an Open event and a Close event. The events are sorted, a sweep unites fragments that
 * overlap or touch, and a final pass joins neighbours whose gap is within a given number of
 * seconds. Every output fragment takes the type of the first input fragment. A second method
 * merges archive date-time intervals that meet on the same calendar date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal class FragmentEvent : IComparable<FragmentEvent>
    {
        public readonly DateTime EventTime;
        public readonly EventType EventType;

        public FragmentEvent(DateTime eventTime, EventType eventType)
        {
            EventTime = eventTime;
            EventType = eventType;
        }

        /// <summary>
        /// Orders by time, then by EventType, so an Open comes before a Close at the same instant.
        /// This keeps fragments that only touch, such as [1,2] and [2,3], in one union.
        /// </summary>
        public int CompareTo(FragmentEvent other)
        {
            var compareTime = EventTime.CompareTo(other.EventTime);
            if (compareTime != 0)
                return compareTime;

            return EventType.CompareTo(other.EventType);
        }
    }


    internal class FragmentsNormilizeHelper
    {
       
        /// <summary>
        /// Empty input returns an empty list. Example with a 5-second limit: [0,10], [3,8] and
        /// [12,20] become [0,10] and [12,20] in the sweep, and the 2-second gap between them then
        /// joins them into [0,20].
        /// </summary>
        public static List<RecordFragment> NormalizeFragmentsList(List<RecordFragment> fragments, double timeBeetweenFragmentsSecs)
        {
            var fragmentType =
                fragments.Any() ? fragments.First().FragmentType : FragmentTypes.Normal;
            

            return MergeFragments(
                SweepLineAlgorithm(
                    PrepareSortedFragmentEvents(fragments),
                    fragmentType),
                fragmentType,
                timeBeetweenFragmentsSecs);
        }

        /// <summary>
        /// Works on a sorted copy, so the caller's list keeps its order. An interval is folded into
        /// the previous result when the previous end and its start fall on the same calendar date.
        /// The merged end is the later of the two ends, and ChannelId comes from the current
        /// interval. Example: day 1 10:00–12:00 and day 1 18:00 to day 2 02:00 become day 1 10:00
        /// to day 2 02:00.
        /// </summary>
        public static List<ArchiveDateTimeInterval> NormalizeArchviveDateTimeIntervalsList(List<ArchiveDateTimeInterval> intervals)
        {
            var intervalsCopy = new List<ArchiveDateTimeInterval>(intervals);
            intervalsCopy.Sort();
            var finalInterval = new List<ArchiveDateTimeInterval>();

            foreach (var currentInterval in intervalsCopy)
            {
                if (finalInterval.Count > 0 &&
                    finalInterval.Last().EndArchiveDateTime.Date == currentInterval.StartArchiveDateTime.Date)
                {
                    var newInterval =
                        new ArchiveDateTimeInterval(finalInterval.Last().StartArchiveDateTime,
                            currentInterval.EndArchiveDateTime > finalInterval.Last().EndArchiveDateTime
                                ? currentInterval.EndArchiveDateTime
                                : finalInterval.Last().EndArchiveDateTime,
                            currentInterval.ChannelId);
                    finalInterval.RemoveAt(finalInterval.Count - 1);
                    finalInterval.Add(newInterval);
                }
                else
                {
                    finalInterval.Add(currentInterval);
                }
            }

            return finalInterval;
        }
        
        /// <summary>
        /// Expects the sorted, disjoint output of the sweep. A merged fragment replaces the last
        /// result, so a chain of short gaps collapses into one fragment. With a 2-second limit,
        /// [0,10], [11,20] and [21,30] become [0,30].
        /// </summary>
        private static List<RecordFragment> MergeFragments(List<RecordFragment> fragments, FragmentTypes fragmentType, double timeBeetweenFragmentsSecs)
        {
            var res = new List<RecordFragment>();

            foreach (var nextFragment in fragments)
            {
                var curFragment = nextFragment;

                if (res.Count > 0)
                {
                    var prevFragment = res.Last();

                    // Объединяем, если это очень близкие фрагменты, то есть разрыв между фрагментами <=  timeBeetweenFragmentsSecs
                    var span = Math.Abs((prevFragment.ToTimeUtc - curFragment.FromTimeUtc).TotalSeconds);
                    if (span <= timeBeetweenFragmentsSecs)
                    {
                        res.RemoveAt(res.Count - 1);
                        curFragment = new RecordFragment(prevFragment.FromTimeUtc, curFragment.ToTimeUtc, fragmentType);
                    }
                }

                res.Add(curFragment);
            }

            return res;
        }

        /// <summary>
        /// counter is the number of fragments open at the current event. At zero, the event starts
        /// a new union after the finished one is flushed. While it is positive, each event moves
        /// the union's end forward. Each Close is sorted after its own Open, so the counter never
        /// drops below zero. Example: [1,4], [2,3] and [6,7] give [1,4] and [6,7].
        /// </summary>
        private static List<RecordFragment> SweepLineAlgorithm(List<FragmentEvent> sortedFragmentEvents, FragmentTypes fragmentType)
        {
            var res = new List<RecordFragment>();

            int counter = 0;

            // This initial value never reaches the result, because needToAddPrevToRes stays false
            // until the first event replaces it.
            RecordFragment prevFragment = new RecordFragment(DateTime.MinValue, DateTime.MinValue, fragmentType);
            bool needToAddPrevToRes = false;

            foreach (var el in sortedFragmentEvents)
            {
                if (counter == 0)
                {
                    if (needToAddPrevToRes)
                        res.Add(prevFragment);

                    prevFragment = new RecordFragment(el.EventTime, el.EventTime, fragmentType);
                    needToAddPrevToRes = true;
                }

                // Checked before the counter changes, so the Close that ends a union still extends
                // the union to that Close's time.
                if (counter > 0)
                {
                    prevFragment = new RecordFragment(prevFragment.FromTimeUtc, el.EventTime, fragmentType);
                }

                if (el.EventType == EventType.Open)
                {
                    counter++;
                }

                if (el.EventType == EventType.Close)
                {
                    counter--;
                }
            }


            // Adds the last union, since no later zero-counter event would flush it.
            if (needToAddPrevToRes)
                res.Add(prevFragment);
            return res;
        }

        private static List<FragmentEvent> PrepareSortedFragmentEvents(List<RecordFragment> fragments)
        {
            var res = new List<FragmentEvent>();

            foreach (var fragment in fragments)
            {
                var from = fragment.FromTimeUtc;
                var to = fragment.ToTimeUtc;

                // Reversed fragments are swapped so that their Open never sorts after their Close.
                if (from > to)
                {
                    var t = from;
                    from = to;
                    to = t;
                }

                res.Add(new FragmentEvent(from, EventType.Open));
                res.Add(new FragmentEvent(to, EventType.Close));
            }

            res.Sort();
            return res;
        }
    }

}
