/*
 * Keeps a flow of bytes written per channel and media type, and reports it in megabits per second.
 * AddWriteStatistic creates the FlowPerSecondStatistics for a key on first use and feeds bytes to
 * it. GetWriteStatistic converts the current flow.
 */
using System;
using System.Collections.Concurrent;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.Archiving
{
    public class WriteStatisticProvider
    {
        private const int AverageIntervalMs = 5000;
        
        private readonly ConcurrentDictionary<Key, FlowPerSecondStatistics> _writeToArchiveStatisticBytes =
            new ConcurrentDictionary<Key, FlowPerSecondStatistics>();

        /// <summary>
        /// Compares by value, so the dictionary finds the same entry for an equal channel and media
        /// type.
        /// </summary>
        private class Key
        {
            private readonly Guid _channelId;
            private readonly MediaTypes _mediaType;

            public Key(Guid channelId, MediaTypes mediaType)
            {
                _channelId = channelId;
                _mediaType = mediaType;
            }

            private bool Equals(Key other)
            {
                return _channelId.Equals(other._channelId) && _mediaType == other._mediaType;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Key) obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return (_channelId.GetHashCode() * 397) ^ (int) _mediaType;
                }
            }
        }

        public void AddWriteStatistic(Guid channelId, MediaTypes mediaType, int bytesWrote)
        {
            var key = new Key(channelId, mediaType);
            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored.
            _writeToArchiveStatisticBytes.GetOrAdd(key, newKey => new FlowPerSecondStatistics(AverageIntervalMs, AverageIntervalMs)).AddValueToFlow(bytesWrote);
        }

        public double GetWriteStatistic(Guid channelId, MediaTypes mediaType)
        {
            var key = new Key(channelId, mediaType);
            if (_writeToArchiveStatisticBytes.TryGetValue(key, out var stat))
            {
                // Multiplies bytes per second by 8 and divides by 1024 twice, so 1310720 bytes/s
                // gives 10. A missing key or a null flow gives 0.
                return (stat.FlowPerSecond ?? 0) * 8.0 / 1024.0 / 1024.0;
            }

            return 0;
        }
    }
}
