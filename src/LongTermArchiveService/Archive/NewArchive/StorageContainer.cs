/*
 * Stores archive files across several storage drives and manages their whole life, from loading
 * through writing and reading to deletion. LoadAchive reads every drive's indexes and files in
 * parallel and builds one DriveManager per drive. It then feeds all files, in time order, into the
 * shared files cache, the free-space calculator and the media descriptions, and starts a
 * background thread. TryCreateFile picks a drive by duplicate flag, availability and priority,
 * freeing space on a full drive first. All deletions go through one queue, _filesForDelete, that
 * is drained under _filesForDeleteLock. Creating, reading and deleting look up _driveManagers by
 * drive id, so LoadAchive must run first.
 */
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive.Archiving.Helpers;
using LongTermArchiveService.Archive.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LongTermArchiveService.Archive.NewArchive
{
    [KostilBigFileTestIgnore]
    internal class StorageContainer : StorageContainerBase
    {
        #region Static Members

        private const string DescriptionsFileName = "06cfa7e917964f50ae1c0e39395ee808.dsc";
        #endregion

        #region Members

        /// <summary>
        /// Maps drive id to its DriveManager. LoadAchive rebuilds it after all load tasks finish,
        /// and every file operation looks up its drive here, so a drive that failed to load has no
        /// entry.
        /// </summary>
        private readonly Dictionary<Guid, DriveManager> _driveManagers = new Dictionary<Guid, DriveManager>();
        /// <summary>
        /// Collects the DriveManagers built by the parallel load tasks; adds are made under
        /// _objLocker because several tasks append at once.
        /// </summary>
        private readonly List<DriveManager> _loadedDriveManagers = new List<DriveManager>();
        private readonly Guid _containerId;
        /// <summary>
        /// Guards _loadedDriveManagers during loading and the walk over _driveManagers in
        /// TryCreateFile.
        /// </summary>
        private readonly object _objLocker = new object();
        private readonly long _deleteFilesPortionInBytes;
        private readonly double _archiveTailMaxFragmentationInMinutes;
        private readonly IExternalArchiveFreeSpaceCleaner _externalArchiveFreeSpaceCleaner;
        private readonly IFileCloser _fileCloser;
        private readonly IFilesCache _filesCache;
        private readonly ICacheManager _cacheManager;
        private readonly IConcurentReadLimiter _concurentReadLimiter;
        private readonly IBytesMemoryManager _bytesMemoryManager;
        private readonly IFileSizeCalculator _fileSizeCalculator;
        private readonly int _maxParallelTasksForLoadArchive;
        private readonly AsyncFilesDeleteExecutor _asyncFilesDeleteExecutor;
        /// <summary>
        /// Pending deletions shared by DeleteFilesBySources and DeleteFilesNow; files that fail to
        /// delete stay here and are retried on the next drain.
        /// </summary>
        private readonly List<FileWithPtr> _filesForDelete = new List<FileWithPtr>();
        private readonly object _filesForDeleteLock = new object();
        /// <summary>
        /// Tick value that IsTimeOverRef updates, used to clear DrivesStatistic every 10 minutes
        /// during drive sorting.
        /// </summary>
        private int _clearDriveStatisticPeriod;
        /// <summary>
        /// Set by StopArchivingRoutine to end the Work loop.
        /// </summary>
        private bool _terminated = false;
        #endregion
        #region Public Interface
        public StorageContainer(Guid containerId, long deleteFilesPortionInBytes, double archiveTailMaxFragmentationInMinutes,
            List<IStorageDrive> storageDrives, IMediaDescriptionsInfo mediaDescriptionsInfo, IFilesCache filesCache,
            IDrivesAvailability drivesAvailability, IAvailableSpaceCalculator availableSpaceCalculator,
            IWriteStatisticUpdater writeStatisticUpdater, IFilesKeeper filesKeeper, Config.ICommonConfigReader commonConfigReader,
            Archiving.SemaphoreOptions semaphoreOptions,
            WritingResultCallbacks writingResultCallbacks, int fileLinksCacheMBytes, int maxParallelTasksForLoadArchive, bool readonlyMode = false) :
            base(drivesAvailability, storageDrives, filesCache, writeStatisticUpdater, filesKeeper, mediaDescriptionsInfo, writingResultCallbacks, readonlyMode)
        {
            #region checks
            // Only the dependencies that this class or the base uses directly are checked; a null
            // here fails fast instead of failing later during loading.
            if (storageDrives == null)
            {
                throw new ArgumentNullException("storageDrives");
            }
            if (mediaDescriptionsInfo == null)
            {
                throw new ArgumentNullException("mediaDescriptionsInfo");
            }
            if (filesCache == null)
            {
                throw new ArgumentNullException("filesCache");
            }
            if (drivesAvailability == null)
            {
                throw new ArgumentNullException("drivesAvailability");
            }
            if (availableSpaceCalculator == null)
            {
                throw new ArgumentNullException("availableSpaceCalculator");
            }
            if (writeStatisticUpdater == null)
            {
                throw new ArgumentNullException("writeStatisticUpdater");
            }
            if (commonConfigReader == null)
            {
                throw new ArgumentNullException("commonConfigReader");
            }
            if (semaphoreOptions == null)
            {
                throw new ArgumentNullException("semaphoreOptions");
            }
            // Zero or negative would make the round-robin in
            // DistributeDrivesWithMaxParallelTasksRule divide by zero or allocate no task lists.
            if (maxParallelTasksForLoadArchive <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    $"Number of streams ({maxParallelTasksForLoadArchive}) allocated to download the archive must be positive");
            }
            #endregion
            _containerId = containerId;
            _deleteFilesPortionInBytes = deleteFilesPortionInBytes;
            _archiveTailMaxFragmentationInMinutes = archiveTailMaxFragmentationInMinutes;
            // The closer gets TryShrinkAndCloseFile as its callback, so the Work loop's periodic
            // close goes through the same shrink, space and status updates as an explicit close.
            _fileCloser = new FileCloser(TryShrinkAndCloseFile);
            _filesCache = filesCache;
            AvailableSpaceCalculator = availableSpaceCalculator;
            _concurentReadLimiter = new ConcurentReadLimiter(semaphoreOptions);
            // Sizes passed are 67108864 and 8388608 bytes; the manager is disposed in UnloadAchive
            // in both readonly and normal modes.
            _bytesMemoryManager = BytesMemoryManager.CreateMemoryManager(64 * 1024 * 1024, 8 * 1024 * 1024);
            _fileSizeCalculator = new FileSizeCalculator(new ChannelArchiveModeProvider());
            _maxParallelTasksForLoadArchive = maxParallelTasksForLoadArchive;

            // Links cache size in megabytes: 20480 on a 64-bit OS, 128 otherwise, unless a nonzero
            // fileLinksCacheMBytes overrides it. The floor of 10 then applies, so an override of 4
            // (or a negative one) becomes 10, that is 10485760 bytes after the multiply.
            var maximumCache = System.Environment.Is64BitOperatingSystem ? 20 * 1024L : 128L;
            if (fileLinksCacheMBytes != 0)
            {
                maximumCache = fileLinksCacheMBytes;
            }

            maximumCache = Math.Max(maximumCache, 10);
            _cacheManager = new CacheManagerQueueMemory(filesKeeper, maximumCache * 1024 * 1024);
            _asyncFilesDeleteExecutor = new AsyncFilesDeleteExecutor("storage container async files delete executor");
        }

        public override IFilesCache FilesCache => _filesCache;

        public override Guid ContainerId => _containerId;

        protected override long DeleteFilesPortionInBytes => _deleteFilesPortionInBytes;

        /// <summary>
        /// Performs the loading of archives on disks.
        /// </summary>
        public override void LoadAchive()
        {
            // Collects the file pointers from all drives once the load tasks finish, so they can
            // be sorted together.
            var loadedFiles = new List<IntPtr>();
            // Cleared so that a repeated load does not keep managers from an earlier one.
            _loadedDriveManagers.Clear();
            // Each element is the list of drives one task loads one after another; see the
            // round-robin below.
            var driveLoadDistribution = DistributeDrivesWithMaxParallelTasksRule();
            ArchiveLogger.InfoLog.LogInfo($"Created {driveLoadDistribution.Length} Flows to download archive");

            foreach (var oneTask in driveLoadDistribution)
            {
                var driveSetString = string.Empty;
                foreach (var driveContext in oneTask)
                {
                    driveSetString += driveContext.StorageDrive.StorageDriveInfo.StoragePath + Environment.NewLine;

                }
                ArchiveLogger.InfoLog.LogInfo(
                    $"The next set of disks for loading in one thread: \n{driveSetString}");
            }

            // Each task is LongRunning and loads its drives in sequence, so at most
            // _maxParallelTasksForLoadArchive drives load at once. WaitAll blocks until every
            // drive has been tried; per-drive errors are caught inside LoadStorageDrive, so they
            // do not surface here.
            var tasks = new List<Task>();
            foreach (var oneTaskDrives in driveLoadDistribution)
            {
                var t = new Task(() =>
                {
                    foreach (var drive in oneTaskDrives)
                    {
                        this.LoadStorageDrive(drive, this._cacheManager);
                    }
                }, TaskCreationOptions.LongRunning);
                t.Start();
                tasks.Add(t);
            }
            Task.WaitAll(tasks.ToArray());

            // Built only after all tasks end, so no task reads or writes the dictionary during
            // loading; a repeated DriveId would make Add throw.
            _driveManagers.Clear();
            _loadedDriveManagers.ForEach(manager => _driveManagers.Add(manager.StorageDrive.StorageDriveInfo.DriveId, manager));

            var perfLog = new PerfLog(ArchiveLogger.InfoLog, true);

            perfLog.Start("All information from hard drives is read.");
            ArchiveUtils.CallForcedGrabageCollect();
            // Every context owns its own LoadedFiles list, filled by its task, so merging them
            // here needs no lock.
            foreach (var loadedFilesOnDrive in driveLoadDistribution)
            {
                foreach (var loadedFile in loadedFilesOnDrive)
                {
                    loadedFiles.AddRange(loadedFile.LoadedFiles);
                }
            }
            
            perfLog.Start($"We start sorting archive files, the number of files: {loadedFiles.Count}");
            // Files from all drives are ordered by time before insertion, so the cache receives
            // them in time order regardless of which drive or task produced them.
            ArchiveLoaderUtils.SortFilesByTime(loadedFiles);
            perfLog.Stop($"Finished sorting archive files, number of files: {loadedFiles.Count}");

            perfLog.Start($"We start adding files to the archive file storage structure.");
            ArchiveUtils.CallForcedGrabageCollect();
            ProcessFilesPtrs(loadedFiles, perfLog);
            
            // Index repair runs after the main insertion; the files it reports go through the same
            // ProcessFilesPtrs path. The count logged below covers only the first pass.
            var repairingFileInfos = RepairArchiveIndexes(driveLoadDistribution);
            if (repairingFileInfos.Any())
            {
                var repairingFilePointers = repairingFileInfos.Select(x => x.FilePtr).ToList();
                ProcessFilesPtrs(repairingFilePointers, perfLog);
            }

            ArchiveUtils.CallForcedGrabageCollect();
            ArchiveLogger.InfoLog.LogInfo(
                $"All files are added to the storage structure of the archive files.Files Added: {loadedFiles.Count}");
            _filesCache.ZeroAllLastSavedFiles();

            // In readonly mode the background thread is never started, so no files are closed or
            // deleted by deepness.
            if (ReadonlyMode)
            {
                return;
            }

            // Work runs until the thread is canceled or StopArchivingRoutine sets _terminated.
            ThreadWrapper.Run(Work, "StorageContainer");
        }

        /// <summary>
        /// Adds each loaded file to the files cache and space accounting, and refreshes the media
        /// description info for its description. Garbage collection is forced every sqrt(n) files,
        /// for example every 100 files when n is 10000. An empty list gives max(0, 1) = 1 and the
        /// loop does nothing.
        /// </summary>
        private void ProcessFilesPtrs(List<IntPtr> loadedFilesFromAllDrives, IPerfLog perfLog)
        {
            var maxCountWithoutCallGc = (int)Math.Sqrt(loadedFilesFromAllDrives.Count);
            maxCountWithoutCallGc = Math.Max(maxCountWithoutCallGc, 1);

            var count = 0;
            foreach (var filePtr in loadedFilesFromAllDrives)
            {
                try
                {
                    // A failure on one file is logged and skipped, so the rest are still added.
                    var currentFile = File.GetFile(filePtr);
                    var filePointer = new FileWithPtr(currentFile, filePtr);

                    _filesCache.AddFile(filePointer);
                    AvailableSpaceCalculator.AddStorageBytes(currentFile.FileInitializer.DriveId, currentFile.FileHeader.FileLength);

                    MediaDescriptionInfo descriptionInfo;
                    var description = currentFile.FileInitializer.Description;
                    // The lookup's return value is ignored; only ChannelName is taken from the
                    // result. Deepness comes from the file header, the container id from this
                    // container, and the thinning rule is reset to Default.
                    MediaDescriptionsInfo.TryGetMediaDescriptionInfo(description, out descriptionInfo);
                    
                    var newDescriptionInfo = new MediaDescriptionInfo(currentFile.FileHeader.DeepnessInfo,
                        _containerId, descriptionInfo.ChannelName, ThinningRule.Default);

                    MediaDescriptionsInfo.SetInfoForMediaDescription(description, newDescriptionInfo);

                    // The counter restarts after each forced collection, and perfLog is restarted
                    // with an empty label to time the next portion.
                    count++;
                    if (count >= maxCountWithoutCallGc)
                    {
                        ArchiveUtils.CallForcedGrabageCollect();

                        perfLog.Stop($"Added the following portion of files in archive structure, files Added: {count}");
                        perfLog.Start(string.Empty);
                        count = 0;
                    }
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, $"Error when adding an archive file in archive structure.");
                }
            }
        }

        /// <summary>
        /// Runs on a load task. It reads the drive's channel description file, loads the drive's
        /// indexes and files, and stores the loaded pointers and the index repairer in the context
        /// for LoadAchive. It then wraps the drive in a DriveManager. Any exception is logged, and
        /// that drive gets no DriveManager.
        /// </summary>
        private void LoadStorageDrive(LoadDriveContext loadDriveContext, ICacheManager cacheManager)
        {
            try
            {
                ArchiveUtils.CallForcedGrabageCollect();
                TryUpdateDescriptionsInfo(loadDriveContext.StorageDrive, MediaDescriptionsInfo);
                var folderIndexGenerator = new FolderIndexGenerator(loadDriveContext.StorageDrive);
                var loader = new ArchiveLoader(loadDriveContext.StorageDrive, folderIndexGenerator, FilesKeeper, cacheManager, true);
                List<IntPtr> loadedFiles;
                ArchiveIndexesRepairer indexesRepairer;
                // indexesRepairer is kept in the context so that RepairArchiveIndexes can run it
                // after all drives are loaded.
                var archiveIndexGenerator = loader.LoadIndexesAndFiles(cacheManager, out loadedFiles, out indexesRepairer);
                loadDriveContext.IndexesRepairer = indexesRepairer;

                ArchiveUtils.CallForcedGrabageCollect();
                loadDriveContext.LoadedFiles.AddRange(loadedFiles);

                // Every file that the drive's index generator reports as indexed is also added to
                // the shared cache manager.
                archiveIndexGenerator.FileWasIndexed += _cacheManager.AddFile;
                var driveManager = new DriveManager(loadDriveContext.StorageDrive, archiveIndexGenerator, _cacheManager, folderIndexGenerator);

                // Several load tasks append at once, so the shared list is locked.
                lock (_objLocker)
                {
                    _loadedDriveManagers.Add(driveManager);
                }
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, $"An unexpected error when loading the archive from the disk {loadDriveContext.StorageDrive.StorageDriveInfo.StoragePath}");
            }
            finally
            {
                ArchiveUtils.CallForcedGrabageCollect();
            }
        }

        /// <summary>
        /// Выгрузка архива.
        /// </summary>
        public override void UnloadAchive()
        {
            // In readonly mode only the memory manager is released, since no writers or background
            // thread were started.
            base.UnloadAchive();

            if (ReadonlyMode)
            {
                _bytesMemoryManager.Dispose();
                return;
            }
            // Writers are closed before the drive managers stop, so the AddFileAsync calls made
            // through SetFileStatusAsReading are issued while the managers still run.
            CloseAndShrinkAllWritingFiles();
            StopArchivingRoutine();
            _bytesMemoryManager.Dispose();
        }

        /// <summary>
        /// Производит обновление информационных дисковых файлов.
        /// </summary>
        public override void UpdateDescriptionsFiles()
        {
            if (ReadonlyMode)
            {
                return;
            }
            // The same serialized description list is written to every drive; a failure on one
            // drive is logged and the rest are still written.
            foreach (var storageDrive in StorageDrives)
            {
                var filePath = string.Empty;
                try
                {
                    filePath = System.IO.Path.Combine(storageDrive.StorageDriveInfo.StoragePath, DescriptionsFileName);
                    var mediaDescriptionList = MediaDescriptionsInfo.ToMediaDescriptionList();

                    // The buffer is sized by the list's own ToBytesLength, then filled from offset
                    // 0.
                    var bytesForWrite = new byte[mediaDescriptionList.ToBytesLength];
                    BytesConvertingUtils.ToBytes(mediaDescriptionList, bytesForWrite, 0);

                    FileTransactionUtils.WriteAllBytes(filePath, bytesForWrite);
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not save an information file about channels on the way {filePath}");
                }
            }
        }

        /// <summary>
        /// Производит удаление файлов по переданным идентификаторам источников.
        /// </summary>
        /// <param name="sourcesIds">Коллекция идентификаторов источников, чьи файлы нужно удалить.</param>
        public override void DeleteFilesBySources(IEnumerable<Guid> sourcesIds)
        {
            // Only queues the files; they are removed on the next DeleteFilesNow, from the Work
            // loop or from file creation on a full drive. No duplicate check is done here, unlike
            // in DeleteFilesNow.
            var filesForDelete = _filesCache.GetFilesBySources(sourcesIds);
            lock (_filesForDeleteLock)
            {
                _filesForDelete.AddRange(filesForDelete);
            }
        }

        /// <summary>
        /// Производит попытку обрезать и закрыть файл.
        /// </summary>
        /// <param name="mediaDescription">Описатель носителя файла.</param>
        public override void TryShrinkAndCloseFile(MediaDescriptionInternal mediaDescription)
        {
            // Finds the write synchronizer for the description and closes its writer if one is
            // open; with no open writer it does nothing.
            var synchronizer = SyncHolder.GetSynchronizer(mediaDescription);
            TryShrinkAndCloseFile(synchronizer);
        }

        /// <summary>
        /// Создает и возвражает объект IFileReader. Исользуется для создания объекта IArchiveFile.
        /// </summary>
        /// <param name="fileWithPtr">Хранит файл в типизированном и нетипизированном виде.</param>
        /// <returns>Возвращает объект IFileReader.</returns>
        public override IFileReader CreateFileReader(FileWithPtr fileWithPtr)
        {
            try
            {
                IReadStream readStream;
                // The read limiter is held only while the stream is opened; FileReader receives
                // the same limiter for its later reads.
                using (_concurentReadLimiter.Take())
                {
                    readStream = GetDriveManager(fileWithPtr).StorageDrive.CreateReadStream(fileWithPtr.File.FileInitializer);
                }
                ILinksLoader linksLoader = this;
                // A successful open marks the drive available, and any failure marks it
                // unavailable and returns null, so callers must handle a null reader.
                DrivesAvailability.SetDriveAsAvailable(fileWithPtr.File.FileInitializer.DriveId);
                return new FileReader(readStream, fileWithPtr, linksLoader, _concurentReadLimiter, FilesKeeper, _driveManagers);
            }
            catch (Exception ex)
            {
                DrivesAvailability.SetDriveAsUnavailable(fileWithPtr.File.FileInitializer.DriveId);
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not create an iFileReader.");
                return null;
            }
        }

        /// <summary>
        /// Loads links through the file's drive manager. Non-null links are stored in FilesKeeper
        /// and in the drive's cache manager; null is returned unchanged and nothing is cached.
        /// </summary>
        public override FileLinks LoadFileLinks(FileWithPtr file)
        {
            var driveManager =  GetDriveManager(file);
            var links = driveManager.LoadFileLinks(file, _concurentReadLimiter);
            if (links != null)
            {
                FilesKeeper.SetFileLinks(file.IntPtr, links);
                driveManager.CachedManager.AddFile(file, links);
            }

            return links;
        }

        /// <summary>
        /// The lookup's success flag is ignored; the deepness comes from whatever descriptionInfo
        /// holds afterwards.
        /// </summary>
        protected override DeepnessInfo GetDeepnessInfo(MediaDescriptionInternal mediaDescription)
        {
            MediaDescriptionInfo descriptionInfo;
            MediaDescriptionsInfo.TryGetMediaDescriptionInfo(mediaDescription, out descriptionInfo);
            return descriptionInfo.DeepnessInfo;
        }

        protected override void SetFileStatusAsReading(FileWithPtr file)
        {
            // Rewrites the stored status to Reading and keeps the initializer and header
            // unchanged.
            var fileContainer = File.GetFile(file.IntPtr);
            File.ModifyFile(file.IntPtr, fileContainer.FileInitializer, FileStatuses.Reading, fileContainer.FileHeader);

            // Read again after the change, so that the FileWithPtr given to the index generator
            // carries the Reading status.
            fileContainer = File.GetFile(file.IntPtr);
            
            var desiredDriveId = file.File.FileInitializer.DriveId;
            // A drive id with no DriveManager is only logged; the file is then not queued for
            // indexing.
            if (_driveManagers.TryGetValue(desiredDriveId, out var driveManager))
            {
                driveManager.ArchiveIndexGenerator.AddFileAsync(new FileWithPtr(fileContainer, file.IntPtr));
            }
            else
            {
                ArchiveLogger.ErrorLog.LogError($"Not found disk appropriate file DriveID = {desiredDriveId}");
            }
        }

        protected override void SetFileStatusAsWaitingDeletion(FileWithPtr file)
        {
            var fileContainer = File.GetFile(file.IntPtr);
            File.ModifyFile(file.IntPtr, fileContainer.FileInitializer, FileStatuses.WaitingDeletion, fileContainer.FileHeader);
        }

        /// <summary>
        /// Chooses a drive and creates the file. Drives are first filtered so that a Duplicate-type
        /// archive goes only to duplicate drives and any other type only to non-duplicate drives.
        /// Drives not available for writing are then dropped. Normal drives are tried first and
        /// emergency drives only when that returns null.
        /// </summary>
        protected override FileCreateResult TryCreateFile(FileCreateInfo info)
        {
            //Получение словаря содержащего пары ключ-значения идентификатор диска-DriveManager.
            var filteredDriveManagers = new Dictionary<Guid, DriveManager>();

            lock (_objLocker)
            {
                foreach (var driveManagerPair in _driveManagers)
                {
                    // The archive type does not change inside the loop; it only selects which
                    // drives match.
                    var archiveType = info.FileCreationInfo.MediaDescriptionInternal.MediaDescription.ArchiveType;

                    if (archiveType == ArchiveTypes.Duplicate && driveManagerPair.Value.StorageDrive.StorageDriveInfo.DuplicateDrive ||
                        archiveType != ArchiveTypes.Duplicate && !driveManagerPair.Value.StorageDrive.StorageDriveInfo.DuplicateDrive)
                    {
                        filteredDriveManagers.Add(driveManagerPair.Key, driveManagerPair.Value);
                    }
                }
            }

            var normalDrives = new List<IStorageDrive>();
            var emergencyDrives = new List<IStorageDrive>();

            //Проверяем, что диск доступен для записи. Недоступные диски отсекаются.
            foreach (var pair in filteredDriveManagers)
            {
                var storageDrive = pair.Value.StorageDrive;

                // The second argument true is passed on every write check; unavailable drives are
                // left out of both lists.
                if (DrivesAvailability.IsDriveAvailable(storageDrive.StorageDriveInfo.DriveId, true))
                {
                    if (storageDrive.StorageDriveInfo.EmergencyDrive)
                    {
                        emergencyDrives.Add(storageDrive);
                    }
                    else
                    {
                        normalDrives.Add(storageDrive);
                    }
                }
            }

            //Создать файл на найденных дисках.
            var result = TryCreateFileUseSpecificDrives(info, normalDrives);
            if (result != null)
            {
                return result;
            }

            //Если не удалось создать файл на 'нормальных' дисках, запишем его на аварийный диск, если он существует.
            result = TryCreateFileUseSpecificDrives(info, emergencyDrives);

            return result;
        }

        /// <summary>
        /// Deletes one file from disk and from every in-memory structure. It returns false on
        /// failure or exception, so TryDeleteFiles keeps the file queued for the next try.
        /// </summary>
        protected override bool TryDelete(FileWithPtr fileWithPtr)
        {
            try
            {
                var file = fileWithPtr.File;

                var folderIndexInitializer = new FolderIndexInitializer(file.FileInitializer.Description, file.FileInitializer.FolderId);

                // DelayLog(1500) brackets each step below with a label naming the call being
                // timed.
                var d = new DelayLog(1500);
                d.Start("");
                var folderIndexGenerator = GetFolderIndexGenerator(file.FileInitializer.DriveId);
                d.Stop("GetFolderIndexGenerator(file.FileInitializer.DriveId)");

                d.Start("");
                // The folder index entry is removed before the file delete is attempted, so it is
                // gone even when the file delete then fails.
                folderIndexGenerator.TryDeleteFolderIndex(folderIndexInitializer);
                d.Stop("folderIndexGenerator.TryDeleteFolderIndex(folderIndexInitializer)");

                d.Start("");
                var deleteResult = GetDriveManager(fileWithPtr).StorageDrive.TryDeleteFile(file.FileInitializer, out var fileDeletedNow);
                d.Stop("GetDriveManager(file).StorageDrive.TryDeleteFile(file.FileInitializer, out fileDeletedNow)");

                if (deleteResult)
                {
                    d.Start("");
                    _filesCache.DeleteFile(fileWithPtr);
                    d.Stop("_filesCache.DeleteFile(file);");

                    FilesKeeper.RemoveFileLinks(fileWithPtr.IntPtr);

                    // Space and the archive index are released only when the file was deleted now.
                    // Otherwise the cache entry and links are still dropped, but the space stays
                    // counted on the drive.
                    if (fileDeletedNow)
                    {
                        AvailableSpaceCalculator.DelStorageBytes(file.FileInitializer.DriveId, file.FileHeader.FileLength);

                        d.Start("");
                        GetDriveManager(fileWithPtr).ArchiveIndexGenerator.DeleteFileAsync(fileWithPtr);
                        d.Stop("GetDriveManager(file).ArchiveIndexGenerator.DelFileFromIndex(file);");
                    }

                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error deleting a file.");
                return false;
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Spreads drives over the task lists round-robin. For example, 5 drives and 2 tasks give
        /// task 0 the drives 0, 2 and 4, and task 1 the drives 1 and 3. With more tasks than
        /// drives, some lists stay empty, and their tasks finish at once.
        /// </summary>
        private List<LoadDriveContext>[] DistributeDrivesWithMaxParallelTasksRule()
        {
            // One empty pointer list per drive, handed to its context, so each task appends only
            // to lists of its own drives.
            var loadedFiles = new List<IntPtr>[StorageDrives.Count];
            for (var i = 0; i < loadedFiles.Length; i++)
            {
                loadedFiles[i] = new List<IntPtr>();
            }
            var driveLoadContexts = new List<LoadDriveContext>[_maxParallelTasksForLoadArchive];
            for (var i = 0; i < driveLoadContexts.Length; i++)
            {
                driveLoadContexts[i] = new List<LoadDriveContext>();
            }

            for (var i = 0; i < StorageDrives.Count; i++)
            {
                var drive = StorageDrives[i];
                var context = new LoadDriveContext(drive, loadedFiles[i]);
                var currentFlow = i % _maxParallelTasksForLoadArchive;
                driveLoadContexts[currentFlow].Add(context);
            }

            return driveLoadContexts;
        }

        /// <summary>
        /// Runs every drive's repairer in turn on one LongRunning task and waits for it. Drives
        /// whose loading failed have a null repairer and are skipped. An exception anywhere gives
        /// an empty list, so no repaired files are added.
        /// </summary>
        private static List<RepairingFileInfo> RepairArchiveIndexes(List<LoadDriveContext>[] distributedDrivesByRule)
        {
            try
            {
                var repairingFileInfos = new List<RepairingFileInfo>();
                var task = new Task(() =>
                    {
                        foreach (var loadedFilesOnDrive in distributedDrivesByRule)
                        {
                            foreach (var loadedFile in loadedFilesOnDrive)
                            {
                                if (loadedFile.IndexesRepairer != null)
                                {
                                    var currentFiles = loadedFile.IndexesRepairer.RepairArchiveIndexes();
                                    repairingFileInfos.AddRange(currentFiles);
                                }
                            }
                        }
                    }, TaskCreationOptions.LongRunning);
                
                task.Start();
                task.Wait();

                return repairingFileInfos;
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogException(ex, "Error starting to restore archive indexes.");
                return new List<RepairingFileInfo>();
            }
        }

        /// <summary>
        /// Drives are tried in priority order. The first drive without room for the file deletes a
        /// portion of its oldest files; if it still has no room, the whole search stops with null,
        /// even if a lower-priority drive has room.
        /// </summary>
        private FileCreateResult TryCreateFileUseSpecificDrives(FileCreateInfo info, List<IStorageDrive> allowableDrives)
        {
            var d = new DelayLog(1500);
            d.Start("");
            // Drives come back high priority first, each group sorted separately.
            var sortedDrives = GetSortedDrivesByPriorityToCreateFile(allowableDrives, info).ToList();
            d.Stop("StorageContainerUtils.GetSortedDrivesByPriorityToCreateFile");

            foreach (var drive in sortedDrives)
            {
                // The file size is computed per drive, because the calculator takes the drive as
                // input.
                var sizeInBytes = _fileSizeCalculator.CalculateFileSizeInBytes(info, drive);
                var fileCreateInfo = new FileCreateInfoWithSize(info, sizeInBytes);
                if (!StorageContainerUtils.HasSpaceForCreateFile(AvailableSpaceCalculator.CalculateTotalAvailableFreeSpace(drive, sizeInBytes), false))
                {
                    // A drive with no room frees its oldest recordings and goes on over them.
                    DeleteFilesNow(_filesCache.GetFilesForDelete(_deleteFilesPortionInBytes, new List<IStorageDrive> { drive }));
                    if (!StorageContainerUtils.HasSpaceForCreateFile(AvailableSpaceCalculator.CalculateTotalAvailableFreeSpace(drive, sizeInBytes), false))
                    {
                        return null;
                    }
                }


                d.Start("");
                var result = TryCreateFileOnDrive(fileCreateInfo, drive.StorageDriveInfo);
                d.Stop("TryCreateFileOnDrive");

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Ranks drives for a new file. A drive that is available and has free bytes is high
        /// priority. A full drive is low priority only when its oldest file is more than
        /// _archiveTailMaxFragmentationInMinutes newer than the oldest file across all drives.
        /// Other full drives stay high priority.
        /// </summary>
        private IEnumerable<IStorageDrive> GetSortedDrivesByPriorityToCreateFile(List<IStorageDrive> allowableDrives, FileCreateInfo info)
        {
            var d = new DelayLog(1500);
            d.Start("");

            // After the loop theLatestTime holds the smallest of the drives' minimum archive
            // times, meaning the oldest data across the allowed drives.
            var theLatestTime = DateTime.MinValue;
            var drivesTime = new Dictionary<IStorageDrive, DateTime>();

            foreach (var storageDrive in allowableDrives)
            {
                var time = StorageContainerUtils.GetMinArchiveTimeOnDrive(storageDrive.StorageDriveInfo.DriveId, FilesCache);

                if (theLatestTime == DateTime.MinValue || time < theLatestTime)
                {
                    theLatestTime = time;
                }

                DrivesWorkStatistic.SetMinArchiveTimeOnDrive(storageDrive.StorageDriveInfo.DriveId, time);
                drivesTime[storageDrive] = time;
            }
            d.Stop("Sorting Drives Step 1");

            var highPriorityDrives = new List<IStorageDrive>();

            var lowPriorityDrives = new List<IStorageDrive>();

            d.Start("");
            foreach (var storageDrive in allowableDrives)
            {
                var fileSizeInBytes = _fileSizeCalculator.CalculateFileSizeInBytes(info, storageDrive);
                var driveAvailable = AvailableSpaceCalculator.CalculateTotalAvailableFreeSpace(storageDrive, fileSizeInBytes);
                bool isDriveInLowPriority;

                if (driveAvailable.IsDriveAvailable && driveAvailable.BytesAvailable > 0)
                {
                    isDriveInLowPriority = false;
                }
                else if ((drivesTime[storageDrive] - theLatestTime).TotalMinutes > _archiveTailMaxFragmentationInMinutes)
                {
                    isDriveInLowPriority = true;
                }
                else
                {
                    isDriveInLowPriority = false;
                }


                if (isDriveInLowPriority)
                {
                    lowPriorityDrives.Add(storageDrive);
                    DrivesWorkStatistic.DriveWasInLowPriorityOneTime(storageDrive.StorageDriveInfo.DriveId);
                }
                else
                {
                    highPriorityDrives.Add(storageDrive);
                }
            }
            d.Stop("Sorting Drives Step 2");

            d.Start("");
            // DrivesStatistic is reset at most once per 600000 ms, so its proportions reflect only
            // recent writes.
            if (DateTimeUtils.IsTimeOverRef(ref _clearDriveStatisticPeriod, 10 * 60 * 1000))
            {
                DrivesStatistic.ClearAllStatistics();
            }

            var sortedHighPriorityDrives = StorageContainerUtils.GetSortedDrivesByPendingWriteCountThenCurrentProportions(
                highPriorityDrives, ChunksWriters, DrivesStatistic);
            d.Stop("Sorting Drives Step 3");

            d.Start("");
            var sortedLowPriorityDrives = StorageContainerUtils.GetSortedDrivesByPendingWriteCountThenCurrentProportions(
                lowPriorityDrives, ChunksWriters, DrivesStatistic);
            d.Stop("Sorting Drives Step 4");

            var result = new List<IStorageDrive>();
            result.AddRange(sortedHighPriorityDrives);
            result.AddRange(sortedLowPriorityDrives);
            return result;
        }

        /// <summary>
        /// Tries to compile and open the file on one drive up to three times. The first try uses
        /// the given info, the second clears the second FileCreateInfo argument to null, and the
        /// third does the same and also forces a new folder. It returns on the first success; if
        /// all three fail or an exception occurs, it returns null.
        /// </summary>
        private FileCreateResult TryCreateFileOnDrive(FileCreateInfoWithSize fileCreateInfoWithSize, StorageDriveInfo driveForWriting)
        {
            var result = new FileCreateResult();

            try
            {
                var oldInfo = fileCreateInfoWithSize.FileCreateInfo;
                var description = fileCreateInfoWithSize.FileCreateInfo.FileCreationInfo.MediaDescriptionInternal;

                var createInfos = new[]
                {
                    fileCreateInfoWithSize, 
                    new FileCreateInfoWithSize(
                        new FileCreateInfo(oldInfo.FileCreationInfo, null, oldInfo.DeepnessInfo, oldInfo.ForceCreateNewFolder),
                        fileCreateInfoWithSize.FileSize),
                    new FileCreateInfoWithSize(
                        new FileCreateInfo(oldInfo.FileCreationInfo, null, oldInfo.DeepnessInfo, true),
                        fileCreateInfoWithSize.FileSize)
                };

                foreach (var createInfo in createInfos)
                {
                    // A fresh controller and folder id are taken for each attempt, so a forced new
                    // folder is seen in the comparison below.
                    var folderCreateController = GetFolderCreateController(driveForWriting.DriveId, description);
                    var folderId = folderCreateController.GetCurrentFolderId();

                    result.FileWithPtr = FileCompiler.CompileNewFile(createInfo, driveForWriting, folderCreateController, FilesKeeper);

                    var d = new DelayLog(1500);
                    d.Start("");
                    if (TryCreateCompiledFile(result.FileWithPtr, out result.Writer))
                    {
                        d.Stop("TryCreateCompiledFile");
                        d.Start("");
                        // Counting the file can move the controller to a new folder. When the
                        // folder id changes, the index of the folder just filled is saved under
                        // its old id.
                        folderCreateController.IncreaseFilesCountInLastFolder();
                        // The file's full header length is reserved up front;
                        // TryShrinkAndCloseFile later gives back the unused tail.
                        AvailableSpaceCalculator.AddStorageBytes(driveForWriting.DriveId, result.FileWithPtr.File.FileHeader.FileLength);

                        var newFolderId = folderCreateController.GetCurrentFolderId();
                        if (!folderId.Equals(newFolderId))
                        {
                            var folderIndexGenerator = GetFolderIndexGenerator(driveForWriting.DriveId);
                            var folderIndexInitializer = new FolderIndexInitializer(description, folderId);
                            folderIndexGenerator.TrySaveFolderIndex(folderIndexInitializer);
                        }
                        d.Stop("TryCreateFileOnDrive actions after compiled file");
                        return result;
                    }

                    // A failed attempt frees the compiled file and its links before the next
                    // attempt compiles a new one.
                    File.DestroyFile(result.FileWithPtr.IntPtr);
                    FilesKeeper.RemoveFileLinks(result.FileWithPtr.IntPtr);
                }
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, $"Error when creating a file on the selected disk {driveForWriting.StoragePath}");
            }

            return null;
        }

        private FolderCreateController GetFolderCreateController(Guid driveId, MediaDescriptionInternal mediaDescription)
        {
            return _driveManagers[driveId].GetFolderCreateController(mediaDescription);
        }

        private IFolderIndexGenerator GetFolderIndexGenerator(Guid driveId)
        {
            return _driveManagers[driveId].FolderIndexGenerator;
        }

        /// <summary>
        /// Opens a write stream sized to the header's file length and wraps it in a FileWriter that
        /// shares this container's memory manager. Any exception is logged, leaving the writer null
        /// and returning false.
        /// </summary>
        private bool TryCreateCompiledFile(FileWithPtr compiledFile, out IFileWriter result)
        {
            result = null;
            try
            {
                var writeStream = GetDriveManager(compiledFile).StorageDrive.CreateWriteStream(
                    compiledFile.File.FileInitializer, compiledFile.File.FileHeader.FileLength, false);
                MediaDescriptionInfo info;
                MediaDescriptionsInfo.TryGetMediaDescriptionInfo(compiledFile.File.FileInitializer.Description, out info);
                result = new FileWriter(compiledFile, writeStream, _bytesMemoryManager, FilesKeeper);
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Error when creating a file.");
                return false;
            }
            return true;
        }

        private void StopArchivingRoutine()
        {
            // Ends the Work loop on its next check, then gives each drive manager up to 60000 ms
            // to stop.
            _terminated = true;
            foreach (var driveManager in _driveManagers.Values)
            {
                driveManager.TerminateAndWait(60000);
            }
        }

        /// <summary>
        /// Closes every open writer and moves each description's last file from WritingAndReading
        /// to Reading. Each synchronizer is handled under its own lock, and
        /// ArchiveRoutineWasTerminated is set on it. An error on one synchronizer is logged and the
        /// others are still handled.
        /// </summary>
        private void CloseAndShrinkAllWritingFiles()
        {
            foreach (var synchronizerPair in SyncHolder)
            {
                try
                {
                    var key = synchronizerPair.Key;
                    var synchronizer = synchronizerPair.Value;

                    lock (synchronizer.ObjLocker)
                    {
                        synchronizer.ArchiveRoutineWasTerminated = true;

                        // The last file is fetched before the writer is closed; if the close
                        // already set it to Reading, the status check below skips it.
                        var lastFile = FilesCache.TryGetLastFile(key);
                        if (synchronizer.FileWriter != null)
                        {
                            TryShrinkAndCloseFile(synchronizer);
                        }

                        if (lastFile != null)
                        {
                            if (File.GetFile(lastFile.IntPtr).FileStatus == FileStatuses.WritingAndReading)
                            {
                                SetFileStatusAsReading(lastFile);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, "Error closing and shortening files when unloading the archive.");
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the file's drive has no DriveManager, for example when
        /// that drive failed to load.
        /// </summary>
        private DriveManager GetDriveManager(FileWithPtr fileWithptr)
        {
            var driveId = fileWithptr.File.FileInitializer.DriveId;
            return _driveManagers[driveId];
        }

        /// <summary>
        /// Cuts the unused tail off the written file, subtracts the cut-off bytes from the drive's
        /// space and from the cached file size, and marks the file Reading. The writer is disposed
        /// and cleared in finally even on error, so a second call for the same synchronizer does
        /// nothing.
        /// </summary>
        private void TryShrinkAndCloseFile(StorageWriteSynchronizer synchronizer)
        {
            if (synchronizer.FileWriter == null)
                return;

            try
            {
                long cutOffLength;
                synchronizer.FileWriter.ShrinkFile(out cutOffLength);
                AvailableSpaceCalculator.DelStorageBytes(synchronizer.FileWriter.FileWithPtr.File.FileInitializer.DriveId, cutOffLength);
                SetFileStatusAsReading(synchronizer.FileWriter.FileWithPtr);
                FilesCache.ChangeFileSize(synchronizer.FileWriter.FileWithPtr, -cutOffLength);
            }
            catch (Exception e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error shortening and closing the file.");
            }
            finally
            {
                synchronizer.FileWriter.Dispose();
                synchronizer.FileWriter = null;
            }
        }

        /// <summary>
        /// Every 2 s it closes files whose writing is done. Every 60 s it queues the recordings past
        /// their channel's deepness and empties the delete queue, keeping only the failed ones. It
        /// sleeps 500 ms between checks, so both intervals can run up to half a second late.
        /// </summary>
        private void Work(ThreadArgs threadArgs)
        {
            try
            {
                // All three ticks start at the thread's start, so the first close happens after
                // about 2 s and the first deepness deletion after about 60 s.
                var tickToCloseFiles = Environment.TickCount;
                var tickForDelete = Environment.TickCount;
                var tickForWriteStatisticToLog = Environment.TickCount;
                var loggerCounters = CynobexLogMgr.GetLogger("!!!ArchCounters_Drives");

                // The loop also stops if an exception escapes; it is logged and the thread ends.
                while (threadArgs.IsNotCanceled && !_terminated)
                {
                    if (DateTimeUtils.IsTimeOverRef(ref tickToCloseFiles, 2000))
                    {
                        _fileCloser.CloseFiles(SyncHolder);
                    }

                    if (DateTimeUtils.IsTimeOverRef(ref tickForDelete, 60000))
                    {
                        DeleteFilesNow(_filesCache.GetFilesForDeleteByMaxDeepness());
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Bug in work.");
            }
        }

        /// <summary>
        /// Adds the files to the delete queue that DeleteFilesBySources fills, then empties it,
        /// keeping only the files that could not be deleted. A file already queued is not added
        /// twice.
        /// </summary>
        private void DeleteFilesNow(List<FileWithPtr> files)
        {
            // The whole add, drain and refill runs under the queue lock, so files queued by
            // DeleteFilesBySources during a drain wait for the next one.
            lock (_filesForDeleteLock)
            {
                _filesForDelete.AddRange(files.Where(file => !_filesForDelete.Contains(file)));
                TryDeleteFiles(_filesForDelete, out var notDeletedFiles);
                _filesForDelete.Clear();
                _filesForDelete.AddRange(notDeletedFiles);
            }
        }

        /// <summary>
        /// Marks each file WaitingDeletion before trying to delete it, so a failed file keeps that
        /// status while it waits in the queue. Successful deletes then prune empty folders, and
        /// failures are returned for requeueing.
        /// </summary>
        private void TryDeleteFiles(List<FileWithPtr> filesForDelete, out List<FileWithPtr> notDeletedFiles)
        {
            notDeletedFiles = new List<FileWithPtr>();
            foreach (var fileWithPtr in filesForDelete)
            {
                if (File.GetFile(fileWithPtr.IntPtr).FileStatus != FileStatuses.WaitingDeletion)
                {
                    SetFileStatusAsWaitingDeletion(fileWithPtr);
                }

                if (!TryDelete(fileWithPtr))
                {
                    notDeletedFiles.Add(fileWithPtr);
                }
                else
                {
                    TryDeleteEmptyFolders(fileWithPtr);
                }
            }
        }

        /// <summary>
        /// Walks up from the deleted file's folder and deletes each empty directory. It stops at a
        /// directory named "media", which is not deleted, or at the first non-empty directory, or
        /// at the root. A directory that no longer exists is skipped, but the walk still moves to
        /// its parent.
        /// </summary>
        private void TryDeleteEmptyFolders(FileWithPtr file)
        {
            // Files whose drive is not among StorageDrives are left alone.
            var suitableDrive = StorageDrives.FirstOrDefault(x => x.StorageDriveInfo.DriveId == file.File.FileInitializer.DriveId);
            if (suitableDrive == null)
            {
                return;
            }
            var dir = System.IO.Path.GetDirectoryName(StorageDriveHddUtils.GetFullName(file.File.FileInitializer, suitableDrive.StorageDriveInfo.StoragePath));
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            var di = new System.IO.DirectoryInfo(dir);
            while (di.Name != "media")
            {
                if (di.Exists)
                {
                    var containsAnyFiles = di.GetFileSystemInfos().Any();
                    if (containsAnyFiles)
                    {
                        break;
                    }
                    di.Delete();
                }
                var parent = di.Parent;
                if (parent == null)
                {
                    break;
                }
                di = parent;
            }
        }

        /// <summary>
        /// Loads the drive's saved channel descriptions into the shared info. If the file is
        /// missing, nothing changes. If the file cannot be read or parsed, it is deleted after
        /// logging, so later loads do not fail on it again; UpdateDescriptionsFiles writes it
        /// again.
        /// </summary>
        private static void TryUpdateDescriptionsInfo(IStorageDrive storageDrive, IMediaDescriptionsInfo mediaDescriptionsInfo)
        {
            var filePath = string.Empty;
            try
            {
                filePath = System.IO.Path.Combine(storageDrive.StorageDriveInfo.StoragePath, DescriptionsFileName);

                if (!FileTransactionUtils.FileExists(filePath))
                    return;

                MediaDescriptionList mediaDescriptionList;
                BytesConvertingUtils.FromBytes(FileTransactionUtils.ReadAllBytes(filePath), 0, out mediaDescriptionList);
                mediaDescriptionsInfo.UpdateFromMediaDescriptionList(mediaDescriptionList);
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not read the information file about the channels on the way {filePath}.Delete a broken file");
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
            }
        }

        /// <summary>
        /// Returns the largest configured maximum deepness across the cached descriptions. It
        /// returns 0 as soon as any description has infinite deepness, and also when there are no
        /// descriptions.
        /// </summary>
        private double GetSettingOfMaxDeepnessInDays()
        {
            var maxDeepnessInDays = 0d;
            foreach (var archiveDescriptionInfo in this.FilesCache.GetArchiveDescriptionInfos())
            {
                var rawDescription = archiveDescriptionInfo.Description;
                var description = new MediaDescriptionInternal(rawDescription, (archiveDescriptionInfo.ThinningLayer));
                var deepnessInfo = GetDeepnessInfo(description);
                if (DeepnessInfo.IsInfinityMaxDeepness(deepnessInfo.MaxArchiveDeepnessInDays))
                {
                    return 0;
                }

                maxDeepnessInDays = Math.Max(maxDeepnessInDays, deepnessInfo.MaxArchiveDeepnessInDays);
            }

            return maxDeepnessInDays;
        }

        private double GetMaxDeepnessInDays()
        {
            return this.GetMaxDeepnessInNewArchiveInDays();
        }

        /// <summary>
        /// Largest DeepnessInDays among the cached descriptions; 0 when the cache has none.
        /// </summary>
        private double GetMaxDeepnessInNewArchiveInDays()
        {
            var maxDeepnessInDays = 0d;

            foreach (var archiveDescriptionInfo in this.FilesCache.GetArchiveDescriptionInfos())
            {
                maxDeepnessInDays = Math.Max(maxDeepnessInDays, archiveDescriptionInfo.DeepnessInDays);
            }

            return maxDeepnessInDays;
        }
        #endregion
    }
}
