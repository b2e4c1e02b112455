/*
 * Raw G.711 µ-law audio frame whose constructor fixes the format at 8000 Hz, 16 bits per sample,
 * one channel and 64000 bit/s.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawG711UFrame : RawSoundFrame
{
    public RawG711UFrame()
    { }

    public RawG711UFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = 8000;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = 64000;
    }

    public static int Granularity()
    {
        return 80;
    }
}
