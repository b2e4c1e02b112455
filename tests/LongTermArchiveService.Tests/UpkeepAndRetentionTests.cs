using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// Background upkeep (indexes of closed files, writing spread over drives) and retention (a full
    /// drive, a channel's deepness).
    /// </summary>
    public class UpkeepAndRetentionTests
    {
        /// <summary>
        /// ArchiveHost.Open and AddChannel for several folders, with their drives' MaxArchiveSize: a
        /// logic drive per folder, then InitializeNewArchive with a drive setting per folder.
        /// </summary>
        private static LocalArchive OpenOnDrives(string workingDirectory, string[] folders, long maxArchiveSizeInMb,
            long oneFileLengthInBytes, Guid channelId)
        {
            var configPath = Path.Combine(workingDirectory, SysPaths.ArchiveCommonConfigFileName);
            var config = ArchiveConfig.Deserialize(configPath, configPath) ?? new ArchiveConfig(configPath, Guid.NewGuid());
            config.Serialize();
            var drivesService = new ArchiveDrivesService();
            var archive = new LocalArchive(config, false, drivesService, new FrameDecodingService(),
                new CommonConfigReader(configPath));
            archive.AddRing(LocalArchive.RingId, false);
            var drivesSettings = new List<ArchiveDriveSettings>();
            foreach (var folder in folders)
            {
                var logicDriveConfigPath = Path.Combine(folder, SysPaths.ArchiveLogicDriveConfigFileName);
                var logicDriveConfig = ArchiveLogicDriveConfig.Deserialize(logicDriveConfigPath, logicDriveConfigPath);
                if (logicDriveConfig == null)
                {
                    logicDriveConfig = new ArchiveLogicDriveConfig(logicDriveConfigPath, Guid.NewGuid(), LocalArchive.RingId, folder)
                    {
                        ArchiveId = config.ArchiveId
                    };
                    archive.AddLogicDriveToRing(logicDriveConfig, 1000L * 1024 * 1024, long.MaxValue, true, false, false);
                    logicDriveConfig.Serialize();
                }
                else
                {
                    archive.LoadLogicDriveFromDisk(logicDriveConfig, 1000L * 1024 * 1024, long.MaxValue, false, false, false);
                }
                var drive = drivesService.GetDriveInfoFromPath(folder);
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
            archive.InitializeNewArchive(config, drivesSettings, new ArchiveDeepnessMaxHoleResolver(), oneFileLengthInBytes);
            archive.AddChannelToSave(channelId, "Camera", ArchiveChannelType.Main,
                ThinningsPlan.GetThinningsPlanForChannel(new SecChannel()));
            archive.Start();
            return archive;
        }

        private static bool Close(LocalArchive archive)
        {
            archive.UpdateDescriptionsFiles();
            archive.SerializeConfigs();
            return archive.StopAndWaitThread(ArchiveHost.StopTimeoutMs);
        }

        private static List<string> FilesWithExtension(string folder, string extension) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => Path.GetExtension(f) == extension).ToList();

        [Fact]
        public async Task IndexesAreWrittenForClosedFilesOnTwoDrivesAndUsedByTheNextLoad()
        {
            using var work = new TempFolder();
            var folders = new[] { Path.Combine(work.Path, "driveA"), Path.Combine(work.Path, "driveB") };
            var unlimitedInMb = long.MaxValue / (1024 * 1024);
            var camera = new CameraStandIn(Guid.NewGuid());
            var archive = OpenOnDrives(work.Path, folders, unlimitedInMb, ArchiveHost.DefaultFileLengthInBytes, camera.Id);
            var start = DateTime.UtcNow.AddHours(-3);
            // Each new file goes to the drive that has the smaller share of what was written.
            var frames = await Recording.RecordVideo(archive, camera, start, 200, framesPerJump: 50, timeJump: TimeSpan.FromMinutes(30));
            Assert.True(Close(archive));

            var indexes = new List<string>();
            foreach (var folder in folders)
            {
                Assert.Equal(2, FilesWithExtension(folder, "").Count);
                var folderIndexes = FilesWithExtension(folder, ".idx");
                Assert.NotEmpty(folderIndexes);
                indexes.AddRange(folderIndexes);
            }

            var reopened = OpenOnDrives(work.Path, folders, unlimitedInMb, ArchiveHost.DefaultFileLengthInBytes, camera.Id);
            // The load found every file in an index: a file without one would have been rebuilt
            // and given a new index.
            Assert.Equal(indexes.Order(), folders.SelectMany(f => FilesWithExtension(f, ".idx")).Order());
            var read = Recording.ReadVideo(reopened, camera.Id, start);
            Assert.True(Close(reopened));
            Assert.Equal(frames.Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }

        [Fact]
        public async Task ADriveWithNoRoomForANewFileKeepsRecordingOverItsOldestFiles()
        {
            using var work = new TempFolder();
            var folder = Path.Combine(work.Path, SysPaths.DefaultArchiveFolderName);
            // 1000 MB, the least a drive may be given, and files made 999 MB long: a closed file is
            // shrunk to the 512 KB it holds, so the drive has room for the open file and two closed
            // ones, and the fourth file finds it full.
            var camera = new CameraStandIn(Guid.NewGuid());
            var archive = OpenOnDrives(work.Path, new[] { folder }, 1000, 999L * 1024 * 1024, camera.Id);
            var start = DateTime.UtcNow.AddHours(-3);
            var frames = await Recording.RecordVideo(archive, camera, start, 150, framesPerJump: 25, timeJump: TimeSpan.FromMinutes(30));
            var read = Recording.ReadVideo(archive, camera.Id, start);
            var dataFiles = FilesWithExtension(folder, "");
            Assert.True(Close(archive));

            // The portion deleted is 32 files' length, so every closed file went.
            Assert.Equal(3, dataFiles.Count);
            Assert.Equal(frames.Skip(75).Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }

        [Fact]
        public async Task ARecordingOlderThanItsChannelsDeepnessIsDeleted()
        {
            using var work = new TempFolder();
            var host = ArchiveHost.Open(work.Path);
            var camera = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(camera.Id, "Camera");
            host.Archive.Start();
            // The service keeps a channel 365 days, and a gap under 30 days counts toward its
            // deepness: 14 recordings 29 days apart reach 377 days back.
            var start = DateTime.UtcNow.AddDays(-29 * 13).AddMinutes(-1);
            var frames = await Recording.RecordVideo(host.Archive, camera, start, 350, framesPerJump: 25, timeJump: TimeSpan.FromDays(29));
            Assert.True(host.Close());
            var channelFolder = Path.Combine(host.ArchiveFolder, "media", camera.Id.ToString("N"));
            Assert.Equal(14, FilesWithExtension(channelFolder, "").Count);

            // The first delete pass runs as the archive opens.
            var reopened = ArchiveHost.Open(work.Path);
            reopened.Archive.Start();
            for (var wait = 0; wait < 100 && FilesWithExtension(channelFolder, "").Count > 13; wait++)
                await Task.Delay(100);
            var read = Recording.ReadVideo(reopened, camera.Id, start);
            Assert.True(reopened.Close());
            Assert.Equal(13, FilesWithExtension(channelFolder, "").Count);
            Assert.Equal(frames.Skip(25).Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }
    }
}
