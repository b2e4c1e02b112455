using System.Threading.Tasks.Dataflow;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Gardalor.Common.RawFrames;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// Records a camera, reads it back and finds what was recorded, through the
    /// archive as ArchiveHost builds it, each read from a second archive opened on the folder the
    /// first one wrote.
    /// </summary>
    public class RecordReadFindTests
    {
        private const int FrameMs = 40;

        [Fact]
        public async Task RecordingWritesVideoAndSoundChainsAndRefusesAFrameThatBreaksItsChain()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid(), groupLength: 10);
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);
            var t0 = DateTime.UtcNow.AddMinutes(-5);
            RawFrameWrapper Video(int i) => camera.NextVideoFrame(t0.AddMilliseconds(FrameMs * i));

            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            var readable = new List<RecordedFrame>();
            // Chain 0..9, then the start of chain 10..19.
            for (var i = 0; i < 12; i++)
                readable.Add(Recording.Write(stream, Video(i)));
            // Frame 12 is lost before it reaches the archive: the rest of its chain no longer
            // follows and is refused, not written.
            Video(12);
            for (var i = 13; i < 20; i++)
                Assert.Equal(ArchvieFrameWriteStatus.DependenciesError, stream.TryWriteAsync(Video(i)));
            // Frames 20..24 only enter the chain, unwritten; 25..29 follow them and are accepted.
            for (var i = 20; i < 25; i++)
                Assert.True(stream.TryPrepareChainAsync(Video(i)));
            for (var i = 25; i < 30; i++)
                Recording.Write(stream, Video(i));
            for (var i = 30; i < 40; i++)
                readable.Add(Recording.Write(stream, Video(i)));
            var sound = Enumerable.Range(0, 40)
                .Select(i => Recording.Write(stream, camera.NextSoundFrame(t0.AddMilliseconds(FrameMs * i + 20))))
                .ToList();
            // Returns only once the archive has saved every frame it accepted, 25..29 included.
            await Recording.FinishWriting(stream);
            Assert.True(host.Close());

            var reopened = ArchiveHost.Open(folder.Path);
            reopened.Archive.Start();
            var videoRead = Recording.ReadVideo(reopened, camera.Id, t0);
            var soundRead = Recording.Read(reopened, new MediaDescription(ArchiveTypes.Main, MediaTypes.Sound, camera.Id), t0);
            Assert.True(reopened.Close());

            // 25..29 are on disk, but the start of their chain is not: a reader hands out no frame
            // it could not decode, and goes on at the next independent frame.
            Assert.Equal(readable.Select(f => f.Id.Number), videoRead.Select(f => f.Chunk.Id.Number));
            for (var i = 0; i < readable.Count; i++)
                readable[i].AssertSameAs(videoRead[i].Chunk);
            Assert.Equal(sound.Count, soundRead.Count);
            for (var i = 0; i < sound.Count; i++)
                sound[i].AssertSameAs(soundRead[i].Chunk);
        }

        [Fact]
        public async Task ReadingGivesBackTheRecordedFramesWithTheirDependenciesAndPlaysThemBack()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid(), groupLength: 5);
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);
            var t0 = DateTime.UtcNow.AddMinutes(-5);
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            var (video, sound) = Recording.RecordVideoAndSound(stream, camera, t0, 75, FrameMs);
            await Recording.FinishWriting(stream);
            Assert.True(host.Close());

            var archive = ArchiveHost.Open(folder.Path);
            archive.Archive.Start();
            var soundDescription = new MediaDescription(ArchiveTypes.Main, MediaTypes.Sound, camera.Id);

            // The whole channel, in order: nothing before the first frame, so none has dependencies.
            var all = Recording.ReadVideo(archive, camera.Id, t0);
            AssertFrames(video, all.Select(f => f.Chunk));
            Assert.All(all, f => Assert.Empty(f.Dependencies));
            AssertFrames(sound, Recording.Read(archive, soundDescription, t0).Select(f => f.Chunk));

            // From the middle of chain 5..9: the first frame at or after the time comes with its
            // chain from the independent frame on, and the frames after it follow.
            var midChain = video[7].TimeStamp.AddMilliseconds(5);
            var fromMiddle = Recording.ReadVideo(archive, camera.Id, midChain, SearchTypes.GreaterOrEqual);
            AssertFrames(video.Skip(5).Take(3), fromMiddle[0].Dependencies);
            AssertFrames(video.Skip(8), fromMiddle.Select(f => f.Chunk));
            // NearestIFrame starts at an independent frame at or before the time (the archive's
            // index keeps one about every 3 s, so not always the chain's own).
            var fromIFrame = Recording.ReadVideo(archive, camera.Id, midChain, SearchTypes.NearestIFrame);
            Assert.Equal(0, fromIFrame[0].Chunk.DependenciesCount);
            Assert.Empty(fromIFrame[0].Dependencies);
            Assert.True(fromIFrame[0].Chunk.TimeStamp <= midChain);
            AssertFrames(video.SkipWhile(f => f.Id != fromIFrame[0].Chunk.Id), fromIFrame.Select(f => f.Chunk));

            // A channel that was never registered has no reader.
            Assert.Null(archive.Archive.TryCreateNewArchiveMediaReader(
                new MediaDescription(ArchiveTypes.Main, MediaTypes.Video, Guid.NewGuid())));

            // Playback portions at normal speed: first the frame with its chain, then the rest.
            var portions = ReadPortions(archive, camera.Id, midChain, speed: 1, portion: 10);
            AssertFrames(video.Skip(5).Take(4), portions[0]);
            Assert.All(portions.Skip(1), p => Assert.InRange(p.Count, 1, 10));
            AssertFrames(video.Skip(5), portions.SelectMany(p => p));
            // At 8x with skipping: independent frames only, at least 8/25 s apart.
            var fast = ReadPortions(archive, camera.Id, midChain, speed: 8, portion: 10).SelectMany(p => p).ToList();
            Assert.Equal(video[5].Id, fast[0].Id);
            Assert.All(fast, f => Assert.Equal(0, f.DependenciesCount));
            Assert.All(fast.Zip(fast.Skip(1)), p => Assert.True((p.Second.TimeStamp - p.First.TimeStamp).TotalMilliseconds >= 320));
            Assert.InRange(fast.Count, 2, 9);

            // Video and sound merged in time order into a dataflow target, ended by EndOfArchiveFrame.
            var target = new BufferBlock<RawFrameWrapper>(new DataflowBlockOptions { BoundedCapacity = 100 });
            using var reading = new CancellationTokenSource(30000);
            new ArchiveReadFramesSyncManager(archive.Archive, new ArchiveFramesReceiverParams
            {
                ChannelId = camera.Id,
                VideoStartTimeUtc = midChain,
                SoundStartTimeUtc = midChain,
                IsForward = true,
                Speed = 1,
                SearchType = SearchTypes.GreaterOrEqual
            }, target, 10).Start(reading.Token);
            var merged = new List<RawFrameWrapper>();
            while (merged.Count < 1000 && merged.LastOrDefault() is not EndOfArchiveFrame)
                merged.Add(await target.ReceiveAsync(TimeSpan.FromSeconds(30)));
            reading.Cancel();
            Assert.True(archive.Close());

            Assert.IsType<EndOfArchiveFrame>(merged.Last());
            merged.RemoveAt(merged.Count - 1);
            AssertFrames(video.Skip(5), merged.Where(f => f.IsVideoFrame()));
            AssertFrames(sound.Where(f => f.TimeStamp >= video[8].TimeStamp), merged.Where(f => !f.IsVideoFrame()));
            // Frames 5..7 go first to decode frame 8; from frame 8 on, time order.
            var afterChain = merged.Skip(3).ToList();
            Assert.All(afterChain.Zip(afterChain.Skip(1)), p => Assert.True(p.First.TimeStamp <= p.Second.TimeStamp));
        }

        [Fact]
        public async Task FindingGivesTheRecordedIntervalsWithAGapWhereRecordingPausedLongerThanTheCodeJoins()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);
            var t0 = DateTime.UtcNow.AddMinutes(-5);
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            // Pauses under 3 s are joined into one fragment, longer ones are not: 2 s recorded,
            // a 1 s pause, 1 s recorded, a 10 s pause, 1 s recorded.
            var a = Recording.RecordVideoAndSound(stream, camera, t0, 50, FrameMs);
            var b = Recording.RecordVideoAndSound(stream, camera, t0.AddSeconds(3), 25, FrameMs);
            var c = Recording.RecordVideoAndSound(stream, camera, t0.AddSeconds(14), 25, FrameMs);
            await Recording.FinishWriting(stream);
            var start = a.Video[0].TimeStamp;
            var end = c.Video[^1].TimeStamp;
            var cStart = c.Video[0].TimeStamp;

            void AssertFound(ArchiveHost archive)
            {
                using (var reader = archive.Archive.TryCreateNewArchiveMediaReader(
                           new MediaDescription(ArchiveTypes.Main, MediaTypes.Video, camera.Id)))
                {
                    Assert.Equal(new[] { (start, b.Video[^1].TimeStamp), (cStart, end) },
                        reader.FindFragments(t0.AddHours(-1), t0.AddHours(1)).Select(f => (f.FromTimeUtc, f.ToTimeUtc)));
                    Assert.Equal(new[] { (start.AddSeconds(1), b.Video[^1].TimeStamp), (cStart, cStart.AddMilliseconds(500)) },
                        reader.FindFragments(start.AddSeconds(1), cStart.AddMilliseconds(500)).Select(f => (f.FromTimeUtc, f.ToTimeUtc)));
                    // By whole files: everything went into one file.
                    Assert.Equal(new[] { (start, end) },
                        reader.FindFragmentsRude(cStart).Select(f => (f.FromTimeUtc, f.ToTimeUtc)));
                    // By days: one interval on the day recorded.
                    var interval = Assert.Single(reader.FindArchiveDateTimeIntervals(t0.AddHours(-1), t0.AddHours(1)));
                    Assert.Equal((start, end, camera.Id), (interval.StartArchiveDateTime, interval.EndArchiveDateTime, interval.ChannelId));
                }

                var info = archive.Archive.GetArchiveInfo();
                foreach (var (mediaType, frames) in new[] { (MediaTypes.Video, a.Video.Concat(b.Video).Concat(c.Video)),
                             (MediaTypes.Sound, a.Sound.Concat(b.Sound).Concat(c.Sound)) })
                {
                    var recorded = frames.ToList();
                    var layer = Assert.Single(info.GetArchiveDescriptionInfos(ArchiveTypes.Main, mediaType),
                        i => i.Description.SrcId == camera.Id);
                    Assert.Equal(0, layer.ThinningLayer);
                    Assert.Equal((recorded[0].TimeStamp, recorded[^1].TimeStamp), (layer.MinTimeUtc, layer.MaxTimeUtc));
                    Assert.True(layer.TotalArchiveSizeInBytes >= recorded.Sum(f => f.Payload.Length));
                    Assert.Equal(recorded[^1].TimeStamp,
                        archive.Archive.GetLastTimeStampForChannelArchive(camera.Id, ArchiveTypes.Main, mediaType));
                }
                Assert.Equal(DateTime.MinValue, archive.Archive.GetLastTimeStampForChannelArchive(Guid.NewGuid()));
            }

            AssertFound(host);
            Assert.True(host.Close());
            var reopened = ArchiveHost.Open(folder.Path);
            reopened.Archive.Start();
            AssertFound(reopened);
            Assert.True(reopened.Close());
        }

        private static void AssertFrames(IEnumerable<RecordedFrame> expected, IEnumerable<RawFrameWrapper> read)
        {
            var expectedList = expected.ToList();
            var readList = read.ToList();
            Assert.Equal(expectedList.Select(f => f.Id.Number), readList.Select(f => f.Id.Number));
            for (var i = 0; i < expectedList.Count; i++)
                expectedList[i].AssertSameAs(readList[i]);
        }

        /// <summary>
        /// Reads a channel's video as playback does, portion by portion, until there is no more.
        /// </summary>
        private static List<List<RawFrameWrapper>> ReadPortions(ArchiveHost archive, Guid channelId, DateTime fromUtc,
            double speed, int portion)
        {
            var portions = new List<List<RawFrameWrapper>>();
            using var stream = ReadFramesStreamFactory.CreateReadFramesStream(FrameTypes.Picture, channelId, fromUtc,
                ArchiveTypes.Main, SearchTypes.GreaterOrEqual);
            ArchiveReadFramesBuffer buffer;
            while ((buffer = stream.ReadNextFramesPortion(archive.Archive, true, speed, true, false, portion)) != null)
            {
                // The first portion is one frame with the frames it depends on; the caller then
                // moves the stream on, as ArchiveReadFramesSyncManager does.
                Assert.Equal(portions.Count == 0, buffer.IsSingleFrameWithDepends);
                stream.Status = ArchiveReadFramesStatus.Downloading;
                var frames = new List<RawFrameWrapper> { buffer.CurrentFrame };
                while (buffer.GoToNextBufferFrame())
                    frames.Add(buffer.CurrentFrame);
                portions.Add(frames);
            }
            return portions;
        }
    }
}
