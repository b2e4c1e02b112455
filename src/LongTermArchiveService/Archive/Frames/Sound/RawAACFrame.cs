/*
 * Raw AAC audio frame that holds the camera's undecoded bytes together with its AAC profile,
 * sample rate, sample size, channel count and bitrate, all taken from the caller.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawAACFrame : RawSoundFrame
{
    private AACProfile _profile;

    public RawAACFrame()
    { }

    public RawAACFrame(IReferencedBytes refBytes, AACProfile profile, int samplesrate, int bitspersample, int channels, int bitrate)
    {
        _profile = profile;
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = bitspersample;
        Channels = channels;
        Bitrate = bitrate;
    }

    public AACProfile Profile
    {
        get { return _profile; }
        set { _profile = value; }
    }
}
