using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task ArchiveBuiltAsTheStartBuildsItRecordsTheCameraToDisk()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);

            var frames = await Recording.RecordVideo(host, camera, DateTime.UtcNow, 50);
            Assert.True(host.Close());

            var dataFiles = Recording.DataFiles(host, camera.Id);
            Assert.NotEmpty(dataFiles);
            // Each frame's undecoded bytes must fit in the data files, so a total below the
            // payload sum means frames were lost before close.
            Assert.True(dataFiles.Sum(f => new FileInfo(f).Length) >= frames.Sum(f => f.UndecodedRefData.Length));
            Assert.True(File.Exists(Path.Combine(folder.Path, "ArchiveSystem.xml")));
            Assert.True(File.Exists(Path.Combine(host.ArchiveFolder, "ArchiveLogicDrive.xml")));

            var reopened = ArchiveHost.Open(folder.Path);
            reopened.Archive.Start();
            var read = Recording.ReadVideo(reopened, camera.Id, frames[0].TimeStamp);
            Assert.True(reopened.Close());
            // Equal compares the sequences in order: every recorded frame must come back, nothing
            // extra, in recording order.
            Assert.Equal(frames.Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }

        // A dot in the archive's path must not hide the recorded files from the next load.
        [Fact]
        public async Task AnArchiveInAFolderWithADotInItsPathLoadsItsFilesAgain()
        {
            using var folder = new TempFolder();
            // The last segment of this path, "archive.1", holds the dot.
            var path = Directory.CreateDirectory(Path.Combine(folder.Path, "archive.1")).FullName;
            var host = ArchiveHost.Open(path);
            var camera = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);
            var frames = await Recording.RecordVideo(host, camera, DateTime.UtcNow, 30);
            Assert.True(host.Close());

            var reopened = ArchiveHost.Open(path);
            reopened.Archive.Start();
            var read = Recording.ReadVideo(reopened, camera.Id, frames[0].TimeStamp);
            Assert.True(reopened.Close());
            Assert.Equal(frames.Select(f => f.TimeStamp), read.Select(f => f.Chunk.TimeStamp));
        }
    }
}
