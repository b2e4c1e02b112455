using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService
{
    /// <summary>
    /// Builds the archive of a working directory the way the service runs it: the config file, the
    /// ring with its logic drive for the archive folder, and the drive that records into it.
    /// </summary>
    public class ArchiveHost
    {
        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 bytes per data file.
        /// </summary>
        public const long DefaultFileLengthInBytes = 64L * 1024 * 1024;
        public const int StopTimeoutMs = 60000;

        public ArchiveConfig Config { get; }
        public LocalArchive Archive { get; }
        public string ArchiveFolder { get; }

        private ArchiveHost(ArchiveConfig config, LocalArchive archive, string archiveFolder)
        {
            Config = config;
            Archive = archive;
            ArchiveFolder = archiveFolder;
        }

        /// <summary>
        /// The archive of the working directory, on its archive folder and on any more drive folders
        /// given; maxArchiveSizeInMb limits what each drive may hold.
        /// </summary>
        public static ArchiveHost Open(string workingDirectory, long oneFileLengthInBytes = DefaultFileLengthInBytes,
            bool readonlyMode = false, IEnumerable<string> moreDriveFolders = null,
            long maxArchiveSizeInMb = long.MaxValue / (1024 * 1024))
        {
            // The config lives in the working directory. When Deserialize gives null, a new config
            // with a fresh ArchiveId is made and saved at once.
            var configPath = Path.Combine(workingDirectory, SysPaths.ArchiveCommonConfigFileName);
            var config = ArchiveConfig.Deserialize(configPath, configPath);
            if (config == null)
            {
                config = new ArchiveConfig(configPath, Guid.NewGuid());
                config.Serialize();
            }

            var drivesService = new ArchiveDrivesService();
            var archive = new LocalArchive(config, false, drivesService, new FrameDecodingService(),
                new CommonConfigReader(configPath));
            // The ring has to exist before the loop below adds logic drives to it.
            archive.AddRing(LocalArchive.RingId, false);

            var archiveFolder = Path.Combine(workingDirectory, SysPaths.DefaultArchiveFolderName);
            var drivesSettings = new List<ArchiveDriveSettings>();
            // The archive folder is always the first drive; moreDriveFolders may be null.
            foreach (var folder in new[] { archiveFolder }.Concat(moreDriveFolders ?? Enumerable.Empty<string>()))
            {
                var logicDriveConfigPath = Path.Combine(folder, SysPaths.ArchiveLogicDriveConfigFileName);
                // 1000 MiB in bytes. The same limit reaches ArchiveDriveSettings below as
                // MinFreeSpace = 1000, in megabytes.
                var minFreeSizeInBytes = 1000L * 1024 * 1024;
                var logicDriveConfig = ArchiveLogicDriveConfig.Deserialize(logicDriveConfigPath, logicDriveConfigPath);
                // A folder without a saved drive config gets a new drive id. Its config is saved
                // only after the drive joins the ring. A folder with a config is loaded from disk
                // under its existing id.
                if (logicDriveConfig == null)
                {
                    logicDriveConfig = new ArchiveLogicDriveConfig(logicDriveConfigPath, Guid.NewGuid(), LocalArchive.RingId, folder)
                    {
                        ArchiveId = config.ArchiveId
                    };
                    archive.AddLogicDriveToRing(logicDriveConfig, minFreeSizeInBytes, long.MaxValue, true, false, false);
                    logicDriveConfig.Serialize();
                }
                else
                {
                    archive.LoadLogicDriveFromDisk(logicDriveConfig, minFreeSizeInBytes, long.MaxValue, false, false, false);
                }

                // Path becomes relative to the drive root: root "/" and folder "/srv/archive" give
                // "srv/archive".
                var drive = drivesService.GetDriveInfoFromPath(folder);
                // DriveId must be the logic drive's id so the settings match the drive just added
                // or loaded. The default MaxArchiveSize, long.MaxValue / 1,048,576, still fits in
                // a long when multiplied by 1,048,576.
                drivesSettings.Add(new ArchiveDriveSettings
                {
                    DriveId = logicDriveConfig.ArchiveLogicDriveId,
                    DriveName = drive.RootDirectory.FullName,
                    Path = Path.GetRelativePath(drive.RootDirectory.FullName, folder),
                    EnableArchiveOnDrive = true,
                    DriveStatus = ArchiveDriveStatus.Ok,
                    MinFreeSpace = 1000,
                    MaxArchiveSize = maxArchiveSizeInMb
                });
            }

            // Needs the full drive list built above.
            archive.InitializeNewArchive(config, drivesSettings, new ArchiveDeepnessMaxHoleResolver(),
                oneFileLengthInBytes, readonlyMode);
            return new ArchiveHost(config, archive, archiveFolder);
        }

        /// <summary>
        /// Registers a channel with the plan the service gives every channel.
        /// </summary>
        public void AddChannel(Guid channelId, string channelName)
        {
            // Every channel gets Main type and the plan made from a default SecChannel.
            Archive.AddChannelToSave(channelId, channelName, ArchiveChannelType.Main,
                ThinningsPlan.GetThinningsPlanForChannel(new SecChannel()));
        }

        /// <summary>
        /// Saves descriptions and configs, then stops the worker. Returns false when it does not
        /// stop within StopTimeoutMs (60 s).
        /// </summary>
        public bool Close()
        {
            Archive.UpdateDescriptionsFiles();
            Archive.SerializeConfigs();
            return Archive.StopAndWaitThread(StopTimeoutMs);
        }
    }
}
