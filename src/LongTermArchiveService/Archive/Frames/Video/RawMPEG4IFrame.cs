namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные I-кадра формата MPEG4, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawMPEG4IFrame : RawMPEG4Frame
{
    /// <summary>
    /// A public field, so unlike the payload it survives binary serialization.
    /// </summary>
    public byte[] SpecInitData;

    public RawMPEG4IFrame()
    { }
    /// <summary>
    /// Leaves SpecInitData null.
    /// </summary>
    public RawMPEG4IFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
    public RawMPEG4IFrame(IReferencedBytes refBytes, byte[] specInitData)
    {
        UndecodedRefData = refBytes;
        SpecInitData = specInitData;
    }
}
