/*
 * An archive event pairs a timestamp with an event type and sorts chronologically, using the event
 * type to order events that share a timestamp.
 */
using System;
using System.Collections.Concurrent;
using LongTermArchiveService.Archive.NewArchive;
namespace ArchiveCore
{
    internal class ArchiveEvent : IComparable<ArchiveEvent>
    {
        public readonly DateTime timestamp;
        public readonly EventType eventType;
        public ArchiveEvent(DateTime time, EventType eventType)
        {
            timestamp = time;
            this.eventType = eventType;
        }

        /// <summary>
        /// A zero result needs both the timestamp and the event type to match.
        /// </summary>
        public int CompareTo(ArchiveEvent other)
        {
            int compRes = timestamp.CompareTo(other.timestamp);
            return compRes != 0 ? compRes : eventType.CompareTo(other.eventType);
        }
    }
}
