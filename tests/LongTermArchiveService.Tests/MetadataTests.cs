/*
 * Saves an ArchiveConfig to a temporary folder and loads it back, checking that its id and both
 * sizes survive the round trip and that loading a file that does not exist gives null.
 */
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using Xunit;

namespace LongTermArchiveService.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void ArchiveConfigIsSavedAndLoadedBack()
        {
            using var folder = new TempFolder();
            var path = Path.Combine(folder.Path, SysPaths.ArchiveCommonConfigFileName);
            var config = new ArchiveConfig(path, Guid.NewGuid()) { ArchiveFileSizeInMb = 12, SequentialWriteFramesCount = 7 };

            Assert.True(config.Serialize());
            var loaded = ArchiveConfig.Deserialize(path, path);

            Assert.Equal(config.ArchiveId, loaded.ArchiveId);
            Assert.Equal(12, loaded.ArchiveFileSizeInMb);
            Assert.Equal(7, loaded.SequentialWriteFramesCount);
            // Only the second path differs from the load above, and with no file behind it the
            // load returns null rather than throwing.
            Assert.Null(ArchiveConfig.Deserialize(path, Path.Combine(folder.Path, "missing.xml")));
        }
    }
}
