using LongTermArchiveService.Archive.Frames;
using LongTermArchiveService.Archive.Frames.Sound;
using LongTermArchiveService.Archive.Frames.Video;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.ReusableStorages;

namespace LongTermArchiveService.Archive
{
    /// <summary>
    /// Wraps undecoded bytes read from the archive as the raw frame of their encoding format.
    /// </summary>
    public class FrameDecodingService : IFrameDecodingService
    {
        public RawFrameWrapper CreateRawFrame(FrameTypes ft, FrameEncodingFormats ef, ReusableArray<byte> undecData)
        {
            // Only the encoding format picks the class; ft appears only in the error message.
            // Undefined and any other unlisted format throw. Both G.711 formats always give the
            // plain classes, so a wrapper that held a G.711 Ex frame comes back as the plain class
            // after a store and read.
            RawFrame frame = ef switch
            {
                FrameEncodingFormats.H264_I => new RawH264IFrame(),
                FrameEncodingFormats.H264_P => new RawH264PFrame(),
                FrameEncodingFormats.H264_B => new RawH264BFrame(),
                FrameEncodingFormats.HevcI => new RawHevcIFrame(),
                FrameEncodingFormats.HevcP => new RawHevcPFrame(),
                FrameEncodingFormats.HevcB => new RawHevcBFrame(),
                FrameEncodingFormats.MPEG4_I => new RawMPEG4IFrame(),
                FrameEncodingFormats.MPEG4_P => new RawMPEG4PFrame(),
                FrameEncodingFormats.MxPegI => new RawMxPegIFrame(),
                FrameEncodingFormats.MxPegP => new RawMxPegPFrame(),
                FrameEncodingFormats.MJPEG => new RawMJPEGFrame(),
                FrameEncodingFormats.PCM => new RawPCMFrame(),
                FrameEncodingFormats.AAC => new RawAACFrame(),
                FrameEncodingFormats.RTPAAC => new RawRTPAACFrame(),
                FrameEncodingFormats.G711A => new RawG711AFrame(),
                FrameEncodingFormats.G711U => new RawG711UFrame(),
                FrameEncodingFormats.G7221 => new RawG7221Frame(),
                FrameEncodingFormats.G726 => new RawG726Frame(),
                FrameEncodingFormats.G729A => new RawG729AFrame(),
                FrameEncodingFormats.GSMAMR => new RawGSMAMRFrame(),
                FrameEncodingFormats.IMA => new RawIMAFrame(),
                FrameEncodingFormats.MSADPCM => new RawMSADPCMFrame(),
                FrameEncodingFormats.MPEGAudio => new RawMPEGAudioFrame(),
                _ => throw new NotSupportedException($"No raw frame for {ft} frames of format {ef}.")
            };
            // CreateFromRawFrame copies frame.TimeStamp, which is never set here. Id and
            // PrevFrameId are left unset too, so the caller must fill all three.
            frame.UndecodedRefData = new ReferencedBytes(undecData);
            return RawFrameWrapper.CreateFromRawFrame(frame);
        }
    }
}
