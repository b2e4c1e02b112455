/*
 * Reads one channel's frames from the archive in portions and wraps each portion in a cursor
 * buffer for the caller to walk. While Status is Initializing, ArchiveReadFramesStream opens a
 * media reader, a stream positioned at the start time and a raw frames stream. It then returns a
 * single target frame preceded by the frames it depends on. Otherwise it reads up to readPortion
 * chunks from the already open raw frames stream. Callers step through each returned
 * ArchiveReadFramesBuffer with GoToNextBufferFrame and CurrentFrame, and Dispose releases the
 * three readers.
 */
using System;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// Cursor over one portion of frames; the position starts at 0 and only moves forward.
    /// </summary>
    public class ArchiveReadFramesBuffer
    {
        private readonly RawFrameWrapper[] _frames;
        private readonly bool _isSingleFrameWithDepends;
        private int _arrayPos;

        public ArchiveReadFramesBuffer(RawFrameWrapper[] frames, bool isSingleFrameWithDepends = false)
        {
            _frames = frames;
            _isSingleFrameWithDepends = isSingleFrameWithDepends;
        }

        /// <summary>
        /// In a dependency portion the earlier frames are only there to decode the last one, so the
        /// portion's time is the last frame's time whatever the cursor position.
        /// </summary>
        public DateTime FrameTime {
            get
            {
                if(IsSingleFrameWithDepends)
                    return _frames[_frames.Length-1].TimeStamp;
                return _frames[_arrayPos].TimeStamp;
            }
        }

        /// <summary>
        /// Advances and returns true; at the last frame it stays put and returns false.
        /// </summary>
        public bool GoToNextBufferFrame()
        {
            if (_arrayPos < _frames.Length - 1)
            {
                _arrayPos++;
                return true;
            }
            return false;
        }

        public RawFrameWrapper CurrentFrame { get { return _frames[_arrayPos]; } }
        public bool IsSingleFrameWithDepends => _isSingleFrameWithDepends;
    }

    public class ArchiveReadFramesStream : IReadFramesStream
    {
        private readonly Guid _channelId;
        private readonly DateTime _startTimeUtc;
        private IMediaReader<MediaDescription> _mediaReader;
        private IMediaStream _readStream;
        private IRawFramesStream _rawFramesStream;
        private readonly ArchiveTypes _archiveType;
        private readonly SearchTypes _searchType;

        public ArchiveReadFramesStatus Status {get; set;}
        public ArchiveReadFramesBuffer FramesPortion {get; set;}

        public FrameTypes FrameType {get; set;}

	    public ArchiveReadFramesStream(FrameTypes frameType, Guid channelId, DateTime startTimeUtc, ArchiveTypes archiveType = ArchiveTypes.Main, SearchTypes searchType = SearchTypes.Nearest)
        {
            FrameType = frameType;
            _channelId = channelId;
            _startTimeUtc = startTimeUtc;
            _archiveType = archiveType;
            _searchType = searchType;
            Status = ArchiveReadFramesStatus.Initializing;
        }

        /// <summary>
        /// Returns null if no media reader exists for the channel, if the first single-frame read
        /// fails, or if a portion read returns no frames.
        /// </summary>
        public ArchiveReadFramesBuffer ReadNextFramesPortion(IArchiveReader archiveReader, bool isForward, double speed, bool canSkipFrames, bool forceOnlyI, int readPortion)
        {
            //определяем нужно ли во время чтения пропускать кадры, оставлять только ключевые и какой fps для этого будем использовать
            var onlyKeys = (isForward == false) || forceOnlyI || (canSkipFrames && speed > 2);

            // CalculateReadFps yields 25 for every speed, so at speed 4 the step is 0.16 s and
            // skipTimeBetweenIndependentMs becomes 160.
            int fps = CalculateReadFps(speed);
            var onlyKeysStep = speed / fps;

            var skipTimeBetweenIndependentMs = (int) (1000*onlyKeysStep);
            // Time-based skipping applies only to fast, key-frame-only reading where skipping is
            // allowed; at speed 1 or below, every key frame is delivered.
            if (speed <= 1 || !onlyKeys || !canSkipFrames)
                skipTimeBetweenIndependentMs = 0;

            // Any frame type other than Sound is read as video.
            var mt = FrameType == FrameTypes.Sound ? MediaTypes.Sound : MediaTypes.Video;
            var md = new MediaDescription(_archiveType, mt, _channelId);

            RawFrameWrapper[] frames;

            // Status is not changed here, so the caller must move it off Initializing to get
            // portion reads.
            if (Status == ArchiveReadFramesStatus.Initializing)
            {
                _mediaReader = archiveReader.TryCreateNewArchiveMediaReader(md);
                if (_mediaReader == null)
                    return null;
                
                _readStream = _mediaReader.CreateStream(_startTimeUtc, _searchType);
                _rawFramesStream = archiveReader.CreateRawFramesStream(_readStream, md);

                MediaStreamStatuses rs;
                var rdframes = _rawFramesStream.Read(new MediaReadParams() { ReadCount = 1, ReadForward = isForward, OnlyIndependent = onlyKeys, SkipTimeBetweenIndependentMs = skipTimeBetweenIndependentMs }, out rs);
                if (rs != MediaStreamStatuses.Success)
                    return null;

	            // The first read asks for one frame. Its dependencies go first and the chunk
	            // itself goes last, which is what the buffer's FrameTime relies on; for example,
	            // two dependencies give a three-element array with the chunk at index 2.
	            var rawWithDetails = rdframes[0];
	            var rdframesLen = rawWithDetails.Dependencies.Length + 1;
	            frames = new RawFrameWrapper[rdframesLen];
	            for (int j = 0; j < rawWithDetails.Dependencies.Length; j++)
		            frames[j] = rdframes[0].Dependencies[j];
	            frames[rdframesLen - 1] = rdframes[0].Chunk;
            }
            else
            {
				MediaStreamStatuses rs;
				var rdframes = _rawFramesStream.Read(new MediaReadParams() { ReadCount = readPortion, ReadForward = isForward, OnlyIndependent = onlyKeys, SkipTimeBetweenIndependentMs = skipTimeBetweenIndependentMs }, out rs);
				if (rdframes.Length < 1)
					return null;
				
	            // Only the chunks are kept in portion reads; no dependencies are copied.
	            frames = new RawFrameWrapper[rdframes.Length];
	            for (int i = 0; i < rdframes.Length; i++)
		            frames[i] = rdframes[i].Chunk;
            }

            // The flag marks the buffer as a dependency portion, which makes FrameTime use the
            // last frame.
            return new ArchiveReadFramesBuffer(frames, Status == ArchiveReadFramesStatus.Initializing);
        }

        /// <summary>
        /// Released in the reverse order of creation; any exception is logged and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_rawFramesStream != null)
                    _rawFramesStream.Dispose();
                if (_readStream != null)
                    _readStream.Dispose();
                if (_mediaReader != null)
                    _mediaReader.Dispose();
            }
            catch (Exception e)
            {
                CynobexLogMgr.LogException(e, "jufgngdfscdbsdsdhdfk");
            }
        }

        private int CalculateReadFps(double speed)
        {
            var border = 20;
            if (speed < border)
                return 25;
            return 25;
        }
    }
}
