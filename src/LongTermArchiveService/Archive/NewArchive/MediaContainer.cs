/*
 * Wraps one storage container and passes each archive operation straight to it: chunk writes,
 * flushes, archive loading and unloading, size and pending-write queries, deletion by source and
 * file shrinking. Readers built by this class are handed the same storage container, so reads and
 * writes go through one shared object. The class keeps no state of its own beyond that container.
 */
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using Serilog;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class MediaContainer : IMediaContainer
    {
        readonly IStorageContainer _storageContainer;
        protected readonly object ObjLocker = new object();
        public MediaContainer(
            IStorageContainer storageContainer)
        {
            // Rejecting null here makes a bad setup fail at construction rather than at the first
            // forwarded call.
            if (storageContainer == null) throw new ArgumentNullException("storageContainer");
            _storageContainer = storageContainer;
        }
        public void WriteAsync(MediaChunk mediaChunk)
        {
            _storageContainer.WriteAsync(mediaChunk);
        }
        /// <summary>
        /// The default timeout is 20 * 1000 = 20000; the container's result is returned unchanged.
        /// </summary>
        public bool FlushPendingWriteChunks(Guid driveId, int timeout = 20 * 1000)
        {
            return _storageContainer.FlushPendingWriteChunks(driveId, timeout);
        }
        public IMediaReader<MediaDescription> CreateMediaReader(MediaDescription mediaDescription, bool needDeepLogging)
        {
            // Each call builds a new reader over the shared storage container; the flag is passed
            // to the reader as given.
            return new MultiThinningLayersMediaReader(mediaDescription, _storageContainer, needDeepLogging);
        }
        public void LoadAchive()
        {
            _storageContainer.LoadAchive();
        }
        public void UnloadAchive()
        {
            _storageContainer.UnloadAchive();
        }
        public IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos()
        {
            // Descriptions come from the container's file cache, not from a fresh scan.
            return _storageContainer.FilesCache.GetArchiveDescriptionInfos();
        }
        public void UpdateDescriptionsFiles()
        {
            _storageContainer.UpdateDescriptionsFiles();
        }
        public long GetArchiveSizeOnDriveInBytes(Guid driveId)
        {
            return _storageContainer.GetArchiveSizeOnDriveInBytes(driveId);
        }
        public IArchivePendingWriteCounters GetPendingWriteCounters()
        {
            return _storageContainer.GetPendingWriteCounters();
        }
        public void DeleteFilesForSources(IEnumerable<Guid> sourcesIds)
        {
            _storageContainer.DeleteFilesBySources(sourcesIds);
        }
        public void ShrinkAndCloseFile(MediaDescription mediaDescription)
        {
            // One description can expand into several internal descriptions, and each one is
            // passed to the container separately.
            foreach (MediaDescriptionInternal mediaDescriptionInternal in MediaDescriptionInternal.GetMediaDescriptionsInternal(mediaDescription))
            {
                _storageContainer.TryShrinkAndCloseFile(mediaDescriptionInternal);
            }
        }
    }
}
