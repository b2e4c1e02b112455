/*
 * Raw MPEG audio frame that stores only the undecoded bytes and leaves every format field at zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawMPEGAudioFrame : RawSoundFrame
{
    public RawMPEGAudioFrame()
    { }

    public RawMPEGAudioFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
