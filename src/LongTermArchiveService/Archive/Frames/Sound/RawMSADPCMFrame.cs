/*
 * Raw MS ADPCM audio frame that takes its sample rate, sample size and channel count from the
 * caller. Bitrate stays at zero.
 */
namespace LongTermArchiveService.Archive.Frames.Sound;

[Serializable]
public class RawMSADPCMFrame : RawSoundFrame
{
    public RawMSADPCMFrame()
    { }

    /// <summary>
    /// Uses 8000 Hz, 16 bits and mono by default.
    /// </summary>
    public RawMSADPCMFrame(IReferencedBytes refBytes)
        : this(refBytes, 8000, 16, 1)
    { }

    public RawMSADPCMFrame(IReferencedBytes refBytes, int samplesrate, int bitsPerSample, int channels)
    {
        UndecodedRefData = refBytes;
        SamplesPerSecond = samplesrate;
        BitsPerSample = bitsPerSample;
        Channels = channels;
    }
}
