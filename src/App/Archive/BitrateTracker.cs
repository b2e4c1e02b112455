/*
 * Tracks byte flow for each pair of id and media type and reports it in megabits per second.
 * AddSample creates a FlowPerSecondStatistics for a pair on first use and feeds bytes into it.
 * GetMegabitsPerSecond reads that statistic back. The shared concurrent dictionary lets both
 * methods be called from several threads.
 */
using System;
using System.Collections.Concurrent;
using JetBrains.Annotations;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;

namespace App.Archive
{
    public class BitrateTracker
    {
        /// <summary>
        /// Dictionary key whose equality and hash cover both the id and the media type, so one id
        /// under two media types is tracked separately.
        /// </summary>
        private class TrackerKey
        {
            private readonly Guid id;
            private readonly MediaTypes mediaType;

            public TrackerKey(Guid id, MediaTypes mediaType)
            {
                this.id = id;
                this.mediaType = mediaType;
            }

            private bool Equals(TrackerKey other)
            {
                return id.Equals(other.id) && mediaType == other.mediaType;
            }

            public override bool Equals([CanBeNull] object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj.GetType() != GetType())
                {
                    return false;
                }
                return Equals((TrackerKey)obj);
            }

            public override int GetHashCode()
            {
                return id.GetHashCode() * 397 ^ (int)mediaType;
            }
        }

        private readonly ConcurrentDictionary<TrackerKey, FlowPerSecondStatistics> statistics = new ConcurrentDictionary<TrackerKey, FlowPerSecondStatistics>();

        public void AddSample(Guid id, MediaTypes mediaType, int bytes)
        {
            var key = new TrackerKey(id, mediaType);
            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored and returned to every caller.
            statistics.GetOrAdd(key, newKey => new FlowPerSecondStatistics(5000, 5000))
                .AddValueToFlow(bytes);
        }

        public double GetMegabitsPerSecond(Guid id, MediaTypes mediaType)
        {
            var key = new TrackerKey(id, mediaType);
            if (statistics.TryGetValue(key, out var flow))
            {
                // A null flow counts as zero. For example, a flow of 131072 gives 131072 * 8 /
                // 1048576 = 1.0.
                return (flow.FlowPerSecond ?? 0) * 8.0 / 1024.0 / 1024.0;
            }
            return 0;
        }
    }
}
