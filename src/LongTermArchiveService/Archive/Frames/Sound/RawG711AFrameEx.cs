/*
 * Variant of the G.711 A-law frame in which the caller sets the sample rate and channel count.
 * Sample size stays at 16 bits and bitrate at 64000.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawG711AFrameEx : RawSoundFrame
{
    public RawG711AFrameEx()
    { }

    /// <summary>
    /// Uses a single channel by default.
    /// </summary>
    public RawG711AFrameEx(IReferencedBytes refBytes, int samplesRate) : this(refBytes, samplesRate, 1)
    { }


    public RawG711AFrameEx(IReferencedBytes refBytes, int samplesRate, int channels)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesRate;
        BitsPerSample = 16;
        Channels = channels;
        Bitrate = 64000;
    }

    public static int Granularity()
    {
        return 80;
    }
}
