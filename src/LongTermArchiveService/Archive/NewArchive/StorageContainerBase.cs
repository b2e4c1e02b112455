/*
 * Base for a storage container that writes media chunks to a set of drives and creates the archive
 * files they land in. Unless read-only, the constructor builds one chunk writer per drive, and all
 * of them share the synchronizer holder, queue storage, description-to-drive bindings and
 * pending-write counters. WriteAsync binds a new description to a random drive and puts a copy of
 * each chunk on that description's queue. CreateFileOrNull closes the previous file's writer, asks
 * the subclass to create a file, and records it in the cache and the drive statistics. Subclasses
 * supply the file cache, loading, deletion and status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal abstract class StorageContainerBase : IStorageContainer, ILinksLoader, IFileCreator
    {
        /// <summary>
        /// One synchronizer per media description, shared with every chunk writer and used here to
        /// swap the current file writer.
        /// </summary>
        public readonly StorageWriteSynchronizerHolder SyncHolder = new StorageWriteSynchronizerHolder();
        private readonly IQueuesStorage _queuesStorage = new QueuesStorage();
        private readonly IFilesKeeper _filesKeeper;
        protected readonly IDrivesStatistic DrivesStatistic = new DrivesStatistic();
        protected readonly IDrivesWorkStatistic DrivesWorkStatistic = new DrivesWorkStatistic();
        protected readonly List<IStorageDrive> StorageDrives;
        protected readonly List<IChunksWriter> ChunksWriters;
        private readonly IDescriptionBindings _descriptionBindings = new DescriptionBindings();
        private readonly ArchivePendingWriteCountersHolder _archivePendingWriteCountersHolder = new ArchivePendingWriteCountersHolder();
        protected readonly IMediaDescriptionsInfo MediaDescriptionsInfo;
        protected IDrivesAvailability DrivesAvailability;
        private readonly Dictionary<Guid, AsyncFilesDeleteExecutor> _driveToDeleteExecutor;
        protected IAvailableSpaceCalculator AvailableSpaceCalculator;
        protected bool ReadonlyMode;
        /// <summary>
        /// Per-thread map from description to its queue, so repeated writes from one thread skip
        /// the shared queue storage lookup.
        /// </summary>
        private readonly ThreadLocal<Dictionary<MediaDescription, ChunksQueue>> _localCache = new ThreadLocal<Dictionary<MediaDescription, ChunksQueue>>(() => new Dictionary<MediaDescription, ChunksQueue>());

        protected StorageContainerBase(IDrivesAvailability drivesAvailability,
            List<IStorageDrive> storageDrives, IFilesCache filesCache, IWriteStatisticUpdater writeStatisticUpdater,
            IFilesKeeper filesKeeper, IMediaDescriptionsInfo mediaDescriptionsInfo, WritingResultCallbacks writingResultCallbacks,
            bool readonlyMode)
        {
            DrivesAvailability = drivesAvailability;
            MediaDescriptionsInfo = mediaDescriptionsInfo;
            StorageDrives = storageDrives;
            ReadonlyMode = readonlyMode;
            _filesKeeper = filesKeeper;
            // In read-only mode ChunksWriters stays null, which UnloadAchive checks; the delete
            // executors below are created in both modes.
            if (!ReadonlyMode)
            {
                ChunksWriters = new List<IChunksWriter>();
                for (int i = 0; i < StorageDrives.Count; i++)
                {
                    IFileCreator fileCreator = this;
                    // Each writer gets its own thinning filter, while its drive id and sequential
                    // frame count come from its own drive.
                    ThinningFilter thinningFilter = new ThinningFilter(new ThinningRuleProvider(MediaDescriptionsInfo));
                    var context = new ChunkWriterContext(storageDrives[i].StorageDriveInfo.DriveId, filesCache, SyncHolder, _queuesStorage, _descriptionBindings, writeStatisticUpdater, fileCreator, _archivePendingWriteCountersHolder, FilesKeeper, MediaDescriptionsInfo, writingResultCallbacks, storageDrives[i].StorageDriveInfo.SequentialWriteFramesCount, thinningFilter);
                    IChunksWriter chunksWriter = new ChunksWriter(context);
                    ChunksWriters.Add(chunksWriter);
                }
            }
            // Delete executors are keyed by drive id, one per drive, each named after its drive.
            _driveToDeleteExecutor = new Dictionary<Guid, AsyncFilesDeleteExecutor>();
            foreach (var drive in storageDrives)
            {
                var executor = new AsyncFilesDeleteExecutor($"async file delete executor driveId={drive.StorageDriveInfo.DriveId}");
                _driveToDeleteExecutor.Add(drive.StorageDriveInfo.DriveId, executor);
            }
        }

        public abstract IFilesCache FilesCache { get; }

        public abstract Guid ContainerId { get; }

        public IFilesKeeper FilesKeeper => _filesKeeper;

        public abstract FileLinks LoadFileLinks(FileWithPtr file);

        protected abstract long DeleteFilesPortionInBytes { get; }

        public long GetArchiveSizeOnDriveInBytes(Guid driveId)
        {
            return AvailableSpaceCalculator.GetArchiveSizeOnDriveInBytes(driveId);
        }

        public abstract void LoadAchive();

        public abstract void UpdateDescriptionsFiles();

        public FileCreateResult CreateFileOrNull(FileCreationInfo fileCreationInfo)
        {
            var delayLog = new DelayLog(1500);

            delayLog.Start("");
            StorageWriteSynchronizer writeSynchronizer = SyncHolder.GetSynchronizer(fileCreationInfo.MediaDescriptionInternal);
            delayLog.Stop("SyncHolder.GetSynchronizer");

            delayLog.Start("");
            FileWithPtr prevFile = FilesCache.TryGetLastFile(fileCreationInfo.MediaDescriptionInternal);
            delayLog.Stop("FilesCache.TryGetLastFile");

            delayLog.Start("");
            // A previous file still open for writing is switched to reading before its replacement
            // is created.
            if (prevFile != null && File.GetFile(prevFile.IntPtr).FileStatus == FileStatuses.WritingAndReading)
            {
                SetFileStatusAsReading(prevFile);
            }
            delayLog.Stop("SetFileStatusAsReading");

            DeepnessInfo deepnessInfo = GetDeepnessInfo(fileCreationInfo.MediaDescriptionInternal);

            delayLog.Start("");
            // Returns null when the subclass could not create a file; by then the previous writer
            // has been disposed either way.
            var createResult = CreateNewFile(writeSynchronizer, fileCreationInfo, prevFile, deepnessInfo);
            delayLog.Stop("CreateNewFile");

            return createResult;
        }

        public void WriteAsync(MediaChunk mediaChunk)
        {
            if (ReadonlyMode)
            {
                throw new ArchiveInternalException("Attempting to write to the archive in read-only mode.");
            }
            MediaDescription description = mediaChunk.Description;
            ChunksQueue queue;
            // The thread-local cache is checked first; on a miss, the shared storage decides
            // whether this description is new.
            if (!_localCache.Value.TryGetValue(description, out queue))
            {
                // A description with no queue yet is bound to a randomly chosen drive. With zero
                // drives, the chunk is logged as an error and dropped without being counted or
                // queued.
                if (!_queuesStorage.ContainsKey(description))
                {
                    if (StorageDrives.Count == 0)
                    {
                        ArchiveLogger.ErrorLog.LogError("No disks for recording archive.");
                        return;
                    }
                    Random random = new Random();
                    IStorageDrive storageDrive = StorageDrives[random.Next(StorageDrives.Count)];
                    _descriptionBindings.Bind(storageDrive.StorageDriveInfo.DriveId, description);
                }
                queue = _queuesStorage.GetQueue(description);
                _localCache.Value.Add(description, queue);
            }
            // The chunk from CreateCopy, not the caller's object, is what gets counted and queued.
            // Counting happens before the enqueue, so the chunk is already counted by the time a
            // writer can take it.
            MediaChunk chunk = mediaChunk.CreateCopy();
            _archivePendingWriteCountersHolder.Add(chunk);
            queue.Queue.Enqueue(chunk);
        }

        public bool FlushPendingWriteChunks(Guid driveId, int timeout)
        {
            // Precondition: the container is not read-only and driveId is one of the constructor's
            // drives, since only then does a matching writer exist to flush.
            return ChunksWriters.Find(writer => writer.DriveId == driveId)
                                .FlushPendingWriteChunks(timeout);
        }

        public virtual void UnloadAchive()
        {
            if (ChunksWriters == null)
            {
                return;
            }
            // Every writer gets Terminate(0) before any gets Terminate(600000), so the zero call
            // reaches all writers before the first 600000 call is made.
            foreach (IChunksWriter chunksWriter in ChunksWriters)
            {
                chunksWriter.Terminate(0);
            }
            foreach (IChunksWriter chunksWriter in ChunksWriters)
            {
                chunksWriter.Terminate(600000);
            }
        }

        public Archiving.IArchivePendingWriteCounters GetPendingWriteCounters()
        {
            return _archivePendingWriteCountersHolder;
        }

        public abstract void DeleteFilesBySources(IEnumerable<Guid> sourcesIds);
        public abstract void TryShrinkAndCloseFile(MediaDescriptionInternal mediaDescription);

        public abstract IFileReader CreateFileReader(FileWithPtr file);

        private FileCreateResult CreateNewFile(StorageWriteSynchronizer writeSynchronizer, FileCreationInfo fileCreationInfo,
            FileWithPtr prevFile, DeepnessInfo deepnessInfo)
        {
            var delayLog = new DelayLog(1500);
            // The old writer is disposed and cleared under the synchronizer lock, so code reading
            // FileWriter under that lock sees either the live writer or null.
            lock (writeSynchronizer.ObjLocker)
            {
                if (writeSynchronizer.FileWriter != null)
                {
                    delayLog.Start("");
                    writeSynchronizer.FileWriter.Dispose();
                    writeSynchronizer.FileWriter = null;
                    delayLog.Stop("writeSynchronizer.FileWriter.Dispose();");
                }
            }

            delayLog.Start("");
            var fileCreateInfo = new FileCreateInfo(fileCreationInfo, prevFile, deepnessInfo, false);
            // File creation runs outside the lock; in that window FileWriter is null.
            FileCreateResult createResult = TryCreateFile(fileCreateInfo);
            delayLog.Stop("TryCreateFile");

            // On failure, FileWriter stays null and nothing is added to the cache or the
            // statistics.
            if (createResult == null)
            {
                return null;
            }

            lock (writeSynchronizer.ObjLocker)
            {
                writeSynchronizer.FileWriter = createResult.Writer;
            }

            delayLog.Start("");
            FilesCache.AddFile(createResult.FileWithPtr);

            // The header's file length is the amount recorded as created on the file's drive, both
            // in the running totals and in the periodic work log.
            var totalLength = createResult.FileWithPtr.File.FileHeader.FileLength;

            DrivesStatistic.AddCreatedBytes(createResult.FileWithPtr.File.FileInitializer.DriveId, totalLength);
            DrivesWorkStatistic.AddCreateBytesOnDrive(createResult.FileWithPtr.File.FileInitializer.DriveId, totalLength);

            delayLog.Stop("FilesCache.AddFile(createResult.File)");

            return createResult;
        }

        protected abstract FileCreateResult TryCreateFile(FileCreateInfo info);

        protected abstract DeepnessInfo GetDeepnessInfo(MediaDescriptionInternal mediaDescription);

        protected abstract bool TryDelete(FileWithPtr file);

        protected abstract void SetFileStatusAsReading(FileWithPtr file);
        protected abstract void SetFileStatusAsWaitingDeletion(FileWithPtr file);
    }
}
