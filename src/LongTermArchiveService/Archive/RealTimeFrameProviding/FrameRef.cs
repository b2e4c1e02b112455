/*
 * Holds a frame together with the frames it depends on and counts itself as a consumer of each
 * frame's undecoded data. Construction adds one consumer per frame, and Dispose removes them once.
 * After Dispose, every accessor throws ObjectDisposedException. Copies register as consumers
 * again, so each copy must be disposed on its own.
 */
namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    public class FrameRef : IReferencedData, IDisposable
    {
        public readonly Guid SrcId;
        /// <summary>
        /// Ordered from the start of the dependency chain to the frame itself, so the last element
        /// is this frame; null marks a disposed reference.
        /// </summary>
        private RawFrameWrapper[] _rawFrames;
        public RawFrameWrapper FrameWrapper
        {
            get
            {
                if(_rawFrames == null)
                {
                    throw new ObjectDisposedException($"{nameof(_rawFrames)} == null");
                }

                return _rawFrames.Last();
            }
        }

        public RawFrameWrapper[] FrameWithDepends
        {
            get
            {
                if (_rawFrames == null)
                {
                    throw new ObjectDisposedException($"{nameof(_rawFrames)} == null");
                }

                return _rawFrames;
            }
        }
        readonly object _objLocker = new object();

        public FrameRef(RawFrameWrapper rawFrame, Guid srcId)
        {
            if (rawFrame == null) throw new ArgumentNullException(nameof(rawFrame));
            ((IReleasable)rawFrame.UndecodedRefData).AddConsumers(1);
            this._rawFrames = new[] { rawFrame };
            this.SrcId = srcId;
        }

        public FrameRef(RawFrameWrapper[] rawFrames, Guid srcId)
        {
            if (rawFrames == null) throw new ArgumentNullException(nameof(rawFrames));
            // An empty array is refused because FrameWrapper takes the last element and
            // IsCompleteFrameRef reads the first.
            if (rawFrames.Length < 1) throw new ArgumentException(nameof(rawFrames));
            foreach (var rawFrame in rawFrames)
            {
                ((IReleasable)rawFrame.UndecodedRefData).AddConsumers(1);
            }
            this._rawFrames = rawFrames;
            this.SrcId = srcId;
        }

        public void Dispose()
        {
            // The lock together with the null check ensures consumers are released only once, even
            // if Dispose runs twice or concurrently.
            lock (_objLocker)
            {
                if (_rawFrames != null)
                {
                    foreach (var p in _rawFrames)
                    {
                        ((IReleasable)p.UndecodedRefData).DelConsumers(1);
                    }

                    _rawFrames = null;
                }
            }
        }
        public FrameRef GetCopy()
        {
            return (FrameRef)CreateReferencedCopy();
        }

        public IReferencedData CreateReferencedCopy()
        {
            if (_rawFrames == null)
            {
                throw new ObjectDisposedException($"{nameof(_rawFrames)} == null");
            }

            // The copy shares the same array but adds one more consumer to every frame in it.
            return new FrameRef(FrameWithDepends, SrcId);
        }

        public bool IsCompleteFrameRef()
        {
            if (_rawFrames == null)
            {
                throw new ObjectDisposedException($"{nameof(_rawFrames)} == null");
            }

            // The chain is complete only when its first frame is not a dependent P or B frame, so
            // it can be decoded without earlier frames.
            return FrameWithDepends != null && 
                   !RawUndecodedFramesExtensions.IsDependentFrame(FrameWithDepends[0].Frame);
        }
    }
}
