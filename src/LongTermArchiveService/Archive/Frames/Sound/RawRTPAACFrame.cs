/*
 * Raw AAC audio frame that keeps its config value and its index-delta, index and size lengths as
 * public fields next to the bitrate. The constructor leaves sample rate, sample size and channels
 * at zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawRTPAACFrame : RawSoundFrame
{
    public int Config;
    public int IndexDeltaLength;
    public int IndexLength;
    public int SizeLength;

    public RawRTPAACFrame()
    { }

    public RawRTPAACFrame(IReferencedBytes refBytes, int config, int indexDeltaLength, int indexLength, int sizeLength, int bitrate)
    {
        UndecodedRefData = refBytes;
        Config = config;
        IndexDeltaLength = indexDeltaLength;
        IndexLength = indexLength;
        SizeLength = sizeLength;
        Bitrate = bitrate;
    }
}
