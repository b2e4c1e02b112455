/*
 * Routes writes, flushes, reader creation and size queries to a media container, which the derived
 * class finds either from a media description or from a drive id. Loading, unloading and state
 * reporting are left entirely to the derived class. Reads and size queries treat a missing
 * container as "nothing there" and answer null or zero, while writes and flushes use the container
 * directly.
 */
using System;
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal abstract class ArchiveWriterReadingBase : IArchiveWriting, IArchiveReading, IArchiveLoading
    {
        protected abstract IMediaContainer GetMediaContainer(MediaDescription mediaDescription);

        protected abstract IMediaContainer GetMediaContainer(Guid driveId);

        public abstract void LoadArchive();

        public abstract void UnloadAchive();

        public abstract ArchiveStateInfo GetArchiveInfo();

        public void WriteAsync(MediaChunk mediaChunk)
        {
            // Only the container lookup is timed, not the write, so a slow lookup of the
            // description is logged under the lookup's name.
            var delayLog = new DelayLog(1500);
            delayLog.Start("");
            IMediaContainer mediaContainer = GetMediaContainer(mediaChunk.Description);
            delayLog.Stop("ArchiveWriterReadingBase.GetMediaContainer");
            
            mediaContainer.WriteAsync(mediaChunk);
        }

        /// <summary>
        /// The default timeout goes to the container unchanged, together with the drive id.
        /// </summary>
        public bool FlushPendingWriteChunks(Guid driveId, int timeout = 20000)
        {
            var mediaContainer = GetMediaContainer(driveId);
            return mediaContainer.FlushPendingWriteChunks(driveId, timeout);
        }

        public IMediaReader<MediaDescription> TryCreateMediaReader(MediaDescription mediaDescription, bool needDeepLogging = false)
        {
            var mediaContainer = GetMediaContainer(mediaDescription);
            if (mediaContainer == null)
            {
                return null;
            }

            return mediaContainer.CreateMediaReader(mediaDescription, needDeepLogging);
        }

        public long TryGetArchiveSizeOnDriveInBytes(Guid driveId)
        {
            var mediaContainer = GetMediaContainer(driveId);
            if (mediaContainer == null)
            {
                return 0;
            }

            return mediaContainer.GetArchiveSizeOnDriveInBytes(driveId);
        }
    }
}
