/*
 * Stores media frames on local drives and reads them back. InitializeNewArchive builds the storage
 * drives, one storage container and the writer-reader object from the config, then loads what is
 * already on disk. TryWriteFrame hands chunks to that writer, and the writer's callbacks raise or
 * clear the frame-saving error flag. The read methods walk chains of records, each of which links
 * to its neighbours, across the archive files held in filesInfoRepository. A worker thread started
 * by Start records a heartbeat and saves logic-drive configs on a timer; after Stop it flushes
 * those configs, closes files and unloads the archive. AddRing must run before logic drives or
 * files can be attached, and writing is refused until the worker thread has found at least one
 * logic drive.
 */
using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RawFrames;
using LongTermArchiveService.Archive.Util;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.Archiving
{
    [KostilBigFileTestIgnore]
    public class LocalArchive : IArchiveReader, IArchiveWriter
    {
        #region Private fields

        /// <summary>
        /// Created by InitializeNewArchive and null until then; methods that may run earlier copy
        /// it to a local and test for null, while the others assume initialization.
        /// </summary>
        private ArchiveWriterReading _archiveWriterReading;
        private IMediaDescriptionsInfo _mediaDescriptionsInfo;
        private IAvailableSpaceCalculator _availableSpaceCalculator;
        /// <summary>
        /// Heartbeat written by the worker thread on entry and on every pass of its 100 ms loop, so
        /// a stalled loop shows up as an old tick count.
        /// </summary>
        public volatile int LastProcessTime;
        /// <summary>
        /// Three states: true after repeated write failures, false after repeated successes, null
        /// when unknown or after shutdown. It is read and written only through
        /// IsErrorInFramesSaving under lock(this).
        /// </summary>
        private bool? _isErrorInFramesSaving;
        /// <summary>
        /// Tick count of the last accepted change to the error flag, used by
        /// CanUpdateErrorFrameSavingStatus to hold back non-error updates for 30 s.
        /// </summary>
        private int _lastUpdateErrorInFramesSavingTicks;
        private bool? _isErrorInAllDrivesCorrupted;
        /// <summary>
        /// Created in the constructor and shared by drive loading, replication, the frame readers
        /// and the worker thread; it holds the logic drives, the files of each ring and the channel
        /// configs.
        /// </summary>
        public FilesInfoRepository filesInfoRepository;
        /// <summary>
        /// Ring id to ring. Filled only by AddRing; lookups that miss make AddLogicDriveToRing,
        /// AddArchiveHddFile and AddChannelToSave return false.
        /// </summary>
        public Dictionary<Guid, ArchiveRing> ArchiveRingMap;
        private Thread _workerThread;
        /// <summary>
        /// Volatile so the worker thread sees a stop request set by Stop, StopAndWaitThread or the
        /// finalizer on another thread.
        /// </summary>
        private volatile bool _terminated;
        public ArchiveConfig ArchiveConfig;
        public volatile bool IsMaxArchiveSizeInDaysChangeable;
        private readonly IArchivePendingWriteCounters _maxPendingWriteCounters;
        private readonly IArchiveDrivesService _archiveDrivesService;
        private readonly IFrameDecodingService _frameDecodingService;
        private readonly ICommonConfigReader _commonConfigReader;
        /// <summary>
        /// Worker-loop period in ms (about 30 s) between background saves of the logic-drive
        /// configs.
        /// </summary>
        private const int WriteFileHeadersInterval = 30100;
        /// <summary>
        /// Minimum gap in ms between unforced passes of CheckForOldFiles.
        /// </summary>
        private const int CheckOldReadWriteFilesIntervalMs = 60500;
        private int _lastCheckedOldReadWriteFilesTime;
        /// <summary>
        /// Consecutive-outcome counters: a failure zeroes the success count and a success zeroes
        /// the failure count, so only an unbroken run of three flips the flag.
        /// </summary>
        private int _isErrorInFramesSavingErrorOccuredTimes;
        private int _isErrorInFramesSavingSuccessOccuredTimes;
        /// <summary>
        /// Set once when WorkFunc starts and false by default, so TryWriteFrame refuses every frame
        /// until the worker thread has run and found logic drives.
        /// </summary>
        private bool _canSaveToArchive;
        /// <summary>
        /// True when any drive accepted by InitializeNewArchive is marked as a duplicate drive;
        /// recomputed on each initialization.
        /// </summary>
        private bool _duplicateRecordEnabled;

        /// <summary>
        /// Single ring id that file loading, channel registration and every chain read use,
        /// whatever ring id a caller passes elsewhere.
        /// </summary>
        public static Guid RingId = new Guid("56D63197-2F88-4ce0-8CB3-C18310A11BCB");
        public static int WrittenFragments = 0;

        #endregion

        #region Public API

        /// <summary>
        /// Builds the write path. The file size comes from the config in MB, or from
        /// oneFileLengthInBytes when that is 0, and is clamped to 1 MiB..2 GiB. Each enabled, Ok
        /// drive with a non-empty id becomes a StorageDriveHdd. All of them go into one
        /// StorageContainer, and a new ArchiveWriterReading loads the existing archive. Every
        /// source found in the files cache is then registered as a Main channel.
        /// </summary>
        public void InitializeNewArchive(ArchiveConfig archiveConfig,
                                        List<ArchiveDriveSettings> drivesSettings,
                                        IArchiveDeepnessMaxHoleResolver archiveDeepnessMaxHoleResolver,
                                        long oneFileLengthInBytes, bool readonlyMode = false)
        {
            long archiveFileSize;
            if (archiveConfig.ArchiveFileSizeInMb == 0)
            {
                archiveFileSize = oneFileLengthInBytes;
            }
            else
            {
                archiveFileSize = archiveConfig.ArchiveFileSizeInMb * 1024L * 1024L;
            }

            archiveFileSize = Math.Max(1048576L, Math.Min(2147483648L, archiveFileSize));

            // A config value of 0 means "not set" and becomes 10 frames per sequential write.
            var sequentialWriteFramesCount = archiveConfig.SequentialWriteFramesCount == 0
                ? 10
                : archiveConfig.SequentialWriteFramesCount;

            _mediaDescriptionsInfo = new MediaDescriptionsInfo();
            var storageContainers = new List<IStorageContainer>();
            var storageDrives = new List<IStorageDrive>();

            // Cleared before the drive loop so that a repeated initialization reflects only the
            // current drive list.
            _duplicateRecordEnabled = false;

            var archiveWriteBufferSize = archiveConfig.ArchiveWriteBufferInBytes;
            ArchiveLogger.InfoLog.LogInfo($"Archive files write buffer size on drives {archiveWriteBufferSize} in bytes");
            var driveWriteBufferSizeCalculator = new DriveWriteBufferSizeCalculator(archiveWriteBufferSize);

            // Only drives that are enabled, reported Ok and have a non-empty id are used; any
            // other setting is skipped without a log entry.
            foreach (var driveSetting in drivesSettings)
            {
                // драйв записи
                if (driveSetting.EnableArchiveOnDrive && driveSetting.DriveStatus == ArchiveDriveStatus.Ok && driveSetting.DriveId != Guid.Empty)
                {
                    // Both limits are in MB with a floor of 1000, and are multiplied by 1048576
                    // below; for example, MinFreeSpace = 500 becomes 1000, i.e. 1048576000 bytes.
                    var minFreeSpace = driveSetting.MinFreeSpace;
                    if (minFreeSpace < 1000)
                    {
                        minFreeSpace = 1000;
                    }

                    var maxArchiveSize = driveSetting.MaxArchiveSize;
                    if (maxArchiveSize < 1000)
                    {
                        maxArchiveSize = 1000;
                    }

                    // Occupied space is looked up through filesInfoRepository by drive id, which
                    // is why the repository must exist before this method runs; the constructor
                    // creates it.
                    var occupiedSpace = new ExternalArchiveOccupiedSpace(driveSetting.DriveId, filesInfoRepository);
                    // Media live under drive name, configured path and ArchiveRing.MediaPath,
                    // combined with Path.Combine, so a rooted later part replaces the earlier
                    // ones.
                    var relativeDrivePath = Path.Combine(driveSetting.DriveName, driveSetting.Path, ArchiveRing.MediaPath);

                    var driveInfo =
                        new StorageDriveInfo(driveSetting.DriveId, relativeDrivePath, 1048576L * minFreeSpace,
                            1048576L * maxArchiveSize, archiveFileSize, driveSetting.EmergencyDrive, driveSetting.DuplicateDrive,
                            sequentialWriteFramesCount);

                    // The write buffer is sized per drive name by a calculator seeded with
                    // ArchiveWriteBufferInBytes from the config.
                    var driveWriteBufferSize = driveWriteBufferSizeCalculator.CalculateWriteBufferSize(driveSetting.DriveName);
                    storageDrives.Add(new StorageDriveHdd(driveInfo, occupiedSpace, _archiveDrivesService, driveWriteBufferSize, readonlyMode));

                    if (driveSetting.DuplicateDrive == true)
                    {
                        _duplicateRecordEnabled = true;
                    }
                }
            }

            // The statistics holder learns the drive set here; GetArchiveWritingDriveTypes and the
            // per-second write rates read from it later.
            _writeStatisticHolder.SetStoragesDrives(storageDrives);

            // Reads the timeout from the ArchiveConfig field set in the constructor, not from the
            // archiveConfig parameter.
            DelayLog.SettingsTimeout = this.ArchiveConfig.DelayLogTimeoutMs;

            var filesKeeper = new FilesKeeper();
            // One DrivesAvailability and one FilesKeeper are shared by the files cache and the
            // storage container, so both see the same drive state and file set.
            var drivesAvailability = new DrivesAvailability(storageDrives, readonlyMode);
            var filesCache = new FilesCache(_mediaDescriptionsInfo, drivesAvailability,
                filesKeeper, archiveDeepnessMaxHoleResolver);

            _availableSpaceCalculator = new AvailableSpaceCalculator(storageDrives);

            // Writes complete asynchronously, and their outcomes return through these two
            // callbacks, which drive the error-flag counters.
            var writingResultCallbacks = new WritingResultCallbacks(OnFrameWriteError, OnFrameSuccessSaved);


            // A MaxReadCount of exactly 1000 is treated as the default, and the whole options
            // object is replaced by: enabled, 5 concurrent reads, 300000 ms timeout.
            var semaphoreOptions = archiveConfig.SemaphoreOptions;
            var deletePortionFilesCount = archiveConfig.DeletePortionFilesCount == 0
                ? 2
                : archiveConfig.DeletePortionFilesCount;

            // Worked example: a 256 MiB file with the default deletion portion of 2 gives
            // 268435456 × 16 × 2 = 8589934592.
            var bytesPerSecond = archiveFileSize * 16 * deletePortionFilesCount;

            //Настройки по умолчанию для семафоров
            if (semaphoreOptions.MaxReadCount == 1000)
            {
                semaphoreOptions = new SemaphoreOptions
                {
                    Enable = true,
                    MaxReadCount = 5,
                    TimeOutMs = 300 * 1000
                };
            }

            // A value within 1e-6 of zero, on either side, counts as unset and becomes 30 minutes.
            var tailFragmentationInMinutes = Math.Abs(archiveConfig.TailFragmentationInMinutes) < 0.000001
                    ? 30
                    : archiveConfig.TailFragmentationInMinutes;

            var parallelTaskForLoadArchive = archiveConfig.MaxParallelTaskForLoadArchive == 0
                ? storageDrives.Count
                : archiveConfig.MaxParallelTaskForLoadArchive;

            parallelTaskForLoadArchive = Math.Max(1, parallelTaskForLoadArchive);

            // A single container holds all the drives; storageContainers always has exactly this
            // one entry.
            var storageContainer = new StorageContainer(archiveConfig.ArchiveId, bytesPerSecond,
                tailFragmentationInMinutes, storageDrives, _mediaDescriptionsInfo, filesCache, drivesAvailability,
                _availableSpaceCalculator, _writeStatisticHolder, filesKeeper, _commonConfigReader, semaphoreOptions
                , writingResultCallbacks, archiveConfig.FileLinksCacheSizeMb, parallelTaskForLoadArchive, readonlyMode);

            storageContainers.Add(storageContainer);

            // LoadArchive runs after the container is fully built, since it fills the files cache
            // that the channel loop below reads.
            _archiveWriterReading = new ArchiveWriterReading(_mediaDescriptionsInfo, storageContainers);
            _archiveWriterReading.LoadArchive();

            // Every loaded source gets the same plan, built from a new SecChannel, under the fixed
            // name "LTA camera" as a Main channel.
            var thinningsPlan = ThinningsPlan.GetThinningsPlanForChannel(new SecChannel());
            foreach (var usedStorageContainer in storageContainers)
            {
                var channelIds = usedStorageContainer.FilesCache.GetAllSources();
                foreach (var channelId in channelIds)
                {
                    var name = "LTA camera";
                    AddChannelToSave(channelId, name, ArchiveChannelType.Main, thinningsPlan);
                }
            }
        }

        /// <summary>
        /// Reads and writes take lock(this). A set to true is always stored; false or null is
        /// stored only if 30 s have passed since the last stored change, otherwise it is dropped.
        /// </summary>
        public bool? IsErrorInFramesSaving
        {
            get
            {
                lock (this)
                {
                    return _isErrorInFramesSaving;
                }
            }
            private set
            {
                lock (this)
                {
                    if (!CanUpdateErrorFrameSavingStatus(value))
                    {
                        return;
                    }
                    _isErrorInFramesSaving = value;
                    _lastUpdateErrorInFramesSavingTicks = Environment.TickCount;
                }
            }
        }

        /// <summary>
        /// A plain locked value with no throttle; the worker thread resets it to null during
        /// shutdown.
        /// </summary>
        public bool? IsErrorInAllDrivesCorrupted
        {
            get
            {
                lock (this)
                {
                    return _isErrorInAllDrivesCorrupted;
                }
            }
            set
            {
                lock (this)
                {
                    _isErrorInAllDrivesCorrupted = value;
                }
            }
        }
        #endregion

        #region Работа с Логическими дисками

        /// <summary>
        /// Обновление размеров файлов
        /// </summary>
        public void UpdateFilesLength()
        {   
            // For every logic disk, finds the mounted drive whose root matches the disk's base
            // directory, ignoring case. It then sets FileLength from how many GiB the archive may
            // still occupy there.
            try
            {
                foreach (var logicDisk in filesInfoRepository.GetLogicDrives())
                {
                    var directory = logicDisk.archiveLogicDriveConfig.ArchiveBaseDirectory;

                    // Each drive must pass the helper's ready check with a 60000 timeout, and its
                    // root is compared with the root the drives service reports for the archive
                    // directory.
                    var drives = _archiveDrivesService.GetAvailableDrives();
                    var archiveDirectoryInfo = new DirectoryInfo(directory);
                    foreach (var drive in drives)
                    {
                        if (DriveInfoHelper.IsDriveUsualAndIsReady(drive, 60000) &&
                            drive.RootDirectory.ToString().ToUpper() ==
                            _archiveDrivesService.GetDriveInfoFromPath(archiveDirectoryInfo.FullName).RootDirectory.ToString().ToUpper())
                        {
                            // The free-space reserve includes any replication reservation made by
                            // MarkAsReplication, so reserving space shrinks the file size chosen
                            // here.
                            var minFreeSize = logicDisk.MinFreeSize + logicDisk.MinFreeSizeForReplication;
                            var maxArchiveSize = logicDisk.MaxArchiveSize;

                            var fileLength = 0x80000000L;
                            // Usable GiB = min(free space + bytes already in the archive - reserve
                            // - replication size still free, max archive size) / 2^30. Example:
                            // 500 GiB free + 100 GiB used - 20 GiB reserve - 0 gives 580.
                            long maxCurSize = Math.Min(drive.AvailableFreeSpace + logicDisk.TotalBytes - minFreeSize -
                                                       logicDisk.GetRealFreeReplicationSize(),
                                            maxArchiveSize) / (0x40000000L);
                            // Tiers: 4096+ GiB → 16 GiB files, 2048+ → 8 GiB, 1024+ → 4 GiB, 8+ →
                            // 2 GiB, 4+ → 1 GiB, 2+ → 512 MiB, otherwise 256 MiB. So 580 GiB gives
                            // 2 GiB files.
                            if (maxCurSize >= 4096)
                            {
                                fileLength = 0x400000000L;
                            }
                            else if (maxCurSize >= 2048)
                            {
                                fileLength = 0x200000000L;
                            }
                            else if (maxCurSize >= 1024)
                            {
                                fileLength = 0x100000000L;
                            }
                            else if (maxCurSize >= 8)
                            {
                                fileLength = 0x80000000L;
                            }
                            else if (maxCurSize >= 4)
                            {
                                fileLength = 0x40000000L;
                            }
                            else if (maxCurSize >= 2)
                            {
                                fileLength = 0x20000000L;
                            }
                            else
                            {
                                fileLength = 0x10000000L;
                            }
                            logicDisk.FileLength = fileLength;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception ends the whole pass; disks handled before it keep their new
                // FileLength and later disks keep the old one.
                CynobexLogMgr.LogException(ex, "");
            }
        }
        #endregion

        #region WriteStatistic

        /// <summary>
        /// Receives the drive list in InitializeNewArchive and serves the per-second write rates
        /// and the writing drive types.
        /// </summary>
        private readonly WriteStatisticHolder _writeStatisticHolder = new WriteStatisticHolder();

        public WriteStatisticProvider WriteStatisticProvider { get; } = new WriteStatisticProvider();
        #endregion

        #region FrameSaveEvent

        readonly private object _lockObj = new object();

        /// <summary>
        /// One action per channel id, called after each successful save of that channel; a second
        /// registration needs the key replaced, because Dictionary.Add would throw.
        /// </summary>
        public Dictionary<Guid, Action> FrameSaveEventSubscribers = new Dictionary<Guid, Action>();
        private readonly bool _isUseDatabase = true;

        public volatile int MaxArchiveSizeInDays = 3650;
        private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

        /// <summary>
        /// Start of the config-save interval; set at construction and set again when WorkFunc
        /// starts.
        /// </summary>
        int _writeFileHeadersTime = Environment.TickCount;

        /// <summary>
        /// Constructor.
        /// </summary>
        public LocalArchive(ArchiveConfig archiveConfig, bool isUseDatabase, IArchiveDrivesService archiveDrivesService,
            IFrameDecodingService frameDecodingService, ICommonConfigReader commonConfigReader)
        {
            // Only these two services are null-checked; archiveDrivesService goes into
            // FilesInfoRepository as given.
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException(nameof(frameDecodingService));
            }
            if (commonConfigReader == null)
            {
                throw new ArgumentNullException(nameof(commonConfigReader));
            }
            // Created first because ring setup, drive loading and InitializeNewArchive all go
            // through this repository.
            filesInfoRepository = new FilesInfoRepository(archiveDrivesService);

            ArchiveConfig = archiveConfig;
            _isUseDatabase = isUseDatabase;
            _archiveDrivesService = archiveDrivesService;
            _frameDecodingService = frameDecodingService;
            _commonConfigReader = commonConfigReader;
            ArchiveRingMap = new Dictionary<Guid, ArchiveRing>();
            // Pending-write limits are derived once from the config and exposed through
            // MaxArchivePendingWriteSize.
            _maxPendingWriteCounters = LocalArchiveHelper.DetermineMaxArchivePendingWriteCounters(archiveConfig);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~LocalArchive()
        {
            // Only raises the stop flag so that a worker loop still running ends on its next pass;
            // it does not wait for the thread.
            _terminated = true;
        }

        /// <summary>
        /// Serializes config.
        /// </summary>
        public bool SerializeConfigs()
        {
            // A missing config counts as success; otherwise the result is whatever
            // ArchiveConfig.Serialize returns.
            return ArchiveConfig == null || ArchiveConfig.Serialize();
        }

        /// <summary>
        /// Reserve disk for replication.
        /// </summary>
        /// <param name="needDiskSizeInMb"></param>
        /// <param name="replicationFolder"></param>
        /// <param name="availableDiskSizeInMb"></param>
        public bool MarkAsReplication(long needDiskSizeInMb, out string replicationFolder, out long availableDiskSizeInMb)
        {
            // Outputs are preset so a failed search returns an empty folder; availableDiskSizeInMb
            // always echoes the requested size.
            replicationFolder = string.Empty;
            availableDiskSizeInMb = needDiskSizeInMb;

            var result = false;
            var isRepeated = true;
            // isRepeated is cleared on entry and never set again, so the body runs once.
            while (!result & isRepeated)
            {
                isRepeated = false;
                try
                {
                    foreach (var logicDisk in filesInfoRepository.GetLogicDrives())
                    {
                        var directory = logicDisk.archiveLogicDriveConfig.ArchiveBaseDirectory;
                        try
                        {
                            // Any old replication folder is removed from every logic disk, even
                            // after another disk has already taken the reservation.
                            if (Directory.Exists(Path.Combine(directory, "replication")))
                            {
                                DirectoryHelper.TryDeleteDirectoryWithFiles(Path.Combine(directory, "replication"));
                            }

                            if (!result)
                            {
                                if (!Directory.Exists(directory))
                                {
                                    Directory.CreateDirectory(directory);
                                }

                                // The request is in MB; for example, 2048 MB needs at least
                                // 2147483648 free bytes. The first disk that qualifies wins and
                                // later disks are only cleaned.
                                if (_archiveDrivesService.GetDriveInfoFromPath(directory).AvailableFreeSpace >=
                                    needDiskSizeInMb * 1024 * 1024)
                                {
                                    replicationFolder = Path.Combine(directory, "replication");
                                    result = true;
                                    // Stored in bytes; UpdateFilesLength adds it to the free-space
                                    // reserve for this disk.
                                    logicDisk.MinFreeSizeForReplication = needDiskSizeInMb * 1024 * 1024;
                                    logicDisk.ReplicationFolder = replicationFolder;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CynobexLogMgr.LogException(ex, "");
                        }
                    }
                }
                catch (Exception exception)
                {
                    CynobexLogMgr.LogException(exception, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Add ring.
        /// </summary>
        public void AddRing(Guid ringId, bool isUseDatabase)
        {
            // Registers the ring both locally and in the repository; a repeated id makes
            // Dictionary.Add throw before the repository is touched.
            var ring = new ArchiveRing(ringId, filesInfoRepository);
            ArchiveRingMap.Add(ring.Id, ring);
            filesInfoRepository.AddRing(ring.Id);
        }

        /// <summary>
        /// Add logical disk.
        /// </summary>
        /// <param name="archiveLogicDriveConfig"></param>
        /// <param name="minFreeSize"></param>
        /// <param name="maxArchiveSize"></param>
        /// <param name="createNew"></param>
        /// <param name="enableDatabaseOnDrive"></param>
        /// <param name="isDuplicateDrive"></param>
        /// <returns></returns>
        public bool AddLogicDriveToRing(ArchiveLogicDriveConfig archiveLogicDriveConfig, long minFreeSize, long maxArchiveSize,
            bool createNew, bool enableDatabaseOnDrive, bool isDuplicateDrive)
        {
            // Returns false when the config's ring was never added with AddRing; otherwise the
            // ring's own result is returned.
            if (!ArchiveRingMap.TryGetValue(archiveLogicDriveConfig.RingId, out ArchiveRing ring))
            {
                return false;
            }

            return ring.AddLogicDriveToRing(archiveLogicDriveConfig, minFreeSize, maxArchiveSize, createNew,
                enableDatabaseOnDrive, isDuplicateDrive);
        }

        /// <summary>
        /// Loading disks from disk.
        /// </summary>
        /// <param name="archiveLogicDriveConfig"></param>
        /// <param name="minFreeSize"></param>
        /// <param name="maxArchiveSize"></param>
        /// <param name="enableDatabaseOnDrive"></param>
        /// <param name="isDuplicateDrive"></param>
        public void LoadLogicDriveFromDisk(ArchiveLogicDriveConfig archiveLogicDriveConfig, long minFreeSize, long maxArchiveSize,
           bool isFullUpgrade, bool enableDatabaseOnDrive, bool isDuplicateDrive)
        {
            // Attaches an existing logic drive and indexes the archive files found in its folder.
            // Drives with an empty id are ignored entirely. Files that pass the header checks are
            // registered, their headers are upgraded where needed and channel last-saved times are
            // updated. Empty stubs are deleted.
            if (archiveLogicDriveConfig.ArchiveLogicDriveId != Guid.Empty)
            {
                CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(
                    $"We start downloading an archive information on the disk {archiveLogicDriveConfig.ArchiveBaseDirectory} " +
                    $"(driveId = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");

                //Добавление физического диска
                AddLogicDriveToRing(archiveLogicDriveConfig, minFreeSize, maxArchiveSize, false, enableDatabaseOnDrive, isDuplicateDrive);
                // Called after the drive is added so that the new drive gets a FileLength as well.
                UpdateFilesLength();
                if (Directory.Exists(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, ArchiveRing.filePath)))
                {
                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(
                        $"We start processing a folder with archive files ({archiveLogicDriveConfig.ArchiveBaseDirectory}, " +
                        $"driveId = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");
                    var fileNames = Directory.GetFiles(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, ArchiveRing.filePath));
                    long filesRead = 0;
                    var time1 = Environment.TickCount;
                    // One id shared by all files of this call whose header has no usable DbId
                    // while the drive has no current id.
                    var tempGuid = Guid.NewGuid();
                    foreach (var file in fileNames)
                    {
                        try
                        {
                            // Only extensionless files are candidates; the .hdr and .db3 side
                            // files next to them are skipped here.
                            if (String.IsNullOrEmpty(System.IO.Path.GetExtension(file)))
                            {
                                // A file is valid only if its header reads back with a non-empty
                                // id, a known length and a header, and its name equals that id in
                                // "N" format (32 hex digits, no hyphens), ignoring case.
                                if (ArchiveHddFile.GetArchiveFileInfo(file, out Guid fileId, out long? fileLen, out var fHeader)
                                    && (fileId != Guid.Empty) && (System.IO.Path.GetFileName(file).ToUpperInvariant() == fileId.ToString("N").ToUpperInvariant()) &&
                                    (fileLen != null) && (fHeader != null))
                                {
                                    // Files whose header names another logic drive are only logged
                                    // and left in place.
                                    if (fHeader.LogicDriveId == archiveLogicDriveConfig.ArchiveLogicDriveId)
                                    {
                                        // A file is loaded if it has any frame or event time and
                                        // its DbId is the drive's current or previous id, the
                                        // file's own id, or empty.
                                        if ((fHeader.MinDateTime != null || fHeader.MinEventDateTime != null) && (fHeader.DbId == archiveLogicDriveConfig.CurId ||
                                                                                                                  fHeader.DbId == archiveLogicDriveConfig.PrevId ||
                                                                                                                  fHeader.DbId == fileId || fHeader.DbId == Guid.Empty))
                                        {
                                            if (fHeader.DbId == Guid.Empty || fHeader.DbId == fileId)
                                            {
                                                // An empty DbId, or one equal to the file id, is
                                                // replaced by the drive's current id, or by tempGuid
                                                // when the drive has none yet.
                                                fHeader.DbId = archiveLogicDriveConfig.CurId == Guid.Empty ? tempGuid : archiveLogicDriveConfig.CurId;
                                            }

                                            // Registers under the static RingId as an existing
                                            // file (createNew false) with full allocation.
                                            AddArchiveHddFile(System.IO.Path.GetFileName(file), fileId, RingId, archiveLogicDriveConfig.ArchiveLogicDriveId, false, true, fileLen, fHeader);
                                            filesRead++;
                                            {
                                                if (fHeader.Version < 1.1)
                                                {
                                                    ArchiveFile archiveFile = filesInfoRepository.GetFile(fileId);
                                                    var buf = archiveFile;
                                                }
                                                // Headers older than 1.11 only get their version
                                                // raised and are rewritten.
                                                if (fHeader.Version < 1.11)
                                                {
                                                    ArchiveFile archiveFile = filesInfoRepository.GetFile(fileId);
                                                    var buf = archiveFile;
                                                    if (buf != null && buf.FileHeader != null)
                                                    {
                                                        buf.FileHeader.Version = 1.11;
                                                        buf.WriteFileHeader(true);
                                                    }
                                                }
                                                // For headers older than 1.24: if the drive has no
                                                // current id yet, the first such file with both min
                                                // and max times sets the drive's current id and
                                                // range, clears the previous id and saves the
                                                // config. Otherwise the file is stamped with the
                                                // drive's current id.
                                                if (fHeader.Version < 1.24)
                                                {
                                                    ArchiveFile archiveFile = filesInfoRepository.GetFile(fileId);
                                                    var buf = archiveFile;
                                                    if (buf != null && buf.FileHeader != null)
                                                    {
                                                        if (archiveLogicDriveConfig.CurId == Guid.Empty)
                                                        {
                                                            if (buf.FileHeader.MinDateTime != null)
                                                            {
                                                                if (buf.FileHeader.MaxDateTime != null)
                                                                {
                                                                    archiveLogicDriveConfig.CurInit(buf.FileHeader.DbId, buf.FileHeader.MinDateTime.Value, buf.FileHeader.MaxDateTime.Value);
                                                                    archiveLogicDriveConfig.PrevClear();
                                                                    archiveLogicDriveConfig.Serialize();
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            buf.FileHeader.DbId = archiveLogicDriveConfig.CurId;
                                                        }
                                                        buf.FileHeader.Version = 1.24;
                                                        buf.WriteFileHeader(true);
                                                        // Reader and writer are closed with force so that
                                                        // the rewritten header is not held open during the
                                                        // rest of the scan.
                                                        buf.CloseReader(true);
                                                        buf.CloseWriter(true);
                                                    }
                                                }
                                                // For each channel in the header, the newest picture
                                                // and sound times are passed to the repository
                                                // together with this file id.
                                                foreach (var srcId in fHeader.ChannelsGuids)
                                                {
                                                    var videoLastTime = fHeader.GetLastFrameDateTime(srcId, FrameTypes.Picture);
                                                    if (videoLastTime != null)
                                                    {
                                                        filesInfoRepository.UpdateChannelLastSavedTime(srcId, videoLastTime.Value, fileId, FrameTypes.Picture);
                                                    }
                                                    var soundLastTime = fHeader.GetLastFrameDateTime(srcId, FrameTypes.Sound);
                                                    if (soundLastTime != null)
                                                    {
                                                        filesInfoRepository.UpdateChannelLastSavedTime(srcId, soundLastTime.Value, fileId, FrameTypes.Sound);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            {
                                                // Only stubs with no frame and no event time are
                                                // deleted; files with data but an unmatched DbId
                                                // stay on disk and are not loaded.
                                                if ((fHeader.IsStub == true) && (fHeader.MinDateTime == null) && (fHeader.MinEventDateTime == null))
                                                {
                                                    try
                                                    {
                                                        CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(
                                                            $"An archive file is detected {file} - Delete this file (DriveID = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");
                                                        if (System.IO.File.Exists(file))
                                                        {
                                                            System.IO.File.Delete(file);
                                                        }
                                                        // Side files named after the archive file (.hdr,
                                                        // .copy.hdr, .db3 and "db3 - journal") are removed
                                                        // with it; each is deleted only if it exists.
                                                        FileTransactionUtils.DeleteFileIfExists(string.Format("{0}.{1}", file, "hdr"));
                                                        FileTransactionUtils.DeleteFileIfExists(string.Format("{0}.{1}", file, "copy.hdr"));
                                                        if (System.IO.File.Exists(string.Format("{0}.{1}", file, "db3")))
                                                        {
                                                            System.IO.File.Delete(string.Format("{0}.{1}", file, "db3"));
                                                        }
                                                        if (System.IO.File.Exists(string.Format("{0}.{1}", file, "db3 - journal")))
                                                        {
                                                            System.IO.File.Delete(string.Format("{0}.{1}", file, "db3 - journal"));
                                                        }
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        CynobexLogMgr.LogException(exception, "");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        CynobexLogMgr.GetLogger("ArchiveActions").LogInfo($"An archive file is found {file} From another logical disk.- Nothing Week (DriveID = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");
                                    }
                                }
                                else
                                {
                                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo($"Incorrect (damaged) is detected. {file} - do nothing (driveid = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CynobexLogMgr.LogException(ex, "arerureujjk.");
                        }
                    }
                    // Clamped to 1 ms so the rate below never divides by zero; for example, 500
                    // files in 2000 ms logs 250 files/s.
                    var procTime = Environment.TickCount - time1;
                    if (procTime < 1) procTime = 1;
                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(
                        $"Processed archive files: {filesRead} (Total Files {fileNames.Length}), Time: {procTime} MS " +
                        $"({filesRead / (double)procTime * 1000} Files / s)");
                }
                else
                {
                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(
                        $"Note: There is no folder with archival files on the logical disk ({archiveLogicDriveConfig.ArchiveBaseDirectory}, " +
                        $"driveId = {archiveLogicDriveConfig.ArchiveLogicDriveId}, archiveId = {archiveLogicDriveConfig.ArchiveId})");
                }
            }
        }
        /// <summary>
        /// Add an archive file to the section with Info Hid and Dataheader Header files.
        /// </summary>
        /// <param name="fileName">File to add</param>
        /// <param name="fileId">Id file.</param>
        /// <param name="ringId">Section ID</param>
        /// <param name="logicDriveId"> the ID of the logical disk.</param>
        /// <param name="createNew">TRUE if a new file was created</param>
        /// <param name="isAllocateFullArchiveFile"></param>
        /// <param name="fileLen">File length</param>
        /// <param name="fHeader"></param>
        public bool AddArchiveHddFile(string fileName, Guid fileId, Guid ringId, Guid logicDriveId, bool createNew, bool isAllocateFullArchiveFile,
            long? fileLen, ArchiveFileHeader fHeader)
        {
            // Returns false when the ring is not registered; otherwise the ring decides whether
            // the file is added.
            if (!ArchiveRingMap.TryGetValue(ringId, out ArchiveRing ring))
            {
                return false;
            }

            return ring.AddArchiveFile(fileName, fileId, logicDriveId, createNew, isAllocateFullArchiveFile, fileLen, fHeader);
        }

        /// <summary>
        /// Add the source of frames to the archive { public version }.
        /// </summary>
        /// <param name="srcId">Source ID</param>
        /// <param name="chName"> Source name</param>
        /// <param name="archiveChannelType"></param>
        /// <returns></returns>
        public bool AddChannelToSave(Guid srcId, String chName, ArchiveChannelType archiveChannelType, ThinningsPlan thinningsPlan)
        {
            // Always uses the static ring id.
            var ringId = RingId;

            // The thinning descriptions are registered before the ring check, so they stay in
            // place even when the method then returns false.
            AddOrUpdateChannelThinningPlan(srcId, chName, archiveChannelType, thinningsPlan);
            if (!ArchiveRingMap.TryGetValue(ringId, out ArchiveRing ring))
            {
                return false;
            }

            // The channel config is saved only when the ring exists, and only then does the method
            // return true.
            filesInfoRepository.InsertOrUpdateConfigChannel(srcId, chName, archiveChannelType);
            return true;
        }

        public void AddOrUpdateChannelThinningPlan(Guid channelId, string channelName, 
            ArchiveChannelType archiveChannelType, ThinningsPlan thinningsPlan)
        {
            // One call per rule; an empty plan registers nothing.
            foreach (var thinningRule in thinningsPlan.Rules)
            {
                AddOrUpdateChannelThinningRuleInternal(channelId, channelName, archiveChannelType, thinningRule);
            }
        }

        private void AddOrUpdateChannelThinningRuleInternal(Guid srcId, string chName, ArchiveChannelType archiveChannelType, ThinningRuleWithDeepnessInfo thinningRuleWithDeepnessInfo)
        {
            var deepnessInfo = thinningRuleWithDeepnessInfo.DeepnessInfo;
            var thinningRule = thinningRuleWithDeepnessInfo.ThinningRule;
            var thinningLayer = thinningRule.ThinningLayer;
            // Any channel type other than Main is stored as the Court archive type.
            var archiveType = archiveChannelType == ArchiveChannelType.Main
                ? ArchiveTypes.Main
                : ArchiveTypes.Court;
            var archiveId = ArchiveConfig.ArchiveId;
            var mediaDescriptionInfo = new MediaDescriptionInfo(deepnessInfo, archiveId, chName, thinningRule);
            AddVideoAndSoundDescriptions(srcId, archiveType, thinningLayer, mediaDescriptionInfo);

            // Each rule is also registered for SdCards and Duplicate, with the same info as the
            // main or court entry.
            AddVideoAndSoundDescriptions(srcId, ArchiveTypes.SdCards, thinningLayer, mediaDescriptionInfo);
            AddVideoAndSoundDescriptions(srcId, ArchiveTypes.Duplicate, thinningLayer, mediaDescriptionInfo);
        }

        private void AddVideoAndSoundDescriptions(Guid srcId, ArchiveTypes archiveTypes, int thinningLayer,
            MediaDescriptionInfo mediaDescriptionInfo)
        {
            var videoInternalDescription = new MediaDescriptionInternal(archiveTypes, MediaTypes.Video, srcId, thinningLayer);
            _mediaDescriptionsInfo.SetInfoForMediaDescription(videoInternalDescription, mediaDescriptionInfo);

            // Only thinning layer 0 gets a sound description; other layers register video only.
            if (thinningLayer == 0)
            {
                var soundInternalDescription = new MediaDescriptionInternal(archiveTypes, MediaTypes.Sound, srcId, thinningLayer);
                _mediaDescriptionsInfo.SetInfoForMediaDescription(soundInternalDescription, mediaDescriptionInfo);
            }
        }

        #endregion     


        /// <summary>
        /// Delegates to the writer-reader, so InitializeNewArchive must have run first.
        /// </summary>
        public void DeleteFilesForCameras(IEnumerable<Guid> camerasIds)
        {
            _archiveWriterReading.DeleteFilesForCameras(camerasIds);
        }

        /// <summary>
        /// Сокращает файл камеры до его фактического размера и закрывает его.
        /// </summary>
        /// <param name="cameraId"></param>
        public void ShrinkAndCloseFileForCamera(Guid cameraId)
        {
            _archiveWriterReading.ShrinkAndCloseFileForCamera(cameraId);
        }
        /// <summary>
        /// Запуск вычислений.
        /// </summary>
        public void Start()
        {
            // Starts the worker only once while a thread reference is held. After
            // StopAndWaitThread clears it, a new Start creates a thread that exits at once,
            // because _terminated is never cleared.
            if (_workerThread == null)
            {
                _workerThread = new Thread(WorkFunc) { Name = "Archive" };
                _workerThread.Start();
            }
        }

        /// <summary>
        /// Остановка вычислений.
        /// </summary>
        public void Stop()
        {
            _terminated = true;
        }

        /// <summary>
        /// Stops the thread and waits for it.
        /// millisecondsTimeout - timeout in ms or infinity.
        /// Returns false if the wait timed out.
        /// </summary>
        public bool StopAndWaitThread(int millisecondsTimeout)
        {
            // Sets the flag and joins for up to the timeout. The thread reference is dropped even
            // when the join timed out, so false means the old thread may still be running.
            _terminated = true;
            var result = true;
            if (_workerThread != null)
            {
                result = _workerThread.Join(millisecondsTimeout);
                _workerThread = null;
            }
            return result;
        }

        /// <summary>
        /// Проверка и закрытие старых файлов на чтение/запись.
        /// </summary>
        public void CheckForOldFiles(bool forceClose)
        {
            // An unforced call does work at most once per CheckOldReadWriteFilesIntervalMs,
            // tracked through the timestamp passed by ref. A forced call always runs and passes
            // force on to each file.
            if (forceClose || DateTimeUtils.IsTimeOverRef(ref _lastCheckedOldReadWriteFilesTime,
                CheckOldReadWriteFilesIntervalMs))
            {
                try
                {
                    foreach (var file in filesInfoRepository.GetFiles(RingId))
                    {
                        try
                        {
                            // Each file has its own try, so one failing close does not stop the
                            // rest.
                            file.CloseReader(forceClose);
                            file.CloseWriter(forceClose);
                        }
                        catch (Exception exception)
                        {
                            CynobexLogMgr.LogException(exception, "");
                        }
                    }
                }
                catch (Exception exception)
                {
                    CynobexLogMgr.LogException(exception, "");
                }
            }
        }


        /// <summary>
        /// Тело потока вычислений.
        /// </summary>
        protected void WorkFunc()
        {
            try
            {
                // The write gate is decided once here; logic drives added later do not enable
                // writing until a new worker run.
                var logicDrives = filesInfoRepository.GetLogicDrives();

                var canSaveToArchive = logicDrives != null && logicDrives.Any();

                _canSaveToArchive = canSaveToArchive;

                if (_terminated) //Если архив завершается
                {
                    return;
                }


                // A first synchronous config save and a reset of the timers and error counters
                // come before the loop starts.
                LastProcessTime = Environment.TickCount;
                filesInfoRepository.WriteLogicDriveConfigs();
                _writeFileHeadersTime = Environment.TickCount;
                _isErrorInFramesSavingErrorOccuredTimes = 0;
                _isErrorInFramesSavingSuccessOccuredTimes = 0;
                var bufferizationTime = Environment.TickCount;
                var delayLog = new DelayLog(1500);

                // Later config saves run through this executor so that slow disk writes do not
                // stall the 100 ms loop.
                var asyncExecutor = new AsyncExecutor(nameof(FilesInfoRepository.WriteLogicDriveConfigs), 1, 2);


                // Основной цикл архива.
                while (!IsTerminated)
                {
                    try
                    {
                        // The sleep sets the loop period; a stop request is noticed within about
                        // 100 ms plus the pass's work.
                        Thread.Sleep(100);
                        LastProcessTime = Environment.TickCount;


                        if (DateTimeUtils.IsTimeOver(_writeFileHeadersTime, WriteFileHeadersInterval))
                        {
                            // The timestamp is taken when the save is queued, not when it
                            // finishes, so saves are spaced by the interval from their queueing.
                            asyncExecutor.ExecuteAsync(() => { filesInfoRepository.WriteLogicDriveConfigs(); });
                            _writeFileHeadersTime = Environment.TickCount;
                            DateTimeUtils.IsTimeOver(bufferizationTime, 60000);
                        }

                        delayLog.Start("");
                    }
                    catch (Exception exception)
                    {
                        CynobexLogMgr.LogException(exception, "Error in the main archive stream.");
                    }
                }

                // Закрытие.
                try
                {
                    // Shutdown order: both flags reset, configs saved synchronously, all files
                    // force-closed, then the archive unloaded. If it was never initialized, the
                    // unload throws and is logged.
                    IsErrorInFramesSaving = null;
                    IsErrorInAllDrivesCorrupted = null;
                    filesInfoRepository.WriteLogicDriveConfigs();
                    CheckForOldFiles(true);

                    _archiveWriterReading.UnloadAchive();
                }
                catch (Exception exception)
                {
                    CynobexLogMgr.LogException(exception, "Error when completing the main stream of archive.");
                }
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "");
            }
        }

        /// <summary>
        /// Frame rate assumed for playback; ReadFramesWithSkip divides 1000 ms by it, times the
        /// speed, to get the wanted gap between returned frames.
        /// </summary>
        static double ArchiveVisualizeFps = 30;


        /// <summary>
        /// Запрос завершения.
        /// </summary>
        bool IsTerminated => _terminated;


        /// <summary>
        /// Получить состояние системы LTA
        /// </summary>
        /// <returns></returns>
        public ArchiveSystemState GetArchiveSystemState()
        {
            try
            {
                // A missing file, an unreadable file or a non-numeric first line all give
                // Undefined.
                if (FileTransactionUtils.FileExists(SysPaths.ArchiveSystemStateFilePath))
                {
                    using (MemoryStream mstream = new MemoryStream(FileTransactionUtils.ReadAllBytes(SysPaths.ArchiveSystemStateFilePath)))
                    {
                        using (StreamReader reader = new StreamReader(mstream))
                        {
                            string str = reader.ReadLine();

                            // The first line is parsed as an integer and cast to the enum without
                            // a range check; an empty file makes ReadLine return null, which
                            // Convert.ToInt32 turns into 0.
                            return (ArchiveSystemState)Convert.ToInt32(str);
                        }
                    }
                }
                else
                {
                    return ArchiveSystemState.Undefined;
                }
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "");
                return ArchiveSystemState.Undefined;
            }
        }

        public long WriteBytesPerSecond()
        {
            return _writeStatisticHolder.WriteBytesPerSecond;
        }

        public long WriteVideoFramesPerSecond()
        {
            return _writeStatisticHolder.WriteVideoFramesPerSecond;
        }

        public long WriteSoundFramesPerSecond()
        {
            return _writeStatisticHolder.WriteSoundFramesPerSecond;
        }

        #region Save frame

        /// <summary>
        /// Hands the chunk to the async writer. Success here means only that the chunk was queued;
        /// the real outcome arrives later through OnFrameWriteError or OnFrameSuccessSaved.
        /// </summary>
        private bool TrySaveFrameToArchive(ArchiveSaveableFrame archiveSaveableFrame)
        {
            try
            {
                // While the error flag is set, frames are refused until free space is reported
                // again. Clearing the flag then obeys the 30 s throttle, so it can stay true.
                if (IsErrorInFramesSaving == true)
                {
                    if (!_availableSpaceCalculator.IsFreeSpaceAvailable())
                    {
                        return false;
                    }
                    IsErrorInFramesSaving = false;
                }

                var chunk = archiveSaveableFrame.Chunk;
                // A synchronous exception is counted as one write failure in the catch below.
                _archiveWriterReading.WriteAsync(chunk);
                return true;
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "Error while saving the frame in the archive.");
                OnFrameWriteError();
                return false;
            }
        }

        /// <summary>
        /// Three failures in a row (count &gt; 2) set the error flag and start a new count.
        /// </summary>
        private void OnFrameWriteError()
        {
            _isErrorInFramesSavingSuccessOccuredTimes = 0;
            _isErrorInFramesSavingErrorOccuredTimes++;
            if (_isErrorInFramesSavingErrorOccuredTimes > 2)
            {
                IsErrorInFramesSaving = true;
                _isErrorInFramesSavingErrorOccuredTimes = 0;
            }
        }

        /// <summary>
        /// Обработка успешного сохранения фрейма: учёт статистики записи и уведомление подписчиков канала.
        /// </summary>
        private void OnFrameSuccessSaved(Guid channelId, MediaTypes mediaType, int bytesWrote)
        {
            // Three successes in a row clear the error flag, subject to the 30 s throttle. The
            // channel's subscriber runs on every success.
            WriteStatisticProvider.AddWriteStatistic(channelId, mediaType, bytesWrote);
            _isErrorInFramesSavingErrorOccuredTimes = 0;
            _isErrorInFramesSavingSuccessOccuredTimes++;
            if (_isErrorInFramesSavingSuccessOccuredTimes > 2)
            {
                IsErrorInFramesSaving = false;
                _isErrorInFramesSavingSuccessOccuredTimes = 0;
            }
            // An exception thrown by a subscriber is not caught here and goes back to whoever
            // invoked the callback.
            if (FrameSaveEventSubscribers.TryGetValue(channelId, out var action))
            {
                action();
            }
        }

        #endregion

        #region LoadFrames

        /// <summary>
        /// Walks a record chain: first |offset| records by header only, then up to objectsNum full
        /// frames. Output is always in chain order; a backward read fills from the end of the
        /// array. It returns how many frames were read, with the arrays cut to that count, or 0
        /// with null arrays on failure.
        /// </summary>
        protected int ReadFrames(ArchivePos link, int offset, int objectsNum, bool forward, out RawFrameWrapper[] frames, out FrameLink[] positions)
        {
            try
            {
                frames = null;
                positions = null;

                var linkPrim = link;
                var currentGuid = Guid.Empty;

                var readForward = forward;
                // A negative offset flips the skip direction but not the fill direction; for
                // example, offset -3 with forward true steps back three records and then reads
                // forward.
                if (offset < 0)
                {
                    offset = -offset;
                    readForward = !readForward;
                }

                // Any break in the chain while skipping, whether a null link, a file unknown to
                // the ring or an unreadable header, returns 0 with null arrays.
                for (var i = 0; i < offset; i++)
                {
                    if (linkPrim == null)
                        return 0;
                    // The repository is checked only when the chain crosses into another file, and
                    // currentGuid caches the file last confirmed.
                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId)) return 0;
                        currentGuid = linkPrim.FileId;
                    }
                    var dataH = GetArchiveDataHeader(linkPrim);
                    if (dataH == null)
                        return 0;
                    linkPrim = readForward ? dataH.NextArchivePos : dataH.PrevArchivePos;
                }

                if (linkPrim == null)
                    return 0;

                frames = new RawFrameWrapper[objectsNum];
                positions = new FrameLink[objectsNum];

                for (var i = 0; i < objectsNum; i++)
                {
                    // Early stop after i frames: a forward read keeps elements 0..i-1, a backward
                    // read keeps the last i. Example: objectsNum 5, backward, chain ends after 3 →
                    // indices 2,3,4 are copied.
                    if (linkPrim == null)
                    {
                        var fr = new RawFrameWrapper[i];
                        var pos = new FrameLink[i];
                        if (forward)
                        {
                            Array.Copy(frames, 0, fr, 0, i);
                            Array.Copy(positions, 0, pos, 0, i);
                        }
                        else
                        {
                            Array.Copy(frames, objectsNum - i, fr, 0, i);
                            Array.Copy(positions, objectsNum - i, pos, 0, i);
                        }
                        frames = fr;
                        positions = pos;
                        return i;
                    }
                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId))
                        {
                            var fr = new RawFrameWrapper[i];
                            var pos = new FrameLink[i];
                            if (forward)
                            {
                                Array.Copy(frames, 0, fr, 0, i);
                                Array.Copy(positions, 0, pos, 0, i);
                            }
                            else
                            {
                                Array.Copy(frames, objectsNum - i, fr, 0, i);
                                Array.Copy(positions, objectsNum - i, pos, 0, i);
                            }
                            frames = fr;
                            positions = pos;
                            return i;
                        }
                        currentGuid = linkPrim.FileId;
                    }
                    var data = GetArchiveData(linkPrim);
                    if ((data == null) || (data.header == null))
                    {
                        var fr = new RawFrameWrapper[i];
                        var pos = new FrameLink[i];
                        if (forward)
                        {
                            Array.Copy(frames, 0, fr, 0, i);
                            Array.Copy(positions, 0, pos, 0, i);
                        }
                        else
                        {
                            Array.Copy(frames, objectsNum - i, fr, 0, i);
                            Array.Copy(positions, objectsNum - i, pos, 0, i);
                        }
                        frames = fr;
                        positions = pos;
                        return i;
                    }

                    // Each link stores the source id, the frame time and the raw position bytes,
                    // so a later call can resume from it.
                    if (forward)
                    {
                        frames[i] = data.frame;
                        positions[i] = new FrameLink(data.header.srcId, data.frame.TimeStamp, linkPrim.ToByteArray());
                        linkPrim = data.header.NextArchivePos;
                    }
                    else
                    {
                        frames[objectsNum - i - 1] = data.frame;
                        positions[objectsNum - i - 1] = new FrameLink(data.header.srcId, data.frame.TimeStamp, linkPrim.ToByteArray());
                        linkPrim = data.header.PrevArchivePos;
                    }
                }
                return objectsNum;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error reading the frame of the frame forward.");
                frames = null;
                positions = null;
                return 0;
            }
        }

        /// <summary>
        /// Same walk as ReadFrames, except that during fast or key-frame-only playback picture
        /// records are jumped over. The read moves to an independent frame spaced about 1000/30 ×
        /// speed ms from the current one. Sound and other non-picture records are never skipped.
        /// </summary>
        protected int ReadFramesWithSkip(ArchivePos link, int offset, int objectsNum, bool forward, bool isCanSkip, double speed, bool isOnlyI, out RawFrameWrapper[] frames, out FrameLink[] positions)
        {
            try
            {
                frames = null;
                positions = null;

                var linkPrim = link;
                var currentGuid = Guid.Empty;

                var readForward = forward;
                if (offset < 0)
                {
                    offset = -offset;
                    readForward = !readForward;
                }
                int i;

                for (i = 0; i < offset; i++)
                {
                    if (linkPrim == null)
                        return 0;
                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId)) return 0;
                        currentGuid = linkPrim.FileId;
                    }
                    var dataH = GetArchiveDataHeader(linkPrim);
                    if (dataH == null)
                        return 0;
                    linkPrim = readForward ? dataH.NextArchivePos : dataH.PrevArchivePos;
                }

                if (linkPrim == null)
                    return 0;

                frames = new RawFrameWrapper[objectsNum];
                positions = new FrameLink[objectsNum];
                // i grows only when a frame is stored, since a skip may replace linkPrim without
                // producing one.
                for (i = 0; i < objectsNum;)
                {
                    if (linkPrim == null)
                    {
                        var fr = new RawFrameWrapper[i];
                        var pos = new FrameLink[i];
                        if (forward)
                        {
                            Array.Copy(frames, 0, fr, 0, i);
                            Array.Copy(positions, 0, pos, 0, i);
                        }
                        else
                        {
                            Array.Copy(frames, objectsNum - i, fr, 0, i);
                            Array.Copy(positions, objectsNum - i, pos, 0, i);
                        }
                        frames = fr;
                        positions = pos;
                        return i;
                    }
                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId))
                        {
                            var fr = new RawFrameWrapper[i];
                            var pos = new FrameLink[i];
                            if (forward)
                            {
                                Array.Copy(frames, 0, fr, 0, i);
                                Array.Copy(positions, 0, pos, 0, i);
                            }
                            else
                            {
                                Array.Copy(frames, objectsNum - i, fr, 0, i);
                                Array.Copy(positions, objectsNum - i, pos, 0, i);
                            }
                            frames = fr;
                            positions = pos;
                            return i;
                        }
                        currentGuid = linkPrim.FileId;
                    }
                    // Skipping happens only if the caller allows it and either speed exceeds 1 or
                    // key frames only are wanted.
                    if (isCanSkip && ((speed > 1) | isOnlyI))
                    {
                        var dataHeader = GetArchiveDataHeader(linkPrim);
                        if (dataHeader == null)
                        {
                            // An unreadable header nulls the link, so the next pass takes the
                            // early-stop branch and returns what has been read so far.
                            linkPrim = null;
                            continue;
                        }

                        if (dataHeader.frameType == FrameTypes.Picture)
                        {
                            // Pictures are skipped when the speed reaches the key-frame-only
                            // threshold, when key frames only are wanted, or when the format is
                            // MJPEG.
                            if (speed >= ArchiveCommon.ArchiveSpeedWhenOnlyIFrames || isOnlyI || dataHeader.encodingFormat.IsMjpeg())
                            {
                                var startDateTime = dataHeader.timeStamp;
                                ArchivePos startLinkPrim = null;
                                // Remembers the most recent frame that does not depend on others;
                                // only such a frame may be returned after a skip.
                                if (!dataHeader.encodingFormat.IsDependentFrame()) startLinkPrim = linkPrim;

                                int tryCount = 0;
                                while (true)
                                {
                                    tryCount++;
                                    var linkPrimNext = forward ? dataHeader.NextArchivePos : dataHeader.PrevArchivePos;
                                    // The scan stops the whole read, returning the frames so far,
                                    // when the chain ends or after 3000 steps without a match.
                                    if ((linkPrimNext == null) || (tryCount > 3000))
                                    {
                                        var fr = new RawFrameWrapper[i];
                                        var pos = new FrameLink[i];
                                        if (forward)
                                        {
                                            Array.Copy(frames, 0, fr, 0, i);
                                            Array.Copy(positions, 0, pos, 0, i);
                                        }
                                        else
                                        {
                                            Array.Copy(frames, objectsNum - i, fr, 0, i);
                                            Array.Copy(positions, objectsNum - i, pos, 0, i);
                                        }
                                        frames = fr;
                                        positions = pos;
                                        return i;
                                    }

                                    if (currentGuid != linkPrimNext.FileId)
                                    {
                                        if (!filesInfoRepository.ContainsFile(RingId, linkPrimNext.FileId))
                                        {
                                            var fr = new RawFrameWrapper[i];
                                            var pos = new FrameLink[i];
                                            if (forward)
                                            {
                                                Array.Copy(frames, 0, fr, 0, i);
                                                Array.Copy(positions, 0, pos, 0, i);
                                            }
                                            else
                                            {
                                                Array.Copy(frames, objectsNum - i, fr, 0, i);
                                                Array.Copy(positions, objectsNum - i, pos, 0, i);
                                            }
                                            frames = fr;
                                            positions = pos;
                                            return i;
                                        }
                                        currentGuid = linkPrimNext.FileId;
                                    }

                                    var nextDataHeader = GetArchiveDataHeader(linkPrimNext);
                                    if (nextDataHeader == null)
                                    {
                                        // When the next header cannot be read, the read falls back
                                        // to the last independent frame; if there was none, the
                                        // link becomes null and the read ends early.
                                        linkPrim = startLinkPrim;
                                        break;
                                    }

                                    var nextDateTime = forward ? (nextDataHeader.timeStamp - startDateTime).TotalMilliseconds : (startDateTime - nextDataHeader.timeStamp).TotalMilliseconds;
                                    // Example: speed 8 gives am = 1000 / 30 × 8 ≈ 266.7 ms of
                                    // wanted spacing.
                                    var am = 1000.0 / ArchiveVisualizeFps * speed;
                                    if ((startLinkPrim != null) && (nextDateTime > am))
                                    {
                                        // Past am, the scan stops at the remembered independent
                                        // frame if speed < 5, the gap is at least 3 × am, or 0.75
                                        // × speed steps were made. At speed 8 that means a gap of
                                        // 800 ms or 6 steps.
                                        if ((speed < 5.0) || (nextDateTime >= (3.0 * am)) || (tryCount >= speed * 0.75))
                                        {
                                            linkPrim = startLinkPrim;
                                            break;
                                        }
                                    }

                                    dataHeader = nextDataHeader;
                                    if (!dataHeader.encodingFormat.IsDependentFrame()) startLinkPrim = linkPrimNext;
                                }
                            }
                        }
                    }

                    var data = GetArchiveData(linkPrim);
                    if ((data == null) || (data.header == null))
                    {
                        var fr = new RawFrameWrapper[i];
                        var pos = new FrameLink[i];
                        if (forward)
                        {
                            Array.Copy(frames, 0, fr, 0, i);
                            Array.Copy(positions, 0, pos, 0, i);
                        }
                        else
                        {
                            Array.Copy(frames, objectsNum - i, fr, 0, i);
                            Array.Copy(positions, objectsNum - i, pos, 0, i);
                        }
                        frames = fr;
                        positions = pos;
                        return i;
                    }
                    if (linkPrim != null)
                    {
                        if (forward)
                        {
                            frames[i] = data.frame;
                            positions[i] = new FrameLink(data.header.srcId, data.frame.TimeStamp, linkPrim.ToByteArray());
                            linkPrim = data.header.NextArchivePos;
                        }
                        else
                        {
                            frames[objectsNum - i - 1] = data.frame;
                            positions[objectsNum - i - 1] = new FrameLink(data.header.srcId, data.frame.TimeStamp, linkPrim.ToByteArray());
                            linkPrim = data.header.PrevArchivePos;
                        }
                        i++;
                    }
                }
                return objectsNum;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error reading the frame of the frame forward.");
                frames = null;
                positions = null;
                return 0;
            }
        }

        /// <summary>
        /// Finds the frame closest in time to findTime, reading up to maxReadObjects records. It
        /// starts at backwardLink when given and moves forward, otherwise from forwardLink moving
        /// back. It stops once the times pass findTime or start moving away from it. It returns
        /// null when neither link is given, on failure, or when nothing was read.
        /// </summary>
        protected FrameLink ReadFrameLinkByTime(ArchivePos backwardLink, ArchivePos forwardLink, DateTime findTime, int maxReadObjects)
        {
            try
            {
                if ((backwardLink == null) && (forwardLink == null))
                {
                    return null;
                }

                ArchivePos link;

                bool isBackwardEnabled;

                if (backwardLink != null)
                {
                    link = backwardLink;
                    isBackwardEnabled = true;
                }
                else
                {
                    link = forwardLink;
                    isBackwardEnabled = false;
                }

                // firstLink is the position of the record being read, prevLink and prevDataHeader
                // describe the record read before it, and prevDateTime starts at the minimum so
                // the first record is never "farther".
                var firstLink = link;
                ArchivePos prevLink = null;
                var prevDateTime = DateTimeUtils.MinDateTime;
                ArchiveDataHeader prevDataHeader = null;
                var currentGuid = Guid.Empty;
                for (var i = 0; i < maxReadObjects; i++)
                {
                    if (currentGuid != link.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, link.FileId))
                        {
                            if (prevDataHeader == null)
                            {
                                return null;
                            }
                            return new FrameLink(prevDataHeader.srcId, prevDataHeader.timeStamp, prevLink.ToByteArray());
                        }
                        currentGuid = link.FileId;
                    }

                    var dataHeader = GetArchiveDataHeader(link);
                    if ((dataHeader == null) || (dataHeader.srcId == Guid.Empty))
                    {
                        return prevDataHeader == null ? null : new FrameLink(prevDataHeader.srcId, prevDataHeader.timeStamp, prevLink.ToByteArray());
                    }

                    // Starting from backwardLink the walk follows NextArchivePos; otherwise it
                    // follows PrevArchivePos.
                    link = isBackwardEnabled ? dataHeader.NextArchivePos : dataHeader.PrevArchivePos;

                    // At the end of the chain, or on an exact time match, the current record is
                    // the answer.
                    if (link == null)
                    {
                        return new FrameLink(dataHeader.srcId, dataHeader.timeStamp, firstLink.ToByteArray());
                    }

                    if (dataHeader.timeStamp == findTime)
                    {
                        return new FrameLink(dataHeader.srcId, dataHeader.timeStamp, firstLink.ToByteArray());
                    }

                    // Once the walk passes findTime, the nearer of the current and previous
                    // records wins. Example, target .5 s: .0, .4, then .7 → .7 is 0.2 away versus
                    // 0.1, so .4 is returned.
                    if (((isBackwardEnabled) && (dataHeader.timeStamp > findTime))
                        || ((!isBackwardEnabled) && (dataHeader.timeStamp < findTime)))
                    {
                        if (Math.Abs((dataHeader.timeStamp - findTime).Ticks) > Math.Abs((prevDateTime - findTime).Ticks))
                        {
                            //если прочитали только 1 фрейм, то возвращаем его
                            if (prevDataHeader == null)
                            {
                                return new FrameLink(dataHeader.srcId, dataHeader.timeStamp, firstLink.ToByteArray());
                            }
                            return new FrameLink(prevDataHeader.srcId, prevDataHeader.timeStamp, prevLink.ToByteArray());
                        }
                        else
                        {
                            return new FrameLink(dataHeader.srcId, dataHeader.timeStamp, firstLink.ToByteArray());
                        }
                    }
                    else
                    {
                        // Before passing findTime, a record farther away than the previous one
                        // means the walk is moving away, so the previous record is returned, or
                        // null if there is none.
                        if (Math.Abs((dataHeader.timeStamp - findTime).Ticks) > Math.Abs((prevDateTime - findTime).Ticks))
                        {
                            if (prevDataHeader == null)
                            {
                                return null;
                            }
                            return new FrameLink(prevDataHeader.srcId, prevDataHeader.timeStamp, prevLink.ToByteArray());
                        }
                    }
                    // Shifts the window: the current record becomes the previous one, and
                    // firstLink moves to the next position to read.
                    prevDataHeader = dataHeader;
                    prevLink = firstLink;
                    firstLink = link;
                    prevDateTime = dataHeader.timeStamp;

                }
                // When the read limit runs out, the last record read is returned.
                if (prevDataHeader == null)
                {
                    return null;
                }
                return new FrameLink(prevDataHeader.srcId, prevDataHeader.timeStamp, prevLink.ToByteArray());
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error reading the frame of the frame forward.");
                return null;
            }
        }

        /// <summary>
        /// Returns one anchor frame together with the frames needed to decode it and up to
        /// objectsNum - 1 neighbours. Forward the layout is [dependencies][anchor][later frames];
        /// backward it is [dependencies][earlier frames][anchor]. pos is the anchor's index, and
        /// the return value is the total length.
        /// </summary>
        protected int ReadFramesWithDepends(ArchivePos link, int offset, int objectsNum, bool forward,
            RawFrameWrapper[] prevFrames, FrameLink[] prevLinks,
            bool isLoadOnlyI,
            out int pos,
            out RawFrameWrapper[] frames, out FrameLink[] positions)
        {
            try
            {
                frames = null;
                positions = null;
                pos = 0;

                var linkPrim = link;
                var currentGuid = Guid.Empty;

                var readForward = forward;
                if (offset < 0)
                {
                    offset = -offset;
                    readForward = !readForward;
                }

                for (var i = 0; i < offset; i++)
                {
                    if (linkPrim == null)
                        return 0;

                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId)) return 0;
                        currentGuid = linkPrim.FileId;
                    }
                    var dataH = GetArchiveDataHeader(linkPrim);
                    if (dataH == null)
                        return 0;
                    linkPrim = readForward ? dataH.NextArchivePos : dataH.PrevArchivePos;
                }

                if (linkPrim == null)
                    return 0;

                // Counts records skipped while looking for a key frame; more than 400 gives up and
                // returns 0.
                var zoom = 0;
                ArchiveData data;

                // Пропуск фреймов до первого i-фрейма
                do
                {
                    if (linkPrim == null)
                        return 0;
                    if (currentGuid != linkPrim.FileId)
                    {
                        if (!filesInfoRepository.ContainsFile(RingId, linkPrim.FileId)) return 0;
                        currentGuid = linkPrim.FileId;
                    }
                    data = GetArchiveData(linkPrim);
                    if ((data == null) || (data.header == null))
                    {
                        return 0;
                    }

                    var encodingFormat = data.header.encodingFormat;

                    // With isLoadOnlyI, non-MJPEG frames that are not I-frames are passed over in
                    // the offset direction until a key frame is found.
                    if (isLoadOnlyI && !encodingFormat.IsMjpeg() && !encodingFormat.IsIFrame())
                    {
                        linkPrim = readForward ? data.header.NextArchivePos : data.header.PrevArchivePos;
                        zoom++;
                    }
                    else
                    {
                        break;
                    }
                    if (zoom > 400)
                        return 0;
                }
                while (true);

                var readFramesNum = 0;
                RawFrameWrapper[] readFrames = null;
                FrameLink[] readPositions = null;
                var nextReadFramesNum = 0;
                RawFrameWrapper[] nextReadFrames = null;
                FrameLink[] nextReadPositions = null;
                if (forward)
                {
                    if (data.frame.PrevFrameId != null)
                    {
                        if (data.header.PrevArchivePos == null)
                            return 0;

                        // The caller's previous dependency frames are reused when their count
                        // equals DependenciesCount and their last frame's id is the anchor's
                        // PrevFrameId. This saves a backward read.
                        if (prevFrames != null && prevLinks != null &&
                            prevFrames.Length == data.frame.DependenciesCount &&
                            prevFrames.Last() != null &&
                            prevFrames.Last().Id == data.frame.PrevFrameId.Value)
                        {
                            readFrames = prevFrames;
                            readPositions = prevLinks;

                            readFramesNum = readFrames.Length;
                            pos = readFramesNum;
                        }
                        else
                        {
                            // Otherwise exactly DependenciesCount frames are read backward from
                            // the record before the anchor; any shortfall makes the whole call
                            // return 0.
                            readFramesNum = ReadFrames(data.header.PrevArchivePos, 0, data.frame.DependenciesCount, false, out readFrames, out readPositions);
                            if (readFramesNum != data.frame.DependenciesCount)
                                return 0;
                            pos = readFramesNum;
                        }
                    }

                    // The frames after the anchor are read forward, and a short read is accepted
                    // as it is.
                    if (((objectsNum) > 1) && (data.header.NextArchivePos != null))
                    {
                        nextReadFramesNum = ReadFrames(data.header.NextArchivePos, 0, objectsNum - 1, true, out nextReadFrames, out nextReadPositions);
                    }
                }
                else
                {
                    // Backward, objectsNum - 1 earlier frames are read and come back in chain
                    // order, ending just before the anchor.
                    if (((objectsNum) > 1) && (data.header.PrevArchivePos != null))
                    {
                        nextReadFramesNum = ReadFrames(data.header.PrevArchivePos, 0, objectsNum - 1, false, out nextReadFrames, out nextReadPositions);
                    }
                    if ((nextReadFramesNum > 0) && (nextReadFrames != null))
                    {
                        if (nextReadFrames[0].PrevFrameId != null)
                        {
                            // If the earliest of those frames is dependent, its dependencies are
                            // read: offset 1 steps back once from it, then DependenciesCount
                            // frames are read backward, and an exact count is required.
                            readFramesNum = ReadFrames(new ArchivePos(nextReadPositions[0].physicLink), 1, nextReadFrames[0].DependenciesCount, false, out readFrames, out readPositions);
                            if (readFramesNum != nextReadFrames[0].DependenciesCount)
                                return 0;
                        }
                    }
                    pos = nextReadFramesNum + readFramesNum;
                }

                // One slot per dependency, one for the anchor and one per neighbour.
                frames = new RawFrameWrapper[readFramesNum + 1 + nextReadFramesNum];
                positions = new FrameLink[readFramesNum + 1 + nextReadFramesNum];

                if (readFramesNum > 0)
                {
                    if (readFrames != null)
                    {
                        Array.Copy(readFrames, 0, frames, 0, readFramesNum);
                    }
                    if (readPositions != null)
                    {
                        Array.Copy(readPositions, 0, positions, 0, readFramesNum);
                    }
                }

                // The anchor link uses linkPrim, which after the key-frame search points at the
                // anchor record.
                frames[pos] = data.frame;
                positions[pos] = new FrameLink(data.header.srcId, data.frame.TimeStamp, linkPrim.ToByteArray());
                if (nextReadFramesNum > 0)
                {
                    // Forward, the following frames come after the anchor; backward, the earlier
                    // frames sit between the dependencies and the anchor, which ends the result.
                    var nextStart = forward ? pos + 1 : readFramesNum;
                    if (nextReadFrames != null)
                    {
                        Array.Copy(nextReadFrames, 0, frames, nextStart, nextReadFramesNum);
                    }
                    if (nextReadPositions != null)
                    {
                        Array.Copy(nextReadPositions, 0, positions, nextStart, nextReadFramesNum);
                    }
                }
                return frames.Length;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error reading the frame of the frame forward.");
                frames = null;
                positions = null;
                pos = 0;
                return 0;
            }
        }




        /// <summary>
        /// Returns null for a null position, a file unknown to the repository, or any read error,
        /// which is logged.
        /// </summary>
        public ArchiveData GetArchiveData(ArchivePos pos)
        {
            try
            {
                if (pos == null)
                    return null;
                var filei = filesInfoRepository.GetFile(pos.FileId);
                var data = filei?.ReadArchiveData(_frameDecodingService, pos.FilePos);
                // A record does not keep the id of the frame it depends on: for a dependent frame
                // that is the record before it in the chain.
                if (data?.frame != null && data.frame.DependenciesCount > 0 && data.header.PrevArchivePos != null)
                {
                    data.frame.PrevFrameId = GetArchiveDataHeader(data.header.PrevArchivePos)?.frameId;
                }
                return data;
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "");
                return null;
            }
        }

        /// <summary>
        /// Reads only the record header, which is cheaper than GetArchiveData; the chain walks use
        /// it to follow next and previous links without decoding frames.
        /// </summary>
        public ArchiveDataHeader GetArchiveDataHeader(ArchivePos pos)
        {
            try
            {
                if (pos == null)
                    return null;
                var filei = filesInfoRepository.GetFile(pos.FileId);
                return filei?.ReadArchiveDataHeader(pos.FilePos);
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "");
                return null;
            }
        }
        #endregion


        /// <summary>
        /// Before InitializeNewArchive, returns an empty info object instead of throwing.
        /// </summary>
        public ArchiveStateInfo GetArchiveInfo()
        {
            var archiveWriterReading = _archiveWriterReading;
            if (archiveWriterReading == null)
            {
                return new ArchiveStateInfo(new List<ArchiveDescriptionInfo>());
            }
            var archiveInfo = archiveWriterReading.GetArchiveInfo();
            return archiveInfo;
        }

        /// <summary>
        /// Needs InitializeNewArchive to have run; the second argument is passed as true.
        /// </summary>
        public IMediaReader<MediaDescription> TryCreateNewArchiveMediaReader(MediaDescription mediaDescription)
        {
            var mediaReader = _archiveWriterReading.TryCreateMediaReader(mediaDescription, true);
            return mediaReader;
        }

        public IRawFramesStream CreateRawFramesStream(IMediaStream mediaStream, MediaDescription description)
        {
            return new RawFramesStream(_frameDecodingService, mediaStream, description);
        }

        #region Forward frames

        /// <summary>
        /// A null link returns 0 with null arrays; otherwise positions are decoded from the link's
        /// raw bytes and ReadFramesWithSkip does the work.
        /// </summary>
        public int LoadFrames(FrameLink link, int offset, int objectsNum, bool forward, bool isCanSkip, double speed, bool isOnlyI, out RawFrameWrapper[] frames, out FrameLink[] links)
        {
            frames = null;
            links = null;
            try
            {
                if (link != null)
                {
                    var pos = new ArchivePos(link.physicLink);
                    var res = ReadFramesWithSkip(pos, offset, objectsNum, forward, isCanSkip, speed, isOnlyI, out var fList, out var posList);
                    frames = fList;
                    links = posList;
                    return res;
                }
                return 0;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when loading frames from the archive.");
                return 0;
            }
        }

        /// <summary>
        /// The count returned is the length of the frames array, 0 when the read failed or the link
        /// was null, since the catch nulls both arrays.
        /// </summary>
        public int LoadFramesWithDepends(FrameLink link, int offset, int objectsNum, bool forward,
            RawFrameWrapper[] prevFrames, FrameLink[] prevLinks,
            bool isLoadOnlyI,
            out int pos, out RawFrameWrapper[] frames, out FrameLink[] links)
        {
            pos = 0;
            try
            {
                ReadFramesWithDepends(new ArchivePos(link.physicLink), offset, objectsNum, forward,prevFrames, prevLinks, isLoadOnlyI, out pos, out frames, out links);
            }
            catch (Exception exception)
            {
                CynobexLogMgr.LogException(exception, "");
                frames = null;
                links = null;
            }
            return frames?.Length ?? 0;
        }
        #endregion

        /// <summary>
        /// Integer division truncates, so 1.5 MiB reports as 1 MB.
        /// </summary>
        public long GetTotalArchiveSizeInMb()
        {
            var totalArchiveSizeInBytes = _archiveWriterReading.GetArchiveInfo().GetTotalArchiveSizeInBytes(filesInfoRepository.GetConfigChannels());
            var totalArchiveSizeInMb = totalArchiveSizeInBytes / (1024 * 1024);
            return totalArchiveSizeInMb;
        }

        public long GetArchiveSizeOnDriveInMb(Guid driveId)
        {
            var totalArchiveSizeInBytes = _archiveWriterReading.TryGetArchiveSizeOnDriveInBytes(driveId);
            var totalArchiveSizeInMb = totalArchiveSizeInBytes / (1024 * 1024);
            return totalArchiveSizeInMb;
        }

        /// <summary>
        /// Uses only the first description for the channel; a channel with video and sound
        /// descriptions reports the size of whichever is listed first.
        /// </summary>
        public long GetArchiveSizeForChannelInMb(Guid channelId)
        {
            var archiveDescriptionInfo = _archiveWriterReading.GetArchiveInfo().GetArchiveDescriptionInfos()
                .FirstOrDefault(x => x.Description.SrcId == channelId);
            if (archiveDescriptionInfo == null)
            {
                return 0;
            }

            var sizeInMb = archiveDescriptionInfo.TotalArchiveSizeInBytes / (1024 * 1024);
            return sizeInMb;
        }

        /// <summary>
        /// DateTime.MinValue means the channel has no recorded frames of that archive and media
        /// type.
        /// </summary>
        public DateTime GetLastTimeStampForChannelArchive(Guid channelId, ArchiveTypes archiveTypes = ArchiveTypes.Main, MediaTypes mediaTypes = MediaTypes.Video)
        {
            var info = _archiveWriterReading.GetArchiveInfo();
            var maxTimeUtc = info.GetMaxTimeUtc(channelId, archiveTypes, mediaTypes);
            if (maxTimeUtc == null)
            {
                return DateTime.MinValue;
            }
            return maxTimeUtc.Value;
        }

        public ArchiveTypes GetArchiveWritingDriveTypes()
        {
            var archiveTypes = _writeStatisticHolder.GetArchiveWritingDriveTypes();
            return archiveTypes;
        }

        /// <summary>
        /// The gate is read once into a local, then the frame is wrapped and queued; false means
        /// refused or not queued, not a failed disk write.
        /// </summary>
        internal bool TryWriteFrame(MediaChunk chunk)
        {
            var canSaveToArchive = _canSaveToArchive;
            return canSaveToArchive && TrySaveFrameToArchive(new ArchiveSaveableFrame(chunk));
        }

        public bool DuplicateRecordEnabled => _duplicateRecordEnabled;

        public IArchivePendingWriteCounters MaxArchivePendingWriteSize => _maxPendingWriteCounters;

        /// <summary>
        /// Each stream holds this archive so that its frames reach TryWriteFrame.
        /// </summary>
        public IArchiveFramesWriterStream CreateFramesWriterStream(ArchiveTypes archiveType, Guid srcId)
        {
            return new LocalArchiveFramesWriterStream(archiveType, srcId, this, _frameDecodingService);
        }

        /// <summary>
        /// Starts from zero and adds the writer's counters only after initialization.
        /// </summary>
        public IArchivePendingWriteCounters GetCurrentPendingWriteCounters()
        {
            var archiveWriterReading = _archiveWriterReading;
            var pendingWriteCounters = new ArchivePendingWriteCounters(0, 0); 
            if (archiveWriterReading != null)
            {
                pendingWriteCounters.Add(archiveWriterReading.GetPendingWriteCounters());
            }

            return pendingWriteCounters;
        }

        /// <summary>
        /// A channel with several descriptions keeps the name of the last one seen, since each
        /// entry overwrites the key.
        /// </summary>
        public Dictionary<Guid, string> GetChannelToNameMap()
        {
            var channelToNameMap = new Dictionary<Guid, string>();
            foreach (var idDescriptionInfo in _mediaDescriptionsInfo.ToMediaDescriptionList().Pairs)
            {
                var channelId = idDescriptionInfo.Key.MediaDescription.SrcId; 
                var name = idDescriptionInfo.Value.ChannelName;
                channelToNameMap[channelId] = name;
            }

            return channelToNameMap;
        }

        /// <summary>
        /// Does nothing before InitializeNewArchive.
        /// </summary>
        public void UpdateDescriptionsFiles()
        {
            if (_archiveWriterReading != null)
            {
                _archiveWriterReading.UpdateDescriptionsFiles();
            }
        }

        /// <summary>
        /// Проверяет, можно ли обновить статус записи и получения данных
        /// </summary>
        /// <param name="isErrorInFramesSaving">Состояние процесса записи и получения данных</param>
        /// <returns></returns>
        bool CanUpdateErrorFrameSavingStatus(bool? isErrorInFramesSaving)
        {
            // Example: an error is stored at t = 0 s; a clearing update at t = 10 s is dropped,
            // and one at t = 31 s is stored.
            return (isErrorInFramesSaving == true) || DateTimeUtils.IsTimeOver(_lastUpdateErrorInFramesSavingTicks, 30000);
        }

    }
}
