using LongTermArchiveService.Archive.Frames;
using LongTermArchiveService.Archive.Frames.Sound;
using LongTermArchiveService.Archive.Frames.Video;

namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    /// <summary>
    /// A raw frame as it travels through the archive, with its identity in the source's stream.
    /// An independent frame has DependenciesCount 0; each dependent frame has the previous frame's
    /// count + 1 and PrevFrameId set to the previous frame's Id. The count is part of the Id, so it
    /// is stored and read back with it.
    /// </summary>
    public class RawFrameWrapper
    {
        /// <summary>
        /// Held by reference: GetAdditionalData returns this same array, not a copy.
        /// </summary>
        private byte[] _additionalData;

        public RawFrame Frame { get; set; }

        public DateTime TimeStamp { get; set; }

        public DateTime ReceivedTime { get; set; }

        public FrameId Id { get; set; }

        /// <summary>
        /// Null for an independent frame.
        /// </summary>
        public FrameId? PrevFrameId { get; set; }

        public bool IsSourceStreamHasBFrames { get; set; }

        public int DependenciesCount => Id.DependenciesCount;

        /// <summary>
        /// Null while Frame is null.
        /// </summary>
        public IReferencedBytes UndecodedRefData => Frame?.UndecodedRefData;

        /// <summary>
        /// Only the base class is checked. A null frame, or one that is neither video nor sound,
        /// gives Undefined.
        /// </summary>
        public FrameTypes FrameType => Frame switch
        {
            RawVideoFrame => FrameTypes.Picture,
            RawSoundFrame => FrameTypes.Sound,
            _ => FrameTypes.Undefined
        };

        /// <summary>
        /// Both Ex G.711 classes report the plain format, so FrameDecodingService rebuilds them as
        /// the plain classes. A null or unlisted frame gives Undefined.
        /// </summary>
        public FrameEncodingFormats EncodingFormat => Frame switch
        {
            RawH264IFrame => FrameEncodingFormats.H264_I,
            RawH264PFrame => FrameEncodingFormats.H264_P,
            RawH264BFrame => FrameEncodingFormats.H264_B,
            RawHevcIFrame => FrameEncodingFormats.HevcI,
            RawHevcPFrame => FrameEncodingFormats.HevcP,
            RawHevcBFrame => FrameEncodingFormats.HevcB,
            RawMPEG4IFrame => FrameEncodingFormats.MPEG4_I,
            RawMPEG4PFrame => FrameEncodingFormats.MPEG4_P,
            RawMxPegIFrame => FrameEncodingFormats.MxPegI,
            RawMxPegPFrame => FrameEncodingFormats.MxPegP,
            RawMJPEGFrame => FrameEncodingFormats.MJPEG,
            RawPCMFrame => FrameEncodingFormats.PCM,
            RawAACFrame => FrameEncodingFormats.AAC,
            RawRTPAACFrame => FrameEncodingFormats.RTPAAC,
            RawG711AFrame or RawG711AFrameEx => FrameEncodingFormats.G711A,
            RawG711UFrame or RawG711UFrameEx => FrameEncodingFormats.G711U,
            RawG7221Frame => FrameEncodingFormats.G7221,
            RawG726Frame => FrameEncodingFormats.G726,
            RawG729AFrame => FrameEncodingFormats.G729A,
            RawGSMAMRFrame => FrameEncodingFormats.GSMAMR,
            RawIMAFrame => FrameEncodingFormats.IMA,
            RawMSADPCMFrame => FrameEncodingFormats.MSADPCM,
            RawMPEGAudioFrame => FrameEncodingFormats.MPEGAudio,
            _ => FrameEncodingFormats.Undefined
        };

        public byte[] GetAdditionalData()
        {
            return _additionalData;
        }

        public void SetAdditionalData(byte[] additionalData)
        {
            _additionalData = additionalData;
        }

        public bool IsVideoFrame()
        {
            return Frame is RawVideoFrame;
        }

        public static RawFrameWrapper CreateFromRawFrame(RawFrame frame)
        {
            // Only Frame and TimeStamp are set. Id stays all zero, and ReceivedTime and
            // PrevFrameId stay default until the caller sets them.
            return new RawFrameWrapper { Frame = frame, TimeStamp = frame.TimeStamp };
        }
    }
}
