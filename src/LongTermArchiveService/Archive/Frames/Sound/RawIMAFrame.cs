/*
 * Raw IMA audio frame whose sample rate, sample size, channel count and bit order all come from
 * the caller. The constructor leaves Bitrate at zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawIMAFrame : RawSoundFrame
{
    private GBitOrder _bitOrder;

    public RawIMAFrame()
    { }

    public RawIMAFrame(IReferencedBytes refBytes, int samplesrate, int bitspersample, int channels, GBitOrder bitorder)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = bitspersample;
        Channels = channels;
        BitOrder = bitorder;
    }

    public GBitOrder BitOrder
    {
        get { return _bitOrder; }
        set { _bitOrder = value; }
    }
}
