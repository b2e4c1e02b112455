/*
 * Base class for items queued for archiving, keyed by channel and time; each subclass supplies its
 * own Dispose.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving
{
    public abstract class ArchiveSaveableElement: IDisposable
    {
        public Guid ChannelId;
        public DateTime Time;

        protected ArchiveSaveableElement(DateTime time, Guid channelId)
        {
            Time = time;
            ChannelId = channelId;
        }

        public abstract void Dispose();
    }
}
