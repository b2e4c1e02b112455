/*
 * Raw G.729A audio frame with a fixed format: 8000 Hz, 16 bits per sample, one channel and 8000
 * bit/s.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawG729AFrame : RawSoundFrame
{
    public RawG729AFrame()
    { }

    public RawG729AFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = 8000;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = 8000;
    }

    public static int Granularity()
    {
        return 10;
    }
}
