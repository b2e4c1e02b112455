namespace LongTermArchiveService.Archive.Frames.Sound;

/// <summary>
/// Класс описывающий "сырые" данные звукового кадра, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawSoundFrame : RawFrame
{
    /// <summary>
    /// Binary serialization stores these private fields by name. Renaming one stops existing
    /// serialized frames from restoring it.
    /// </summary>
    private int _bitsPerSample;
    private int _samplesRate;
    private int _channels;
    private int _bitrate;



    /// <summary>
    /// No setter validates its value.
    /// </summary>
    public int BitsPerSample
    {
        get { return _bitsPerSample; }
        set { _bitsPerSample = value; }
    }
    public int SamplesPerSecond
    {
        get { return _samplesRate; }
        set { _samplesRate = value; }
    }
    public int Channels
    {
        get { return _channels; }
        set { _channels = value; }
    }
    public int Bitrate
    {
        get { return _bitrate; }
        set { _bitrate = value; }
    }
}
