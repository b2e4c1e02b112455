using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// Records the stand-in camera into an archive and reads a channel back, through the calls a
    /// caller of LocalArchive makes.
    /// </summary>
    public static class Recording
    {
        public static async Task<List<RawFrameWrapper>> RecordVideo(ArchiveHost host, CameraStandIn camera,
            DateTime startUtc, int count, int intervalMs = 40)
        {
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            var frames = new List<RawFrameWrapper>();
            for (var i = 0; i < count; i++)
            {
                var frame = camera.NextVideoFrame(startUtc.AddMilliseconds(intervalMs * i));
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
                frames.Add(frame);
            }
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();
            return frames;
        }

        /// <summary>
        /// Every frame of the channel from fromUtc on, with its dependencies, until the end of the
        /// archive; null when the archive has no reader for the channel.
        /// </summary>
        public static List<RawFrameWithDependencies> ReadVideo(ArchiveHost host, Guid channelId, DateTime fromUtc,
            SearchTypes searchType = SearchTypes.GreaterOrEqual)
        {
            var description = new MediaDescription(ArchiveTypes.Main, MediaTypes.Video, channelId);
            using var reader = host.Archive.TryCreateNewArchiveMediaReader(description);
            if (reader == null)
                return null;
            using var frames = host.Archive.CreateRawFramesStream(reader.CreateStream(fromUtc, searchType), description);
            var result = new List<RawFrameWithDependencies>();
            var readParams = new MediaReadParams { OnlyIndependent = false, ReadCount = 100 };
            MediaStreamStatuses status;
            do
            {
                result.AddRange(frames.Read(readParams, out status));
            } while (status != MediaStreamStatuses.ReachEndOfArchive);
            return result;
        }
    }
}
