namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные I-кадра формата H.264, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawH264IFrame : RawH264Frame
{
    /// <summary>
    /// A public field, so unlike the payload it survives binary serialization.
    /// </summary>
    public byte[] SpecInitData;

    public RawH264IFrame()
    { }
    /// <summary>
    /// Leaves SpecInitData null.
    /// </summary>
    public RawH264IFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
    public RawH264IFrame(IReferencedBytes refBytes, byte[] specInitData)
    {
        UndecodedRefData = refBytes;
        SpecInitData = specInitData;
    }
}
