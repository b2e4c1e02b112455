/*
 * Raw G.726 audio frame, mono at 16 bits per sample, holding undecoded bytes together with the
 * bitrate and bit order given by the caller. The sample rate is either supplied or fixed at 8000
 * Hz.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawG726Frame : RawSoundFrame
{
    private GBitOrder _bitOrder;

    public RawG726Frame()
    { }

    public RawG726Frame(IReferencedBytes refBytes, int bitrate, GBitOrder bitorder, int samplesrate)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = bitrate;
        BitOrder = bitorder;
    }

    /// <summary>
    /// Same as the four-argument constructor, except that the sample rate is always 8000 Hz.
    /// </summary>
    public RawG726Frame(IReferencedBytes refBytes, int bitrate, GBitOrder bitorder)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = 8000;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = bitrate;
        BitOrder = bitorder;
    }

    public GBitOrder BitOrder
    {
        get { return _bitOrder; }
        set { _bitOrder = value; }
    }

    public static int Granularity()
    {
        return 60;
    }
}
