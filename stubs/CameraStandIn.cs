// Stand-in for a camera, a device this program has no access to. It makes a steady stream of
// synthetic frames: H.264 video with an independent frame every GroupLength frames and dependent
// frames between, each one step deeper in its chain, and 40 ms PCM sound frames.
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Frames;
using LongTermArchiveService.Archive.Frames.Sound;
using LongTermArchiveService.Archive.Frames.Video;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.ReusableStorages;

namespace LongTermArchiveService.Stubs
{
    public class CameraStandIn
    {
        public const int SoundFrameMs = 40;

        private readonly int _payloadLength;
        private int _videoNumber;
        private int _soundNumber;
        private FrameId? _prevVideoId;

        public CameraStandIn(Guid id, int framesPerSecond = 25, int groupLength = 25, int payloadLength = 4000)
        {
            Id = id;
            FramesPerSecond = framesPerSecond;
            GroupLength = groupLength;
            _payloadLength = payloadLength;
        }

        public Guid Id { get; }
        public int FramesPerSecond { get; }
        public int GroupLength { get; }

        public RawFrameWrapper NextVideoFrame(DateTime timeStampUtc)
        {
            var dependenciesCount = _videoNumber % GroupLength;
            RawFrame frame = dependenciesCount == 0 ? new RawH264IFrame() : new RawH264PFrame();
            var wrapper = Wrap(frame, new FrameId(Id, _videoNumber++, dependenciesCount), timeStampUtc);
            wrapper.PrevFrameId = dependenciesCount == 0 ? null : _prevVideoId;
            _prevVideoId = wrapper.Id;
            return wrapper;
        }

        public RawFrameWrapper NextSoundFrame(DateTime timeStampUtc)
        {
            // 8 kHz, 16-bit mono.
            var frame = new RawPCMFrame { SamplesPerSecond = 8000, BitsPerSample = 16, Channels = 1 };
            return Wrap(frame, new FrameId(Id, _soundNumber++, 0), timeStampUtc, 16 * SoundFrameMs);
        }

        /// <summary>
        /// Hands frames to onFrame at the real rate, video and sound in time order, until cancelled.
        /// </summary>
        public void Run(Action<RawFrameWrapper> onFrame, bool withSound, CancellationToken cancellation)
        {
            var videoInterval = TimeSpan.FromSeconds(1.0 / FramesPerSecond);
            var nextVideo = DateTime.UtcNow;
            var nextSound = nextVideo;
            while (!cancellation.IsCancellationRequested)
            {
                var next = withSound && nextSound < nextVideo ? nextSound : nextVideo;
                var wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero && cancellation.WaitHandle.WaitOne(wait))
                    return;
                if (next == nextVideo)
                {
                    onFrame(NextVideoFrame(DateTime.UtcNow));
                    nextVideo += videoInterval;
                }
                else
                {
                    onFrame(NextSoundFrame(DateTime.UtcNow));
                    nextSound += TimeSpan.FromMilliseconds(SoundFrameMs);
                }
            }
        }

        private RawFrameWrapper Wrap(RawFrame frame, FrameId id, DateTime timeStampUtc, int length = 0)
        {
            var payload = new byte[length > 0 ? length : _payloadLength];
            for (var i = 0; i < payload.Length; i++)
                payload[i] = (byte)(id.Number * 31 + i);
            frame.UndecodedRefData = new ReferencedBytes(new ReusableArray<byte>(payload));
            frame.TimeStamp = timeStampUtc;
            var wrapper = RawFrameWrapper.CreateFromRawFrame(frame);
            wrapper.Id = id;
            wrapper.ReceivedTime = DateTime.UtcNow;
            return wrapper;
        }
    }
}
