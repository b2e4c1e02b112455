/*
 * Raw GSM AMR audio frame fixed at 8000 Hz, 16-bit mono. Its constructor sets Bitrate to 0.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawGSMAMRFrame : RawSoundFrame
{
    public RawGSMAMRFrame()
    { }

    public RawGSMAMRFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = 8000;
        BitsPerSample = 16;
        Channels = 1;
        Bitrate = 0;
    }
}
