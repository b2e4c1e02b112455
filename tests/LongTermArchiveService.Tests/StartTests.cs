using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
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
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            host.Archive.Start();

            var start = DateTime.UtcNow;
            for (var i = 0; i < 50; i++)
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(camera.NextVideoFrame(start.AddMilliseconds(40 * i))));
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();
            Assert.True(host.Close());

            var channelFolder = Path.Combine(host.ArchiveFolder, "media", camera.Id.ToString("N"));
            var dataFiles = Directory.GetFiles(channelFolder, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetExtension(f) == "").ToList();
            Assert.NotEmpty(dataFiles);
            Assert.True(dataFiles.Sum(f => new FileInfo(f).Length) >= 50 * 4000);
            Assert.True(File.Exists(Path.Combine(folder.Path, "ArchiveSystem.xml")));
            Assert.True(File.Exists(Path.Combine(host.ArchiveFolder, "ArchiveLogicDrive.xml")));
        }
    }
}
