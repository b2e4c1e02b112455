/*
 * Disposable base for archive entries, holding a mutable timestamp and Guid set by its protected
 * constructor.
 */
using System;

namespace ArchiveFrames
{
    public abstract class ArchiveEntryBase : IDisposable
    {
        public Guid Id;
        public DateTime Timestamp;

        public abstract void Dispose();

        protected ArchiveEntryBase(DateTime timestamp, Guid id)
        {
            Timestamp = timestamp;
            Id = id;
        }
    }
}
