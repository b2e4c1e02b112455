/*
 * Raw G.722.1 audio frame, mono at 16 bits, with a sample rate set by the caller and a bitrate
 * that must be above zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawG7221Frame : RawSoundFrame
{
    public RawG7221Frame()
    { }

    public RawG7221Frame(IReferencedBytes refBytes, int samplesrate, int bitrate)
    {
        if (bitrate <= 0)
        {
            throw new ArgumentException("Must be greater than zero", nameof(bitrate));
        }

        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = bitrate;
    }

    /// <summary>
    /// Uses integer division, for example 24000 / 50 = 480 and 480 / 8 = 60. Unlike the
    /// constructor, it does not check the bitrate.
    /// </summary>
    public static int Granularity(int bitrate)
    {
        return bitrate / 50 / 8;
    }
}
