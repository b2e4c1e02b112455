/*
 * Writes incoming frames to archive drives and reads them back by following the Next/Prev
 * positions stored in each frame's index entry. StartArchiving builds one storage layer per usable
 * drive, wraps them in a single preloader volume, starts the writer and registers channels; frames
 * then pass from SubmitFrame through WriteFrame to the writer. Write-result callbacks count
 * consecutive failures and successes and flip a write-block flag, which is guarded by lock(this)
 * and held for 30 s after each change unless it is being set to blocked. A worker thread saves
 * logic-drive configs about every 30 s and, once stopped, flushes file headers and stops the
 * writer. Read methods start from a FrameLink's physical position and confirm that every newly
 * entered file is available under DefaultLogicDriveId. LoadArchiveFilesFromDrive scans a logic
 * drive's files folder, registers valid files and upgrades older header versions in place.
 */
namespace App.Archive {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using LongTermArchiveService.Archive;
	using LongTermArchiveService.Archive.Archiving;
	using LongTermArchiveService.Archive.Config;
	using LongTermArchiveService.Archive.NewArchive;
	using LongTermArchiveService.Archive.RealTimeFrameProviding;
	using LongTermArchiveService.Archive.Util;

	public class ArchiveManager : ArchiveManagerBase, IArchiveManager
	{
		/// <summary>
		/// Created only by StartArchiving. RemoveChannel(s), ResolveSource and the size and
		/// last-frame getters dereference it directly, so they need StartArchiving to have run
		/// first; GetArchiveState, CreateSpaceInfo and RefreshWriter check it for null.
		/// </summary>
		private ArchiveWriter archiveWriter;

		/// <summary>
		/// Maps each FrameSource2 key to its channel policy. RegisterFrameSource fills it,
		/// GetChannelNames reads a snapshot of it, and the same instance is handed to the data
		/// reader, the preloader and the writer.
		/// </summary>
		private FrameDispatcher frameDispatcher;

		/// <summary>
		/// Consulted by WriteFrame only while writes are blocked, to decide whether writing may
		/// resume.
		/// </summary>
		private ArchiveLimiter archiveLimiter;
		/// <summary>
		/// Refreshed on every pass of the worker loop, about every 100 ms, so other threads can
		/// tell when the loop last ran.
		/// </summary>
		public volatile int lastHeartbeatTick;

		/// <summary>
		/// null means unset; the worker loop sets it back to null on shutdown. Only true blocks
		/// writes, because WriteFrame reads it with GetValueOrDefault.
		/// </summary>
		private bool? writeBlocked;

		/// <summary>
		/// Tick of the last accepted write-block change. CanChangeWriteBlockState measures its 30 s
		/// hold from this value.
		/// </summary>
		private int writeBlockChangedTick;

		/// <summary>
		/// Tri-state value read and written under lock(this) and reset to null when the worker loop
		/// ends.
		/// </summary>
		private bool? completionState;

		public ArchiveDriveRegistry driveRegistry;

		/// <summary>
		/// Volume key used by reads, AddChannel, UpdateArchiveFlags and the file scan. Read methods
		/// check file availability only under this id.
		/// </summary>
		public static Guid DefaultLogicDriveId = new Guid("56D63197-2F88-4ce0-8CB3-C18310A11BCB");

		public static int archiveCounter = 0;

		/// <summary>
		/// Keyed by LogicDriveArchive.Id and filled by RegisterLogicDrive; lookups that miss make
		/// TryLoadLogicDrive, AddArchiveFile and AddChannel return false.
		/// </summary>
		public Dictionary<Guid, LogicDriveArchive> logicDriveArchives;

		private Thread workerThread;

		/// <summary>
		/// Set by RequestStop, WaitWorkerStop and the finalizer, and polled once per worker-loop
		/// pass.
		/// </summary>
		private volatile bool stopRequested;

		public ArchiveConfig archiveConfig;

		public volatile bool isRunning;

		/// <summary>
		/// Receives the drive layer list in StartArchiving and answers the write, read and idle
		/// time and archive-type queries.
		/// </summary>
		private readonly ArchiveTimeTracker timeTracker = new ArchiveTimeTracker();

		/// <summary>
		/// Per-station action invoked after each successful write. It is a plain Dictionary and is
		/// not locked.
		/// </summary>
		public Dictionary<Guid, Action> frameCallbacks = new Dictionary<Guid, Action>();

		private readonly bool enabled = true;

		public volatile int retentionDays = 3650;

		/// <summary>
		/// Starts at construction time; the worker loop compares it against 30.1 s to schedule
		/// config saves.
		/// </summary>
		private int lastConfigWriteTick = Environment.TickCount;

		private readonly BitrateTracker bitrateTracker = new BitrateTracker();

		private readonly IArchiveDrivesService drivesService;

		private readonly IFrameDecodingService frameDecodingService;

		private readonly ICommonConfigReader commonConfigReader;

		/// <summary>
		/// Advanced by TimeUtil.IsElapsedAndReset so unforced header flushes run at most once per
		/// 60.5 s.
		/// </summary>
		private int flagsFlushTick;

		/// <summary>
		/// Counts consecutive failed writes. A success resets it, and a failure resets
		/// successfulWritesCount.
		/// </summary>
		private int failedWritesCount;
		private int successfulWritesCount;

		/// <summary>
		/// Computed once when the worker loop starts. While it is false, SubmitFrame returns false
		/// and writes nothing.
		/// </summary>
		private bool hasLogicDrives;

		/// <summary>
		/// Recomputed on every StartArchiving call from the eligible drives' DuplicateDrive
		/// setting.
		/// </summary>
		private bool hasDuplicateDrive;

		/// <summary>
		/// Built once in the constructor from the config. CreateSpaceInfo builds a separate object
		/// on each call.
		/// </summary>
		private readonly ArchiveSpaceInfo spaceInfo;

		/// <summary>
		/// Only the frame decoding service and the config reader are null-checked. The drive
		/// registry is built first from drivesService, which is also kept for drive lookups in the
		/// resize and replication paths.
		/// </summary>
		public ArchiveManager(ArchiveConfig archiveConfig, bool enabled, IArchiveDrivesService drivesService,
			IFrameDecodingService frameDecodingService, ICommonConfigReader commonConfigReader)
		{
			if (frameDecodingService == null) throw new ArgumentNullException("frameDecodingService");
			if (commonConfigReader == null) throw new ArgumentNullException("commonConfigReader");
			driveRegistry = new ArchiveDriveRegistry(drivesService);
			this.archiveConfig = archiveConfig;
			this.enabled = enabled;
			this.drivesService = drivesService;
			this.frameDecodingService = frameDecodingService;
			this.commonConfigReader = commonConfigReader;
			logicDriveArchives = new Dictionary<Guid, LogicDriveArchive>();
			spaceInfo = SpaceInfoFactory.Create(archiveConfig);
		}

		/// <summary>
		/// Only raises the stop flag, so a running worker loop exits at its next check.
		/// </summary>
		~ArchiveManager()
		{
			stopRequested = true;
		}

		/// <summary>
		/// Returns true when there is no config. Otherwise it returns the result of Serialize,
		/// which runs as a side effect of the check.
		/// </summary>
		public bool IsConfigSerializable()
		{
			return archiveConfig == null || archiveConfig.Serialize();
		}

		/// <summary>
		/// Must run before writes or reads. It builds the layers, limiter, preloader and writer
		/// from config, and storageDrives supplies the per-drive paths and limits.
		/// </summary>
		public void StartArchiving(
			ArchiveConfig config,
			List<ArchiveDriveSettings> storageDrives,
			RealtimeFrameStore realtimeFrameStore,
			long maxArchiveSize,
			bool isTransducer = false)
		{
			// A configured size of 0 means use maxArchiveSize; otherwise megabytes are converted
			// to bytes, for example 512 MB gives 536,870,912.
			var num = config.ArchiveFileSizeInMb == 0
				? maxArchiveSize
				: config.ArchiveFileSizeInMb * 1024L * 1024L;
			// Clamps the file size to between 1 MiB and 2 GiB: a configured 4096 MB
			// (4,294,967,296) becomes 2,147,483,648, and a maxArchiveSize of 0 becomes 1,048,576.
			num = Math.Max(1048576L, Math.Min(2147483648L, num));
			// A frame count of 0 falls back to 10 frames per sequential write.
			var num2 = config.SequentialWriteFramesCount == 0
				? 10
				: config.SequentialWriteFramesCount;
			frameDispatcher = new InMemoryFileInfoStore();
			var list = new List<ArchiveVolume>();
			var list2 = new List<ArchiveLayer>();
			// Reset here so a repeated call recomputes it only from the drives passed this time.
			hasDuplicateDrive = false;
			var archiveWriteBufferInBytes = config.ArchiveWriteBufferInBytes;
			AppLogs.Default.Info(
				$"Archive files write buffer size on drives {archiveWriteBufferInBytes} in bytes");
			var writeBufferSizer = new WriteBufferSizer(archiveWriteBufferInBytes);

			// Only drives that are enabled, have status 0 and a non-empty id become layers. Other
			// drives are skipped without logging.
			foreach (var arcDrive in storageDrives)
				if (arcDrive.EnableArchiveOnDrive && arcDrive.DriveStatus == 0 &&
					!(arcDrive.DriveId == Guid.Empty))
				{
					// Min free space and max size are treated as megabytes (multiplied by
					// 1,048,576 below) with a floor of 1000; a setting of 200 becomes 1000, which
					// is 1,048,576,000 bytes.
					var num3 = arcDrive.MinFreeSpace;
					if (num3 < 1000) num3 = 1000;

					var num4 = arcDrive.MaxArchiveSize;
					if (num4 < 1000) num4 = 1000;

					var archiveDriveDataReader = new ArchiveDriveDataReader(arcDrive.DriveId, driveRegistry);
					// Each drive's archive folder is DriveName/Path/ArchivesFolderName.
					var archiveInfo =
						new StorageDriveInfo(arcDrive.DriveId, Path.Combine(arcDrive.DriveName, arcDrive.Path,
								LogicDriveArchive.ArchivesFolderName),
							1048576L * num3, 1048576L * num4, num, arcDrive.EmergencyDrive,
							arcDrive.DuplicateDrive, num2);
					// The buffer size is chosen per drive name from the configured write-buffer
					// bytes.
					var bufferSize = writeBufferSizer.GetOptimalBufferSize(arcDrive.DriveName);
					list2.Add(new ArchiveDrive(archiveInfo, archiveDriveDataReader, drivesService, bufferSize,
						isTransducer));
					if (arcDrive.DuplicateDrive) hasDuplicateDrive = true;
				}
			timeTracker.SetLayers(list2);
			// Taken from the archiveConfig given to the constructor. The other settings in this
			// method come from the config argument.
			DelayReporter.TimeoutMs = archiveConfig.DelayLogTimeoutMs;
			var filesKeeper = new FilesKeeper();
			
			// The read/write service, data reader, limiter and preloader all share the same layer
			// list, so they see the same drives.
			var archiveReadWriteService = new BasicArchiveReadWriteService(list2, isTransducer);
			var archiveDataReader = new ArchiveDataReader(frameDispatcher, archiveReadWriteService, filesKeeper, realtimeFrameStore);
			archiveLimiter = new DriveArchiveLimiter(list2);
			// Binds the write callbacks that drive the write-block state machine.
			var writeCallbacks = new WriteResultCallbacks(OnWriteFailed, OnWriteSucceeded);
			var semaphoreOptions = config.SemaphoreOptions;
			// Equals file size × 16 × DeletePortionFilesCount, where 0 falls back to 2; for
			// example 2 GiB × 16 × 2 = 68,719,476,736 bytes, passed to the preloader.
			var num5 = num * 16L * (config.DeletePortionFilesCount == 0
				? 2
				: config.DeletePortionFilesCount);
			// A MaxReadCount of exactly 1000 is replaced by enabled, 5 reads and a 300,000 ms
			// timeout. Any other options are kept unchanged.
			if (semaphoreOptions.MaxReadCount == 1000)
				semaphoreOptions = new SemaphoreOptions
				{
					Enable = true,
					MaxReadCount = 5,
					TimeOutMs = 300000
				};
			// A value within 1e-6 of zero counts as unset and becomes 30 minutes.
			var num6 = Math.Abs(config.TailFragmentationInMinutes) < 1E-06
				? 30.0
				: config.TailFragmentationInMinutes;
			// Defaults to one parallel load task per layer, with a floor of 1, so an empty drive
			// list still yields 1.
			var val = config.MaxParallelTaskForLoadArchive == 0
				? list2.Count
				: config.MaxParallelTaskForLoadArchive;
			val = Math.Max(1, val);
			var archivePreLoader = new ArchivePreLoader(config.ArchiveId, num5, num6, list2, frameDispatcher,
				archiveDataReader,
				archiveReadWriteService, archiveLimiter, timeTracker, filesKeeper, commonConfigReader,
				semaphoreOptions,
				writeCallbacks, config.FileLinksCacheSizeMb, val, isTransducer);
			list.Add(archivePreLoader);
			// The writer receives the single preloader volume and is started before any channel is
			// registered.
			archiveWriter = new ArchiveWriter(frameDispatcher, list);
			archiveWriter.Start();
			// Each station in the volume's channel registry gets the same single default policy,
			// the name "LTA camera" and the Main type.
			var secureChannels = SecChannels.Create(new SecChannel());
			foreach (var archiveVolume in list)
			foreach (var statId in archiveVolume.GetChannelRegistry().GetStationIds())
				AddChannel(statId, "LTA camera", ArchiveChannelType.Main, secureChannels);
		}

		public bool? GetWriteBlockState()
		{
			lock (this)
			{
				return writeBlocked;
			}
		}

		/// <summary>
		/// Requests are filtered by CanChangeWriteBlockState. A refused request leaves both the
		/// state and the change tick unchanged.
		/// </summary>
		private void SetWriteBlockState(bool? value)
		{
			lock (this)
			{
				if (!CanChangeWriteBlockState(value)) return;
				writeBlocked = value;
				writeBlockChangedTick = Environment.TickCount;
			}
		}

		public bool? GetCompletionState()
		{
			lock (this)
			{
				return completionState;
			}
		}

		public void SetCompletionState(bool? value)
		{
			lock (this)
			{
				completionState = value;
			}
		}

		/// <summary>
		/// Assumed frame rate used by ReadFrameChain to turn deltaTimeMs into a millisecond gap.
		/// </summary>
		private static double framesPerSecond = 30.0;

		/// <summary>
		/// For each logic drive whose base directory sits on a ready available drive, picks a new
		/// archive file size from the space the archive could use. Roots are compared
		/// case-insensitively.
		/// </summary>
		public void ResizeArchiveFiles()
		{
			try
			{
				foreach (var archiveLogicDriveConfigWrapper in driveRegistry.GetLogicDriveConfigs())
				{
					var archiveBaseDirectory = archiveLogicDriveConfigWrapper.Config.ArchiveBaseDirectory;
					// The available-drive list is fetched again for every logic drive config.
					var availableDrives = drivesService.GetAvailableDrives();
					var directoryInfo = new DirectoryInfo(archiveBaseDirectory);
					foreach (var driveInfo in availableDrives)
						if (DriveUtil.IsDriveReady(driveInfo, 60000) &&
						    driveInfo.RootDirectory.ToString().ToUpper() ==
						    drivesService.GetDriveInfoFromPath(directoryInfo.FullName).RootDirectory.ToString()
							    .ToUpper())
						{
							// Space already used plus space already reserved; it is subtracted
							// below so only the remaining room counts.
							var num = archiveLogicDriveConfigWrapper.GetUsedSpace() +
							          archiveLogicDriveConfigWrapper.GetReservedSpace();
							var num2 = archiveLogicDriveConfigWrapper.GetMaxArchiveSize();
							var num3 = 2147483648L;
							// Usable bytes are free space plus the current archive size, minus
							// used, reserved and min free space, capped at the max archive size,
							// then divided down to whole GiB.
							var num4 = Math.Min(driveInfo.AvailableFreeSpace + archiveLogicDriveConfigWrapper
										.CurrentArchiveSize - num -
									archiveLogicDriveConfigWrapper.GetMinFreeSpace(),
								num2) / 1073741824L;
							// For example, 3000 GiB selects 8 GiB files, 100 GiB selects 2 GiB, 5
							// GiB selects 1 GiB, and 1 GiB or a negative value selects 256 MiB.
							// Everything from 8 to 1023 GiB maps to 2 GiB.
							if (num4 >= 4096L)
								num3 = 17179869184L;
							else if (num4 >= 2048L)
								num3 = 8589934592L;
							else if (num4 >= 1024L)
								num3 = 4294967296L;
							else if (num4 >= 8L)
								num3 = 2147483648L;
							else if (num4 >= 4L)
								num3 = 1073741824L;
							else if (num4 >= 2L)
								num3 = 536870912L;
							else num3 = 268435456L;

							archiveLogicDriveConfigWrapper.SetFileSize(num3);
						}
				}
			}
			catch (Exception ex)
			{
				// Any exception stops resizing the remaining configs and is only logged.
				LogWriterFactory.LogError(ex, "");
			}
		}

		/// <summary>
		/// checkBytes is multiplied by 1024×1024, so it acts as megabytes; allocatedSpace returns
		/// it unscaled. Returns true with a path once some logic drive has enough free space.
		/// </summary>
		public bool TryPrepareReplicationDirectory(long checkBytes, out string replicationPath, out long allocatedSpace)
		{
			replicationPath = string.Empty;
			allocatedSpace = checkBytes;
			var flag = false;
			var flag2 = true;
			// flag2 is cleared on entry and not set again, so the body runs a single pass over the
			// configs.
			while (!flag && flag2)
			{
				flag2 = false;
				try
				{
					foreach (var archiveLogicDriveConfigWrapper in driveRegistry.GetLogicDriveConfigs())
					{
						var text = archiveLogicDriveConfigWrapper.Config.ArchiveBaseDirectory;
						try
						{
							// Stale replication folders are deleted on every logic drive,
							// including drives visited after a target has been chosen.
							if (Directory.Exists(Path.Combine(text, "replication")))
								DirectoryHelper.TryDeleteDirectoryWithFiles(Path.Combine(text, "replication"));
							if (!flag)
							{
								// The base directory is created if missing so its drive can be
								// resolved. Only the first drive with enough space is chosen;
								// checkBytes 500 needs 524,288,000 free bytes.
								if (!Directory.Exists(text)) Directory.CreateDirectory(text);
								if (drivesService.GetDriveInfoFromPath(text).AvailableFreeSpace >=
								    checkBytes * 1024L * 1024L)
								{
									replicationPath = Path.Combine(text, "replication");
									flag = true;
									archiveLogicDriveConfigWrapper.SetReplicationReserve(checkBytes * 1024L * 1024L);
									archiveLogicDriveConfigWrapper.SetReplicationPath(replicationPath);
								}
							}
						}
						catch (Exception ex)
						{
							// A failure on one drive is logged and the scan moves on to the next
							// drive.
							LogWriterFactory.LogError(ex, "");
						}
					}
				}
				catch (Exception ex2)
				{
					LogWriterFactory.LogError(ex2, "");
				}
			}

			return flag;
		}

		/// <summary>
		/// Must run before TryLoadLogicDrive, AddArchiveFile or AddChannel can succeed for this id.
		/// Dictionary.Add throws if the id is already registered.
		/// </summary>
		public void RegisterLogicDrive(Guid volumeId, bool isTransducer)
		{
			var cameraArchiveVolume = new LogicDriveArchive(volumeId, driveRegistry);
			logicDriveArchives.Add(cameraArchiveVolume.Id, cameraArchiveVolume);
			driveRegistry.AddLogicDrive(cameraArchiveVolume.Id);
		}

		/// <summary>
		/// Looks the volume up by RingId and returns false when it is not registered. Otherwise the
		/// result comes from LoadDrive.
		/// </summary>
		public bool TryLoadLogicDrive(ArchiveLogicDriveConfig driveConfig, long minFreeSpaceBytes, long maxArchiveSizeBytes,
			bool recallConfigs, bool isTransducer, bool preloadLastDbFiles)
		{
			LogicDriveArchive cameraArchiveVolume;
			if (!logicDriveArchives.TryGetValue(driveConfig.RingId, out cameraArchiveVolume)) return false;
			return cameraArchiveVolume.LoadDrive(driveConfig, minFreeSpaceBytes, maxArchiveSizeBytes,
				recallConfigs, isTransducer, preloadLastDbFiles);
		}

		/// <summary>
		/// Does nothing for an empty logic drive id. Otherwise it loads the drive with
		/// recallConfigs false, resizes the archive files, then scans the files folder.
		/// </summary>
		public void LoadArchiveFilesFromDrive(ArchiveLogicDriveConfig driveConfig, long minFreeSpaceBytes, long maxArchiveSizeBytes,
			bool recallConfigs, bool isTransducer, bool preloadLastDbFiles)
		{
			if (driveConfig.ArchiveLogicDriveId != Guid.Empty)
			{
				LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
					"We start downloading an archive information on the disk {0} (driveId = {1}, archiveId = {2})",
					driveConfig.ArchiveBaseDirectory, driveConfig.ArchiveLogicDriveId, driveConfig.ArchiveId));
				// The load result is not checked, so the resize and scan run even when the volume
				// is not registered.
				TryLoadLogicDrive(driveConfig, minFreeSpaceBytes, maxArchiveSizeBytes, false, isTransducer,
					preloadLastDbFiles);
				// Resizes every logic drive config, not only this one.
				ResizeArchiveFiles();
				if (Directory.Exists(Path.Combine(driveConfig.ArchiveBaseDirectory,
					    LogicDriveArchive.FilesFolderName)))
				{
					LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
						"We start processing a folder with archive files ({0}, driveId = {1}, archiveId = {2})",
						driveConfig.ArchiveBaseDirectory, driveConfig.ArchiveLogicDriveId,
						driveConfig.ArchiveId));
					var files = Directory.GetFiles(Path.Combine(driveConfig.ArchiveBaseDirectory,
						LogicDriveArchive.FilesFolderName));
					long num = 0;
					var tickCount = Environment.TickCount;
					// One fresh DbId shared by all files in this scan that need an id while the
					// config has no current id.
					var guid = Guid.NewGuid();
					foreach (var text in files)
						try
						{
							// Only extensionless files are scanned as data files. Sidecar files
							// such as .hdr and .db3 are skipped here.
							if (Path.GetExtension(text).Length <= 0)
							{
								Guid guid3;
								long? value;
								// A file counts as valid when its header reads, its id is
								// non-empty, its file name equals the id in "N" format
								// (case-insensitive), its size is known and its header is present.
								if (ArchiveFileHeaderReader.TryRead(text, out guid3, out value,
									    out var archiveFileHeader) && guid3 != Guid.Empty &&
								    Path.GetFileName(text).ToUpperInvariant() == guid3.ToString("N").ToUpperInvariant() &&
								    value.HasValue && archiveFileHeader != null)
								{
									// A valid file that belongs to another logic drive is only
									// logged.
									if (archiveFileHeader.LogicDriveId == driveConfig.ArchiveLogicDriveId)
									{
										// Accepted when the header has a minimum frame or event
										// time and its DbId matches the current id, the previous
										// id, the file's own id, or is empty.
										if ((archiveFileHeader.MinDateTime.HasValue ||
										     archiveFileHeader.MinEventDateTime.HasValue) &&
										    (archiveFileHeader.DbId == driveConfig.CurId ||
										     archiveFileHeader.DbId == driveConfig.PrevId ||
										     archiveFileHeader.DbId == guid3 ||
										     archiveFileHeader.DbId == Guid.Empty))
										{
											// An empty DbId, or one equal to the file id, is
											// replaced by the config's current id, or by the
											// scan-wide guid when there is none.
											if (archiveFileHeader.DbId == Guid.Empty ||
											    archiveFileHeader.DbId == guid3)
												archiveFileHeader.DbId = driveConfig.CurId == Guid.Empty
													? guid
													: driveConfig.CurId;
											// Registered under DefaultLogicDriveId using only the
											// file name, with mustCheckIsDbExists true and
											// isTransducer false.
											AddArchiveFile(Path.GetFileName(text), guid3, DefaultLogicDriveId,
												driveConfig.ArchiveLogicDriveId, false, true, value,
												archiveFileHeader);
											num += 1L;
											if (archiveFileHeader.Version < 1.1)
											{
												var archiveFile = driveRegistry.GetArchiveFile(guid3);
												if (archiveFile != null)
												{
													_ = archiveFile.Header;
												}
											}

											// Upgrades are staged by version. Below 1.11 the
											// version is raised and the header marked changed,
											// before the 1.24 step below runs on the same file.
											if (archiveFileHeader.Version < 1.11)
											{
												var archiveFile2 = driveRegistry.GetArchiveFile(guid3);
												if (archiveFile2 != null && archiveFile2.Header != null)
												{
													archiveFile2.Header.Version = 1.11;
													archiveFile2.MarkHeaderChanged(true);
												}
											}

											// Below 1.24, a config without a current DB adopts
											// this file's DbId and time range and is saved, so
											// later files in the same scan see CurId set.
											// Otherwise the file's DbId is overwritten with CurId,
											// then both headers are flushed with force.
											if (archiveFileHeader.Version < 1.24)
											{
												var archiveFile3 = driveRegistry.GetArchiveFile(guid3);
												if (archiveFile3 != null && archiveFile3.Header != null)
												{
													if (driveConfig.CurId == Guid.Empty)
													{
														if (archiveFile3.Header.MinDateTime.HasValue &&
														    archiveFile3.Header.MaxDateTime.HasValue)
														{
															driveConfig.CurInit(archiveFile3.Header.DbId,
																archiveFile3.Header.MinDateTime.Value,
																archiveFile3.Header.MaxDateTime.Value);
															driveConfig.PrevClear();
															driveConfig.Serialize();
														}
													}
													else
													{
														archiveFile3.Header.DbId = driveConfig.CurId;
													}

													archiveFile3.Header.Version = 1.24;
													archiveFile3.MarkHeaderChanged(true);
													archiveFile3.FlushHeader(true);
													archiveFile3.FlushHeaderCopy(true);
												}
											}

											// Records each channel's last picture and sound frame
											// times in the registry, keyed by this file's id.
											foreach (var guid4 in archiveFileHeader.ChannelsGuids)
											{
												var lastFrameDateTime = archiveFileHeader.GetLastFrameDateTime(guid4,
													FrameTypes.Picture);
												if (lastFrameDateTime != null)
													driveRegistry.UpdateLastFrameTime(guid4, lastFrameDateTime.Value, guid3,
														FrameTypes.Picture);
												lastFrameDateTime = archiveFileHeader.GetLastFrameDateTime(guid4,
													FrameTypes.Sound);
												if (lastFrameDateTime != null)
													driveRegistry.UpdateLastFrameTime(guid4, lastFrameDateTime.Value, guid3,
														FrameTypes.Sound);
											}
										}
										else if (archiveFileHeader.IsStub == true &&
										         !archiveFileHeader.MinDateTime.HasValue &&
										         !archiveFileHeader.MinEventDateTime.HasValue)
											try
											{
												LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
													"An archive file is detected {0} - Delete this file (DriveID = {1}, archiveId = {2})",
													text, driveConfig.ArchiveLogicDriveId,
													driveConfig.ArchiveId));
												if (File.Exists(text)) File.Delete(text);
												FileUtil.DeleteFile(
													string.Format("{0}.{1}", text, "hdr"));
												FileUtil.DeleteFile(
													string.Format("{0}.{1}", text, "copy.hdr"));
												if (File.Exists(string.Format("{0}.{1}", text, "db3")))
													File.Delete(string.Format("{0}.{1}", text, "db3"));
												if (File.Exists(string.Format("{0}.{1}", text, "db3 - journal")))
													File.Delete(string.Format("{0}.{1}", text,
														"db3 - journal"));
											}
											catch (Exception tt)
											{
												// A failed delete is logged and the scan continues
												// with the next file.
												LogWriterFactory.LogError(tt, "");
											}
									}
									else
									{
										LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
											"An archive file is found {0} From another logical disk.- Nothing Week (DriveID = {1}, archiveId = {2})",
											text, driveConfig.ArchiveLogicDriveId, driveConfig.ArchiveId));
									}
								}
								else
								{
									// Unreadable or mismatched files are only logged; nothing is
									// deleted.
									LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
										"Incorrect (damaged) is detected. {0} - do nothing (driveid = {1}, archiveId = {2})",
										text, driveConfig.ArchiveLogicDriveId, driveConfig.ArchiveId));
								}
							}
						}
						catch (Exception ex)
						{
							// An error on one file does not stop the scan.
							LogWriterFactory.LogError(ex, "arerureujjk.");
						}

					// Elapsed milliseconds get a floor of 1 to avoid dividing by zero; 250 files
					// in 500 ms logs 500 files/s.
					var num2 = Environment.TickCount - tickCount;
					if (num2 < 1) num2 = 1;
					LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
						"Processed archive files: {0} (Total Files {1}), Time: {2} MS ({3} Files / s)", num,
						files.Length, num2, num / (double)num2 * 1000.0));
					// Returning here skips the "no folder" message below.
					return;
				}

				LogWriterFactory.GetLogger("ArchiveActions").Info(string.Format(
					"Note: There is no folder with archival files on the logical disk ({0}, driveId = {1}, archiveId = {2})",
					driveConfig.ArchiveBaseDirectory, driveConfig.ArchiveLogicDriveId,
					driveConfig.ArchiveId));
			}
		}

		/// <summary>
		/// Returns false when the volume id is not registered; otherwise the result comes from the
		/// volume's AddFile.
		/// </summary>
		public bool AddArchiveFile(string fileFullPath, Guid fileId, Guid volumeId, Guid driveId, bool isTransducer,
			bool mustCheckIsDbExists, long? fileSize, ArchiveFileHeader fileHeader)
		{
			LogicDriveArchive cameraArchiveVolume;
			if (!logicDriveArchives.TryGetValue(volumeId, out cameraArchiveVolume)) return false;
			return cameraArchiveVolume.AddFile(fileFullPath, fileId, driveId, isTransducer, mustCheckIsDbExists,
				fileSize, fileHeader);
		}

		/// <summary>
		/// Security policies, and with them the frame sources in the dispatcher, are applied before
		/// the volume check. The registry gets the channel only when DefaultLogicDriveId is
		/// registered.
		/// </summary>
		public bool AddChannel(Guid stationId, string stationName, ArchiveChannelType channelType,
			SecChannels secPolicy)
		{
			var guid = DefaultLogicDriveId;
			ApplySecurityPolicies(stationId, stationName, channelType, secPolicy);
			LogicDriveArchive cameraArchiveVolume;
			if (!logicDriveArchives.TryGetValue(guid, out cameraArchiveVolume)) return false;
			driveRegistry.AddChannel(stationId, stationName, channelType);
			return true;
		}

		/// <summary>
		/// Applies each policy in the order GetPolicies yields them.
		/// </summary>
		public void ApplySecurityPolicies(Guid stationId, string stationName, ArchiveChannelType channelType,
			SecChannels policy)
		{
			var enumerator = policy.GetPolicies().GetEnumerator();
			while (enumerator.MoveNext())
			{
				var securityPolicy = enumerator.Current;
				ApplySecurityPolicy(stationId, stationName, channelType, securityPolicy);
			}
		}

		/// <summary>
		/// A Main channel is stored under ArchiveTypes.Transducer and any other type under Camera.
		/// The same policy info is also stored under SdCards and Duplicate.
		/// </summary>
		private void ApplySecurityPolicy(Guid stationId, string stationName, ArchiveChannelType channelType,
			SecurityPolicy policy)
		{
			var sec = policy.Description;
			var cameraSizeConfigrationSec = policy.SizeConfiguration;
			var burstTime = cameraSizeConfigrationSec.BurstTime;
			var archiveType = channelType == ArchiveChannelType.Main
				? ArchiveTypes.Transducer
				: ArchiveTypes.Camera;
			var archiveId = archiveConfig.ArchiveId;
			var policyInfo =
				new ChannelPolicyInfo(sec, archiveId, stationName, cameraSizeConfigrationSec);
			RegisterFrameSource(stationId, archiveType, burstTime, policyInfo);
			RegisterFrameSource(stationId, ArchiveTypes.SdCards, burstTime, policyInfo);
			RegisterFrameSource(stationId, ArchiveTypes.Duplicate, burstTime, policyInfo);
		}

		/// <summary>
		/// A video source is always stored. A sound source is added only when burstTime is 0.
		/// </summary>
		private void RegisterFrameSource(Guid stationId, ArchiveTypes archiveType, int burstTime,
			ChannelPolicyInfo policyInfo)
		{
			var key = new FrameSource2(archiveType, MediaTypes.Video, stationId, burstTime);
			frameDispatcher.Store(key, policyInfo);
			if (burstTime == 0)
			{
				var key2 = new FrameSource2(archiveType, MediaTypes.Sound, stationId, burstTime);
				frameDispatcher.Store(key2, policyInfo);
			}
		}

		/// <summary>
		/// Delegates to the writer and needs StartArchiving first.
		/// </summary>
		public void RemoveChannels(IEnumerable<Guid> driveIds)
		{
			archiveWriter.RemoveChannels(driveIds);
		}

		public void RemoveChannel(Guid driveId)
		{
			archiveWriter.RemoveChannel(driveId);
		}

		/// <summary>
		/// Starts the thread only if none exists. WaitWorkerStop clears the field afterward.
		/// </summary>
		public void StartWorkerThread()
		{
			if (workerThread == null)
			{
				workerThread = new Thread(RunWorkerLoop)
				{
					Name = "Archive"
				};
				workerThread.Start();
			}
		}

		/// <summary>
		/// Only signals the loop to stop; it does not wait for it.
		/// </summary>
		public void RequestStop()
		{
			stopRequested = true;
		}

		/// <summary>
		/// Returns true when there is no thread or the thread ends within msTimeout. The field is
		/// cleared even when the join times out.
		/// </summary>
		public bool WaitWorkerStop(int msTimeout)
		{
			stopRequested = true;
			var result = true;
			if (workerThread != null)
			{
				result = workerThread.Join(msTimeout);
				workerThread = null;
			}

			return result;
		}

		/// <summary>
		/// Unless force is set, runs at most once per 60.5 s. It flushes the header and header copy
		/// of every file on the default volume, passing force through.
		/// </summary>
		public void UpdateArchiveFlags(bool force)
		{
			if (force || TimeUtil.IsElapsedAndReset(ref flagsFlushTick, 60500.0))
				try
				{
					using (var enumerator =
					       driveRegistry.GetArchiveFiles(DefaultLogicDriveId).GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							var cameraArchiveFile = enumerator.Current;
							try
							{
								cameraArchiveFile.FlushHeader(force);
								cameraArchiveFile.FlushHeaderCopy(force);
							}
							catch (Exception ex)
							{
								// A flush failure on one file is logged and the loop moves on to
								// the next file.
								LogWriterFactory.LogError(ex, "");
							}
						}
					}
				}
				catch (Exception ex2)
				{
					LogWriterFactory.LogError(ex2, "");
				}
		}

		/// <summary>
		/// Runs on the "Archive" thread. It writes configs once, loops every ~100 ms until stopped,
		/// then runs the shutdown steps in order.
		/// </summary>
		protected void RunWorkerLoop()
		{
			try
			{
				// Read once, so hasLogicDrives, and with it whether SubmitFrame accepts frames,
				// stays fixed for the loop's lifetime.
				var list = driveRegistry.GetLogicDriveConfigs();
				var flag = list != null && list.Any();
				hasLogicDrives = flag;
				// If a stop was already requested, returns before the initial config write and
				// before the shutdown steps below.
				if (stopRequested) return;
				lastHeartbeatTick = Environment.TickCount;
				driveRegistry.WriteLogicDriveConfigs();
				lastConfigWriteTick = Environment.TickCount;
				failedWritesCount = 0;
				successfulWritesCount = 0;
				var tickCount = Environment.TickCount;
				var robotSender =
					new DelayReporter(1500);
				var asyncExecutor = new AsyncExecutor("WriteLogicDriveConfigs", 1, 2);
				while (!IsStopRequested())
					try
					{
						Thread.Sleep(100);
						lastHeartbeatTick = Environment.TickCount;
						// About every 30.1 s, the config save is handed to asyncExecutor instead
						// of running inline in the loop.
						if (TimeUtil.IsElapsed(lastConfigWriteTick, 30100.0))
						{
							asyncExecutor.ExecuteAsync(SaveLogicDriveConfigs);
							lastConfigWriteTick = Environment.TickCount;
							TimeUtil.IsElapsed(tickCount, 60000.0);
						}

						robotSender.Report("");
					}
					catch (Exception ex)
					{
						// An error in one pass is logged and the loop keeps running.
						LogWriterFactory.LogError(ex, "Error in the main archive stream.");
					}

				try
				{
					// Going through the 30 s rule, a null write-block state is applied only if 30
					// s have passed since the last change. After the configs are written and
					// headers force-flushed, the writer is stopped last.
					SetWriteBlockState(null);
					SetCompletionState(null);
					driveRegistry.WriteLogicDriveConfigs();
					UpdateArchiveFlags(true);
					archiveWriter.Stop();
				}
				catch (Exception ex2)
				{
					LogWriterFactory.LogError(ex2, "Error when completing the main stream of archive.");
				}
			}
			catch (Exception ex3)
			{
				LogWriterFactory.LogError(ex3, "");
			}
		}

		private bool IsStopRequested()
		{
			return stopRequested;
		}

		/// <summary>
		/// Parses the first line of the state file as an integer and casts it to the enum. A
		/// missing file or a parse error gives Undefined, and an empty file gives 0, because
		/// Convert.ToInt32 maps a null string to 0.
		/// </summary>
		public ArchiveSystemState LoadSystemState()
		{
			try
			{
				if (FileUtil.Exists(SystemStatePaths.GetStateFilePath()))
					using (var memoryStream = new MemoryStream(
						       FileUtil.ReadAllBytes(SystemStatePaths.GetStateFilePath())))
					{
						using (var streamReader = new StreamReader(memoryStream))
						{
							return (ArchiveSystemState)Convert.ToInt32(streamReader.ReadLine());
						}
					}

				return ArchiveSystemState.Undefined;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "");
				return ArchiveSystemState.Undefined;
			}
		}

		public long GetWriteTimeTicks()
		{
			return timeTracker.GetWriteTimeTicks();
		}

		public long GetReadTimeTicks()
		{
			return timeTracker.GetReadTimeTicks();
		}

		public long GetIdleTimeTicks()
		{
			return timeTracker.GetIdleTimeTicks();
		}

		/// <summary>
		/// While blocked, the frame is dropped unless the limiter allows writing. The unblock
		/// request may be refused within 30 s of the last change, but the frame is still written.
		/// </summary>
		private bool WriteFrame(FrameWrapper frameWrapper)
		{
			try
			{
				if (GetWriteBlockState().GetValueOrDefault())
				{
					if (!archiveLimiter.CanWrite()) return false;
					SetWriteBlockState(false);
				}

				var arcFrame = frameWrapper.Frame;
				archiveWriter.WriteFrame(arcFrame);
				return true;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error while saving the frame in the archive.");
				// An exception counts toward the failure streak just like a failed write callback.
				OnWriteFailed();
				return false;
			}
		}

		/// <summary>
		/// Three consecutive failures (count 3 &gt; 2) block writes. Blocking is always accepted,
		/// and the count then restarts.
		/// </summary>
		private void OnWriteFailed()
		{
			successfulWritesCount = 0;
			++failedWritesCount;
			if (failedWritesCount > 2)
			{
				SetWriteBlockState(true);
				failedWritesCount = 0;
			}
		}

		/// <summary>
		/// Adds a bitrate sample, then after three consecutive successes requests an unblock, which
		/// is accepted only 30 s after the last change. Finally it runs the station's callback, if
		/// one is registered.
		/// </summary>
		private void OnWriteSucceeded(Guid stationId, MediaTypes mediaType, int priority)
		{
			GetFrameStatistics().AddSample(stationId, mediaType, priority);
			failedWritesCount = 0;
			++successfulWritesCount;
			if (successfulWritesCount > 2)
			{
				SetWriteBlockState(false);
				successfulWritesCount = 0;
			}

			Action action;
			if (frameCallbacks.TryGetValue(stationId, out action)) action();
		}

		/// <summary>
		/// Skips |backwardsFramesCount| frames (a negative value reverses the skip direction), then
		/// collects up to framesCount frames from the same chain. A break during the skip returns
		/// 0.
		/// </summary>
		protected int CollectFrameChain(ArchivePos startArchivePos, int backwardsFramesCount, int framesCount, bool isForward,
			out RawFrameWrapper[] frames, out FrameLink[] links)
		{
			try
			{
				frames = null;
				links = null;
				var archivePos = startArchivePos;
				Guid empty = Guid.Empty;
				var flag = isForward;
				if (backwardsFramesCount < 0)
				{
					backwardsFramesCount = -backwardsFramesCount;
					flag = !flag;
				}

				for (var i = 0; i < backwardsFramesCount; i++)
				{
					if (archivePos == null) return 0;
					// Availability is checked only when the chain enters a new file; the first
					// position is always checked because the tracker starts as Guid.Empty.
					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId)) return 0;
						empty = archivePos.FileId;
					}

					var cameraFrameIndex = TryGetFrameNode(archivePos);
					if (cameraFrameIndex == null) return 0;
					archivePos = flag ? cameraFrameIndex.Next : cameraFrameIndex.Prev;
				}

				if (archivePos == null) return 0;
				// Backward reading fills from the last slot toward the front; forward reading
				// fills from slot 0.
				frames = new RawFrameWrapper[framesCount];
				links = new FrameLink[framesCount];
				for (var j = 0; j < framesCount; j++)
				{
					if (archivePos == null)
					{
						// The chain ended early, so the filled part is trimmed. Going backward
						// with framesCount 5 and j 3, slots 2–4 hold the frames and are copied
						// from index 2.
						var array = new RawFrameWrapper[j];
						var array2 = new FrameLink[j];
						if (isForward)
						{
							Array.Copy(frames, 0, array, 0, j);
							Array.Copy(links, 0, array2, 0, j);
						}
						else
						{
							Array.Copy(frames, framesCount - j, array, 0, j);
							Array.Copy(links, framesCount - j, array2, 0, j);
						}

						frames = array;
						links = array2;
						return j;
					}

					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId))
						{
							var array3 = new RawFrameWrapper[j];
							var array4 = new FrameLink[j];
							if (isForward)
							{
								Array.Copy(frames, 0, array3, 0, j);
								Array.Copy(links, 0, array4, 0, j);
							}
							else
							{
								Array.Copy(frames, framesCount - j, array3, 0, j);
								Array.Copy(links, framesCount - j, array4, 0, j);
							}

							frames = array3;
							links = array4;
							return j;
						}

						empty = archivePos.FileId;
					}

					var archiveFrame = TryGetFrameWrapper(archivePos);
					if (archiveFrame == null || archiveFrame.Index == null)
					{
						var array5 = new RawFrameWrapper[j];
						var array6 = new FrameLink[j];
						if (isForward)
						{
							Array.Copy(frames, 0, array5, 0, j);
							Array.Copy(links, 0, array6, 0, j);
						}
						else
						{
							Array.Copy(frames, framesCount - j, array5, 0, j);
							Array.Copy(links, framesCount - j, array6, 0, j);
						}

						frames = array5;
						links = array6;
						return j;
					}

					if (isForward)
					{
						frames[j] = archiveFrame.Frame;
						links[j] = new FrameLink(archiveFrame.Index.FrameId,
							archiveFrame.Frame.TimeStamp, archivePos.ToByteArray());
						archivePos = archiveFrame.Index.Next;
					}
					else
					{
						frames[framesCount - j - 1] = archiveFrame.Frame;
						links[framesCount - j - 1] = new FrameLink(archiveFrame.Index.FrameId,
							archiveFrame.Frame.TimeStamp, archivePos.ToByteArray());
						archivePos = archiveFrame.Index.Prev;
					}
				}

				return framesCount;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error reading the frame of the frame forward.");
				frames = null;
				links = null;
				return 0;
			}
		}

		/// <summary>
		/// Works like CollectFrameChain, and can also thin picture frames so that consecutive
		/// results are spaced by roughly deltaTimeMs frame intervals, landing on non-predictive
		/// frames.
		/// </summary>
		protected int ReadFrameChain(ArchivePos startArchivePos, int backwardsFramesCount, int framesCount, bool isForward,
			bool limitByDeltaTime, double deltaTimeMs, bool forceDeltaTimeMode,
			out RawFrameWrapper[] frames, out FrameLink[] links)
		{
			try
			{
				frames = null;
				links = null;
				var archivePos = startArchivePos;
				Guid empty = Guid.Empty;
				var flag = isForward;
				if (backwardsFramesCount < 0)
				{
					backwardsFramesCount = -backwardsFramesCount;
					flag = !flag;
				}

				var i = 0;
				while (i < backwardsFramesCount)
				{
					if (archivePos == null) return 0;
					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId)) return 0;
						empty = archivePos.FileId;
					}

					var cameraFrameIndex = TryGetFrameNode(archivePos);
					if (cameraFrameIndex == null) return 0;
					archivePos = flag ? cameraFrameIndex.Next : cameraFrameIndex.Prev;
					i++;
				}

				if (archivePos == null) return 0;
				frames = new RawFrameWrapper[framesCount];
				links = new FrameLink[framesCount];
				i = 0;
				while (i < framesCount)
				{
					if (archivePos == null)
					{
						var array = new RawFrameWrapper[i];
						var array2 = new FrameLink[i];
						if (isForward)
						{
							Array.Copy(frames, 0, array, 0, i);
							Array.Copy(links, 0, array2, 0, i);
						}
						else
						{
							Array.Copy(frames, framesCount - i, array, 0, i);
							Array.Copy(links, framesCount - i, array2, 0, i);
						}

						frames = array;
						links = array2;
						return i;
					}

					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId))
						{
							var array3 = new RawFrameWrapper[i];
							var array4 = new FrameLink[i];
							if (isForward)
							{
								Array.Copy(frames, 0, array3, 0, i);
								Array.Copy(links, 0, array4, 0, i);
							}
							else
							{
								Array.Copy(frames, framesCount - i, array3, 0, i);
								Array.Copy(links, framesCount - i, array4, 0, i);
							}

							frames = array3;
							links = array4;
							return i;
						}

						empty = archivePos.FileId;
					}

					// Thinning applies when it is enabled and either deltaTimeMs exceeds 1 or
					// forced mode is on.
					if (limitByDeltaTime && (deltaTimeMs > 1.0 | forceDeltaTimeMode))
					{
						var cameraFrameIndex2 = TryGetFrameNode(archivePos);
						if (cameraFrameIndex2 == null)
						{
							// A missing index entry leaves a null position, which the frame read
							// below turns into a trimmed result.
							archivePos = null;
						}
						else
						{
							// Only picture frames are thinned, and only when deltaTimeMs reaches
							// BurstLimit, forced mode is on, or the format is MJPEG.
							if (cameraFrameIndex2.FrameType == FrameTypes.Picture)
								if (deltaTimeMs >= TuningConstants.BurstLimit | forceDeltaTimeMode ||
								    FrameFormatUtil.IsMjpeg(cameraFrameIndex2.EncodingFormat))
								{
									var frameTime = cameraFrameIndex2.TimeStamp;
									ArchivePos archivePos2 = null;
									// archivePos2 tracks the last non-predictive frame seen; the
									// walk jumps back to it when it stops.
									if (!FrameFormatUtil.IsPredictiveFrame(cameraFrameIndex2.EncodingFormat)) archivePos2 = archivePos;
									var num = 0;
									for (;;)
									{
										num++;
										var archivePos3 = isForward
											? cameraFrameIndex2.Next
											: cameraFrameIndex2.Prev;
										// The thinning walk always moves in the isForward
										// direction and is capped at 3000 steps. Reaching either
										// limit trims and returns.
										if (archivePos3 == null || num > 3000)
										{
											var array5 = new RawFrameWrapper[i];
											var array6 = new FrameLink[i];
											if (isForward)
											{
												Array.Copy(frames, 0, array5, 0, i);
												Array.Copy(links, 0, array6, 0, i);
											}
											else
											{
												Array.Copy(frames, framesCount - i, array5, 0, i);
												Array.Copy(links, framesCount - i, array6, 0, i);
											}

											frames = array5;
											links = array6;
											return i;
										}

										if (empty != archivePos3.FileId)
										{
											if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos3.FileId))
											{
												var array7 = new RawFrameWrapper[i];
												var array8 = new FrameLink[i];
												if (isForward)
												{
													Array.Copy(frames, 0, array7, 0, i);
													Array.Copy(links, 0, array8, 0, i);
												}
												else
												{
													Array.Copy(frames, framesCount - i, array7, 0, i);
													Array.Copy(links, framesCount - i, array8, 0, i);
												}

												frames = array7;
												links = array8;
												return i;
											}

											empty = archivePos3.FileId;
										}

										var cameraFrameIndex3 = TryGetFrameNode(archivePos3);
										if (cameraFrameIndex3 == null)
										{
											// A missing next entry falls back to the last
											// non-predictive frame, or to null if none was seen,
											// which ends the read.
											archivePos = archivePos2;
											break;
										}

										var num2 = isForward
											? (cameraFrameIndex3.TimeStamp - frameTime).TotalMilliseconds
											: (frameTime - cameraFrameIndex3.TimeStamp).TotalMilliseconds;
										// The target gap is 1000/30 × deltaTimeMs; deltaTimeMs 10
										// gives about 333 ms.
										var num3 = 1000.0 / framesPerSecond * deltaTimeMs;
										if (archivePos2 != null && num2 > num3)
										{
											// Past the target, the walk keeps going only when
											// deltaTimeMs ≥ 5, the gap is under three targets and
											// steps < 0.75 × deltaTimeMs. With delta 10, a 400 ms
											// gap at step 5 continues, but the same gap at step 8
											// stops.
											var flag2 = deltaTimeMs >= 5.0 && num2 < 3.0 * num3 && num < deltaTimeMs *
												0.75;
											if (!flag2)
											{
												archivePos = archivePos2;
												break;
											}
										}

										cameraFrameIndex2 = cameraFrameIndex3;
										if (!FrameFormatUtil.IsPredictiveFrame(cameraFrameIndex2.EncodingFormat))
											archivePos2 = archivePos3;
									}
								}
						}
					}

					var archiveFrame = TryGetFrameWrapper(archivePos);
					if (archiveFrame == null || archiveFrame.Index == null)
					{
						var array9 = new RawFrameWrapper[i];
						var array10 = new FrameLink[i];
						if (isForward)
						{
							Array.Copy(frames, 0, array9, 0, i);
							Array.Copy(links, 0, array10, 0, i);
						}
						else
						{
							Array.Copy(frames, framesCount - i, array9, 0, i);
							Array.Copy(links, framesCount - i, array10, 0, i);
						}

						frames = array9;
						links = array10;
						return i;
					}

					if (archivePos != null)
					{
						if (isForward)
						{
							frames[i] = archiveFrame.Frame;
							links[i] = new FrameLink(archiveFrame.Index.FrameId,
								archiveFrame.Frame.TimeStamp, archivePos.ToByteArray());
							archivePos = archiveFrame.Index.Next;
						}
						else
						{
							frames[framesCount - i - 1] = archiveFrame.Frame;
							links[framesCount - i - 1] = new FrameLink(archiveFrame.Index.FrameId,
								archiveFrame.Frame.TimeStamp, archivePos.ToByteArray());
							archivePos = archiveFrame.Index.Prev;
						}

						i++;
					}
				}

				return framesCount;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error reading the frame of the frame forward.");
				frames = null;
				links = null;
				return 0;
			}
		}

		/// <summary>
		/// Walks forward from indexPosForward when it is given, otherwise backward from
		/// indexPosBack, for up to maxSteps frames. It returns a link to the frame nearest
		/// requestedTimeStamp, or null.
		/// </summary>
		protected FrameLink FindNearestFrameLink(ArchivePos indexPosForward, ArchivePos indexPosBack, DateTime requestedTimeStamp,
			int maxSteps)
		{
			try
			{
				if (indexPosForward == null && indexPosBack == null) return null;
				ArchivePos archivePos;
				bool flag;
				if (indexPosForward != null)
				{
					archivePos = indexPosForward;
					flag = true;
				}
				else
				{
					archivePos = indexPosBack;
					flag = false;
				}

				var archivePos2 = archivePos;
				ArchivePos archivePos3 = null;
				// Starts at MinDateTime so the first frame is never rejected as farther away than
				// its predecessor.
				var dateTime = TimeUtil.MinDateTime;
				FrameIndex cameraFrameIndex = null;
				var empty = Guid.Empty;
				for (var i = 0; i < maxSteps; i++)
				{
					if (empty != archivePos2.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos2.FileId))
							return cameraFrameIndex == null
								? null
								: new FrameLink(cameraFrameIndex.FrameId, cameraFrameIndex.TimeStamp,
									archivePos3.ToByteArray());
						empty = archivePos2.FileId;
					}

					var cameraFrameIndex2 = TryGetFrameNode(archivePos2);
					if (cameraFrameIndex2 == null || cameraFrameIndex2.FrameId == Guid.Empty)
						return cameraFrameIndex == null
							? null
							: new FrameLink(cameraFrameIndex.FrameId, cameraFrameIndex.TimeStamp,
								archivePos3.ToByteArray());
					archivePos2 = flag ? cameraFrameIndex2.Next : cameraFrameIndex2.Prev;
					// Reaching the end of the chain returns the current frame.
					if (archivePos2 == null)
						return new FrameLink(cameraFrameIndex2.FrameId, cameraFrameIndex2.TimeStamp,
							archivePos.ToByteArray());
					if (cameraFrameIndex2.TimeStamp == requestedTimeStamp)
						return new FrameLink(cameraFrameIndex2.FrameId, cameraFrameIndex2.TimeStamp,
							archivePos.ToByteArray());
					// Crossing the requested time returns whichever of the previous and current
					// frames is closer, with ties going to the current one. For a target of .050
					// with previous .020 and current .070, the current frame is returned.
					if (flag && cameraFrameIndex2.TimeStamp > requestedTimeStamp ||
					    !flag && cameraFrameIndex2.TimeStamp < requestedTimeStamp)
					{
						if (Math.Abs((cameraFrameIndex2.TimeStamp - requestedTimeStamp).Ticks) >
						    Math.Abs((dateTime - requestedTimeStamp).Ticks))
							return cameraFrameIndex == null
								? new FrameLink(cameraFrameIndex2.FrameId, cameraFrameIndex2.TimeStamp,
									archivePos.ToByteArray())
								: new FrameLink(cameraFrameIndex.FrameId, cameraFrameIndex.TimeStamp,
									archivePos3.ToByteArray());
						return new FrameLink(cameraFrameIndex2.FrameId, cameraFrameIndex2.TimeStamp,
							archivePos.ToByteArray());
					}

					// If the distance grows without crossing the target, the previous frame is
					// returned, or null when there is none.
					if (Math.Abs((cameraFrameIndex2.TimeStamp - requestedTimeStamp).Ticks) >
					    Math.Abs((dateTime - requestedTimeStamp).Ticks))
						return cameraFrameIndex == null
							? null
							: new FrameLink(cameraFrameIndex.FrameId, cameraFrameIndex.TimeStamp,
								archivePos3.ToByteArray());
					// archivePos always holds the current frame's position and archivePos3 the
					// previous frame's, so each returned link pairs a frame with its own position.
					cameraFrameIndex = cameraFrameIndex2;
					archivePos3 = archivePos;
					archivePos = archivePos2;
					dateTime = cameraFrameIndex2.TimeStamp;
				}

				// When the steps run out, the last frame examined is returned; a maxSteps of 0 or
				// less returns null.
				if (cameraFrameIndex == null) return null;
				return new FrameLink(cameraFrameIndex.FrameId, cameraFrameIndex.TimeStamp,
					archivePos3.ToByteArray());
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error reading the frame of the frame forward.");
				return null;
			}
		}

		/// <summary>
		/// Skips frames, optionally seeks to a key frame, and returns that frame together with the
		/// frames it depends on and framesCount−1 neighbours. counterClockwiseFrames is the key
		/// frame's index in the result.
		/// </summary>
		protected int ReadFrameWithDependencies(ArchivePos positionPos, int framesToSkipCount, int framesCount, bool isForward,
			RawFrameWrapper[] goupTillKeyFramesBuff, FrameLink[] groupTillKeyFramesLinks, bool byGroups,
			out int counterClockwiseFrames,
			out RawFrameWrapper[] frames, out FrameLink[] links)
		{
			try
			{
				frames = null;
				links = null;
				counterClockwiseFrames = 0;
				var archivePos = positionPos;
				Guid empty = Guid.Empty;
				var flag = isForward;
				if (framesToSkipCount < 0)
				{
					framesToSkipCount = -framesToSkipCount;
					flag = !flag;
				}

				for (var i = 0; i < framesToSkipCount; i++)
				{
					if (archivePos == null) return 0;
					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId)) return 0;
						empty = archivePos.FileId;
					}

					var cameraFrameIndex = TryGetFrameNode(archivePos);
					if (cameraFrameIndex == null) return 0;
					archivePos = flag ? cameraFrameIndex.Next : cameraFrameIndex.Prev;
				}

				if (archivePos == null) return 0;

				var j = 0;
				FrameRecord cameraFrameTable;
				// With byGroups on, moves in the skip direction until an MJPEG or intra frame is
				// found, giving up with 0 after 400 steps.
				while (true)
				{
					if (archivePos == null) return 0;
					if (empty != archivePos.FileId)
					{
						if (!driveRegistry.IsFileAvailable(DefaultLogicDriveId, archivePos.FileId)) return 0;
						empty = archivePos.FileId;
					}

					cameraFrameTable = TryGetFrameWrapper(archivePos);
					if (cameraFrameTable == null || cameraFrameTable.Index == null) return 0;
					var encodingFormat = cameraFrameTable.Index.EncodingFormat;
					if (!byGroups || FrameFormatUtil.IsMjpeg(encodingFormat) ||
					    FrameFormatUtil.IsIntraFrame(encodingFormat))
						break;
					archivePos = flag ? cameraFrameTable.Index.Next : cameraFrameTable.Index.Prev;
					j++;
					if (j > 400) return 0;
				}

				var num = 0;
				RawFrameWrapper[] array = null;
				FrameLink[] array2 = null;
				var num2 = 0;
				RawFrameWrapper[] array3 = null;
				FrameLink[] array4 = null;
				if (isForward)
				{
					// Forward reading needs exactly DependenciesCount earlier frames. The caller's
					// buffer is reused when its length matches and its last frame id equals
					// PrevFrameId; otherwise the frames are read backward, and a short read
					// returns 0.
					if (cameraFrameTable.Frame.PrevFrameId != null)
					{
						if (cameraFrameTable.Index.Prev == null) return 0;
						if (goupTillKeyFramesBuff != null && groupTillKeyFramesLinks != null &&
						    goupTillKeyFramesBuff.Length == cameraFrameTable.Frame.DependenciesCount &&
						    goupTillKeyFramesBuff.Last() != null &&
						    goupTillKeyFramesBuff.Last().Id ==
						    cameraFrameTable.Frame.PrevFrameId)
						{
							array = goupTillKeyFramesBuff;
							array2 = groupTillKeyFramesLinks;
							num = array.Length;
							counterClockwiseFrames = num;
						}
						else
						{
							num = CollectFrameChain(cameraFrameTable.Index.Prev, 0,
								cameraFrameTable.Frame.DependenciesCount, false, out array, out array2);
							if (num != cameraFrameTable.Frame.DependenciesCount) return 0;
							counterClockwiseFrames = num;
						}
					}

					if (framesCount > 1 && cameraFrameTable.Index.Next != null)
						num2 = CollectFrameChain(cameraFrameTable.Index.Next, 0, framesCount - 1, true,
							out array3, out array4);
				}
				else
				{
					// Backward reading first collects the preceding frames, whose earliest frame
					// sits at slot 0. If that frame has a predecessor, its dependencies are read
					// starting one step behind it.
					if (framesCount > 1 && cameraFrameTable.Index.Prev != null)
						num2 = CollectFrameChain(cameraFrameTable.Index.Prev, 0, framesCount - 1, false,
							out array3, out array4);
					if (num2 > 0 && array3 != null && array3[0].PrevFrameId != null)
					{
						num = CollectFrameChain(new ArchivePos(array4[0].physicLink), 1, array3[0].DependenciesCount, false,
							out array, out array2);
						if (num != array3[0].DependenciesCount) return 0;
					}

					counterClockwiseFrames = num2 + num;
				}

				// Forward layout is dependencies, key frame, then following frames. Backward
				// layout is dependencies, preceding frames, then the key frame; with num 2 and
				// num2 3, the key frame lands at slot 5 of 6.
				frames = new RawFrameWrapper[num + 1 + num2];
				links = new FrameLink[num + 1 + num2];
				if (num > 0)
				{
					Array.Copy(array, 0, frames, 0, num);
					Array.Copy(array2, 0, links, 0, num);
				}

				frames[counterClockwiseFrames] = cameraFrameTable.Frame;
				links[counterClockwiseFrames] = new FrameLink(cameraFrameTable.Index.FrameId,
					cameraFrameTable.Frame.TimeStamp, archivePos.ToByteArray());
				if (num2 > 0)
				{
					var chainStart = isForward ? counterClockwiseFrames + 1 : num;
					Array.Copy(array3, 0, frames, chainStart, num2);
					Array.Copy(array4, 0, links, chainStart, num2);
				}

				return frames.Length;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error reading the frame of the frame forward.");
				frames = null;
				links = null;
				counterClockwiseFrames = 0;
				return 0;
			}
		}

		/// <summary>
		/// Resolves the file by id and reads the full frame at FilePos through the decoding
		/// service. A missing file, a missing frame or any exception gives null.
		/// </summary>
		public FrameRecord TryGetFrameWrapper(ArchivePos archivePos)
		{
			try
			{
				if (archivePos == null) return null;
				var archiveFile = driveRegistry.GetArchiveFile(archivePos.FileId);
				if (archiveFile == null) return null;
				var cameraFrameIndex = archiveFile.ReadFrame(frameDecodingService, archivePos.FilePos);
				if (cameraFrameIndex == null) return null;
				return cameraFrameIndex;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "");
				return null;
			}
		}

		/// <summary>
		/// Like TryGetFrameWrapper but reads only the index entry, which carries the Next/Prev
		/// links, timestamp, frame type and format.
		/// </summary>
		public FrameIndex TryGetFrameNode(ArchivePos archivePos)
		{
			try
			{
				if (archivePos == null) return null;
				var archiveFile = driveRegistry.GetArchiveFile(archivePos.FileId);
				if (archiveFile == null) return null;
				var cameraFrameIndex = archiveFile.ReadFrameIndex(archivePos.FilePos);
				if (cameraFrameIndex == null) return null;
				return cameraFrameIndex;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "");
				return null;
			}
		}

		/// <summary>
		/// With no writer yet, reports an empty volume list instead of throwing.
		/// </summary>
		public ArchiveStateInfo GetArchiveState()
		{
			var writer = archiveWriter;
			if (writer == null) return new ArchiveStateInfo(new List<VolumeStateInfo>());
			return writer.GetArchiveState();
		}

		public SourceDescription<FrameSource> ResolveSource(FrameSource source)
		{
			return archiveWriter.Resolve(source, true);
		}

		public IFrameFinder CreateFrameSource(IVideoStream episode, FrameSource source)
		{
			return new FrameFinder(frameDecodingService, episode, source);
		}

		/// <summary>
		/// A null startLink gives 0 with null outputs. Direction comes from isForward, not from the
		/// method name.
		/// </summary>
		public int ReadFramesForward(FrameLink startLink, int framesToSkipCount, int framesCount, bool isForward,
			bool limitByDeltaTime, double deltaTimeMs, bool forceDeltaTimeMode,
			out RawFrameWrapper[] frames, out FrameLink[] links)
		{
			frames = null;
			links = null;
			try
			{
				if (startLink != null)
				{
					var indexPos = new ArchivePos(startLink.physicLink);
					RawFrameWrapper[] array;
					FrameLink[] array2;
					var num = ReadFrameChain(indexPos, framesToSkipCount, framesCount, isForward, limitByDeltaTime,
						deltaTimeMs, forceDeltaTimeMode, out array, out array2);
					frames = array;
					links = array2;
					return num;
				}

				return 0;
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "Error when loading frames from the archive.");
				return 0;
			}
		}

		/// <summary>
		/// The callee's return value is ignored and the count is taken from frames.Length. A null
		/// startLink throws inside the try, leaving null outputs and 0.
		/// </summary>
		public int ReadFramesAround(FrameLink startLink, int framesToSkipCount, int framesCount, bool isForward,
			RawFrameWrapper[] goupTillKeyFramesBuff, FrameLink[] groupTillKeyFramesLinks, bool byGroups,
			out int counterClockwiseFrames,
			out RawFrameWrapper[] frames, out FrameLink[] links)
		{
			counterClockwiseFrames = 0;
			try
			{
				ReadFrameWithDependencies(new ArchivePos(startLink.physicLink), framesToSkipCount, framesCount, isForward,
					goupTillKeyFramesBuff, groupTillKeyFramesLinks, byGroups, out counterClockwiseFrames,
					out frames, out links);
			}
			catch (Exception ex)
			{
				LogWriterFactory.LogError(ex, "");
				frames = null;
				links = null;
			}

			if (frames != null) return frames.Length;
			return 0;
		}

		/// <summary>
		/// Bytes are integer-divided into megabytes; 1,610,612,736 bytes gives 1536.
		/// </summary>
		public long GetTotalSizeMb()
		{
			return archiveWriter.GetArchiveState().GetTotalSize(driveRegistry.GetDriveIds()) / 1048576L;
		}

		public long GetDriveSizeMb(Guid volumeId)
		{
			return archiveWriter.GetDriveSize(volumeId) / 1048576L;
		}

		/// <summary>
		/// Matches the volume by ArchiveKey.ChannelId; an unknown id gives 0.
		/// </summary>
		public long GetDriveUsedMb(Guid volumeId)
		{
			var volumeState = archiveWriter.GetArchiveState().GetVolumes()
				.FirstOrDefault(x => x.ArchiveKey.ChannelId == volumeId);
			if (volumeState == null) return 0L;
			return volumeState.UsedSize / 1048576L;
		}

		public DateTime GetLastFrameTime(Guid volumeId, ArchiveTypes archiveType = ArchiveTypes.Main,
			MediaTypes mediaType = MediaTypes.Video)
		{
			// With no recorded frame, returns DateTime.MinValue.
			var num = archiveWriter.GetArchiveState().GetLastFrameTime(volumeId, archiveType, mediaType);
			if (num == null) return DateTime.MinValue;
			return num.Value;
		}

		public ArchiveTypes GetArchiveType()
		{
			return timeTracker.GetArchiveType();
		}

		/// <summary>
		/// Returns false without writing until the worker loop has found logic drives.
		/// </summary>
		internal bool SubmitFrame(SerializedFrame frame)
		{
			return hasLogicDrives && WriteFrame(new FrameWrapper(frame));
		}

		public BitrateTracker GetFrameStatistics()
		{
			return bitrateTracker;
		}

		public bool IsDuplicateDrivePresent()
		{
			return hasDuplicateDrive;
		}

		public ArchiveSpaceInfo GetSpaceInfo()
		{
			return spaceInfo;
		}

		public IArchiveReader CreateReader(ArchiveTypes archiveType, Guid volumeId)
		{
			return new ArchiveReader(archiveType, volumeId, this, frameDecodingService);
		}

		/// <summary>
		/// Builds a fresh checker on each call from the writer's current preload intervals; with no
		/// writer it has none.
		/// </summary>
		public ArchiveSpaceInfo CreateSpaceInfo()
		{
			var writer = archiveWriter;
			var archivePreloadIntervalChecker = new ArchivePreloadIntervalChecker(0, 0);
			if (writer != null) archivePreloadIntervalChecker.AddIntervals(writer.GetPreloadIntervals());
			return archivePreloadIntervalChecker;
		}

		/// <summary>
		/// Several keys share one channel id (video and sound, several archive types), so later
		/// entries overwrite earlier names and each channel keeps one name.
		/// </summary>
		public Dictionary<Guid, string> GetChannelNames()
		{
			var dictionary = new Dictionary<Guid, string>();
			var enumerator = frameDispatcher.Snapshot().GetEntries().GetEnumerator();
			while (enumerator.MoveNext())
			{
				var keyValuePair = enumerator.Current;
				var channelId = keyValuePair.Key.ArchiveKey.ChannelId;
				var channelName = keyValuePair.Value.ChannelName;
				dictionary[channelId] = channelName;
			}

			return dictionary;
		}

		public void RefreshWriter()
		{
			if (archiveWriter != null) archiveWriter.Refresh();
		}

		/// <summary>
		/// Blocking (true) is always allowed. Unblocking or clearing is allowed only 30 s after the
		/// last accepted change; blocked at t=0, an unblock at 10 s is refused and one at 31 s is
		/// accepted.
		/// </summary>
		private bool CanChangeWriteBlockState(bool? newValue)
		{
			var flag = newValue != null && newValue.GetValueOrDefault();
			var flag2 = TimeUtil.IsElapsed(writeBlockChangedTick, 30000.0);
			return flag || flag2;
		}

		/// <summary>
		/// Runs on asyncExecutor from the worker loop.
		/// </summary>
		private void SaveLogicDriveConfigs()
		{
			driveRegistry.WriteLogicDriveConfigs();
		}
	}
}
