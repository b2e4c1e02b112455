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
        [Fact]
        public async Task IndexesAreWrittenForClosedFilesOnTwoDrivesAndUsedByTheNextLoad()
        {
            using var work = new TempFolder();
            var secondDrive = new[] { Path.Combine(work.Path, "driveB") };
            var camera = new CameraStandIn(Guid.NewGuid());
            var archive = ArchiveHost.Open(work.Path, moreDriveFolders: secondDrive);
            archive.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(archive);
            var folders = new[] { archive.ArchiveFolder, secondDrive[0] };
            var start = DateTime.UtcNow.AddHours(-3);
            // Each new file goes to the drive that has the smaller share of what was written.
            var frames = await Recording.RecordVideo(archive, camera, start, 200, framesPerJump: 50, timeJump: TimeSpan.FromMinutes(30));
            Assert.True(archive.Close());

            var indexes = new List<string>();
            foreach (var folder in folders)
            {
                Assert.Equal(2, Recording.FilesWithExtension(folder, "").Count);
                var folderIndexes = Recording.FilesWithExtension(folder, ".idx");
                Assert.NotEmpty(folderIndexes);
                indexes.AddRange(folderIndexes);
            }

            var reopened = ArchiveHost.Open(work.Path, moreDriveFolders: secondDrive);
            // The load found every file in an index: a file without one would have been rebuilt
            // and given a new index.
            Assert.Equal(indexes.Order(), folders.SelectMany(f => Recording.FilesWithExtension(f, ".idx")).Order());
            var read = Recording.ReadVideo(reopened, camera.Id, start);
            Assert.True(reopened.Close());
            Assert.Equal(frames.Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }

        [Fact]
        public async Task ADriveWithNoRoomForANewFileKeepsRecordingOverItsOldestFiles()
        {
            using var work = new TempFolder();
            // 1000 MB, the least a drive may be given, and files made 999 MB long: a closed file is
            // shrunk to the 512 KB it holds, so the drive has room for the open file and two closed
            // ones, and the fourth file finds it full.
            var camera = new CameraStandIn(Guid.NewGuid());
            var archive = ArchiveHost.Open(work.Path, 999L * 1024 * 1024, maxArchiveSizeInMb: 1000);
            archive.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(archive);
            var start = DateTime.UtcNow.AddHours(-3);
            var frames = await Recording.RecordVideo(archive, camera, start, 150, framesPerJump: 25, timeJump: TimeSpan.FromMinutes(30));
            var read = Recording.ReadVideo(archive, camera.Id, start);
            var dataFiles = Recording.FilesWithExtension(archive.ArchiveFolder, "");
            Assert.True(archive.Close());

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
            Recording.StartWriting(host);
            // The service keeps a channel 365 days, and a gap under 30 days counts toward its
            // deepness: 14 recordings 29 days apart reach 377 days back.
            var start = DateTime.UtcNow.AddDays(-29 * 13).AddMinutes(-1);
            var frames = await Recording.RecordVideo(host, camera, start, 350, framesPerJump: 25, timeJump: TimeSpan.FromDays(29));
            Assert.True(host.Close());
            Assert.Equal(14, Recording.DataFiles(host, camera.Id).Count);

            // The storage container's delete pass runs 60 s after the archive opens.
            var reopened = ArchiveHost.Open(work.Path);
            reopened.Archive.Start();
            await Recording.WaitFor(() => Recording.DataFiles(reopened, camera.Id).Count <= 13, 70000);
            var read = Recording.ReadVideo(reopened, camera.Id, start);
            Assert.True(reopened.Close());
            Assert.Equal(13, Recording.DataFiles(reopened, camera.Id).Count);
            Assert.Equal(frames.Skip(25).Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }
    }
}
