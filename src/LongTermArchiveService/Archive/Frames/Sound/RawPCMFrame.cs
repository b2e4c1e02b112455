/*
 * Raw PCM audio frame that takes its sample rate, sample size, channel count and bit order from
 * the caller. Bit order is kept in an auto-property, and bitrate stays at zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawPCMFrame : RawSoundFrame
{
    public GBitOrder BitOrder { get; set; }

    public RawPCMFrame()
    { }

    public RawPCMFrame(IReferencedBytes refBytes, int samplesrate, int bitspersample, int channels, GBitOrder bitorder)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = bitspersample;
        Channels = channels;
        BitOrder = bitorder;
    }
}
