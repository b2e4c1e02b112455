using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.ReusableStorages;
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
        /// <summary>
        /// With framesPerJump, the time jumps timeJump ahead after every framesPerJump frames (a jump
        /// of more than 20 minutes ends a file).
        /// </summary>
        public static async Task<List<RawFrameWrapper>> RecordVideo(ArchiveHost host, CameraStandIn camera,
            DateTime startUtc, int count, int intervalMs = 40, int framesPerJump = int.MaxValue, TimeSpan timeJump = default)
        {
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            var frames = new List<RawFrameWrapper>();
            for (var i = 0; i < count; i++)
            {
                var frame = camera.NextVideoFrame(startUtc.AddMilliseconds(intervalMs * i) + timeJump * (i / framesPerJump));
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
                frames.Add(frame);
            }
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();
            return frames;
        }

        public static async Task WaitFor(Func<bool> condition, int timeoutMs)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, $"Not reached within {timeoutMs} ms");
                await Task.Delay(100);
            }
        }

        public static List<string> FilesWithExtension(string folder, string extension) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => Path.GetExtension(f) == extension).ToList();

        /// <summary>
        /// The channel's data files: the files without an extension under its folder.
        /// </summary>
        public static List<string> DataFiles(ArchiveHost host, Guid channelId)
        {
            var channelFolder = Path.Combine(host.ArchiveFolder, ArchiveRing.MediaPath, channelId.ToString("N"));
            return Directory.Exists(channelFolder) ? FilesWithExtension(channelFolder, "") : new List<string>();
        }

        /// <summary>
        /// Starts the archive and waits until its worker thread has begun: the worker decides as it
        /// begins whether writing is allowed (LocalArchive.WorkFunc), and a frame written before
        /// that is refused as NotEnoughSpace.
        /// </summary>
        public static void StartWriting(ArchiveHost host)
        {
            host.Archive.Start();
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (host.Archive.LastProcessTime == 0)
            {
                Assert.True(waited.ElapsedMilliseconds < 10000, "The archive's worker thread did not start.");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Writes count video frames intervalMs apart from startUtc and a sound frame half way
        /// between each two, each of which the archive must accept; returns what was written.
        /// </summary>
        public static (List<RecordedFrame> Video, List<RecordedFrame> Sound) RecordVideoAndSound(
            IArchiveFramesWriterStream stream, CameraStandIn camera, DateTime startUtc, int count, int intervalMs = 40)
        {
            var video = new List<RecordedFrame>();
            var sound = new List<RecordedFrame>();
            for (var i = 0; i < count; i++)
            {
                video.Add(Write(stream, camera.NextVideoFrame(startUtc.AddMilliseconds(intervalMs * i))));
                sound.Add(Write(stream, camera.NextSoundFrame(startUtc.AddMilliseconds(intervalMs * i + intervalMs / 2))));
            }
            return (video, sound);
        }

        /// <summary>
        /// Writes one frame, which the archive must accept, and returns it as it was written.
        /// </summary>
        public static RecordedFrame Write(IArchiveFramesWriterStream stream, RawFrameWrapper frame)
        {
            var recorded = RecordedFrame.Of(frame);
            Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
            return recorded;
        }

        /// <summary>
        /// Waits until the archive has saved every frame the stream accepted, then closes it.
        /// </summary>
        public static async Task FinishWriting(IArchiveFramesWriterStream stream)
        {
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();
        }

        /// <summary>
        /// Every video frame of the channel from fromUtc on, with its dependencies, until the end
        /// of the archive; null when the archive has no reader for the channel.
        /// </summary>
        public static List<RawFrameWithDependencies> ReadVideo(ArchiveHost host, Guid channelId, DateTime fromUtc,
            SearchTypes searchType = SearchTypes.GreaterOrEqual)
        {
            return Read(host, new MediaDescription(ArchiveTypes.Main, MediaTypes.Video, channelId), fromUtc, searchType);
        }

        /// <summary>
        /// Every frame of the description from fromUtc on, with its dependencies, until the end of
        /// the archive; null when the archive has no reader for it.
        /// </summary>
        public static List<RawFrameWithDependencies> Read(ArchiveHost host, MediaDescription description,
            DateTime fromUtc, SearchTypes searchType = SearchTypes.GreaterOrEqual)
        {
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

    /// <summary>
    /// A frame as it was handed to the archive, copied before the write: what a read must give
    /// back.
    /// </summary>
    public record RecordedFrame(FrameId Id, DateTime TimeStamp, FrameTypes FrameType,
        FrameEncodingFormats EncodingFormat, byte[] Payload)
    {
        public static RecordedFrame Of(RawFrameWrapper frame)
        {
            return new RecordedFrame(frame.Id, frame.TimeStamp, frame.FrameType, frame.EncodingFormat,
                frame.UndecodedRefData.GetBytesCopy());
        }

        /// <summary>
        /// Checks that a frame read back is this one: id (number and place in its chain), time,
        /// type, format and payload bytes.
        /// </summary>
        public void AssertSameAs(RawFrameWrapper read)
        {
            Assert.Equal(Id, read.Id);
            Assert.Equal(TimeStamp, read.TimeStamp);
            Assert.Equal(FrameType, read.FrameType);
            Assert.Equal(EncodingFormat, read.EncodingFormat);
            Assert.Equal(Payload, read.UndecodedRefData.GetBytesCopy());
        }
    }
}
