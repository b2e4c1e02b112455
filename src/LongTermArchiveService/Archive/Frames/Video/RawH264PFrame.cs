namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные P-кадра формата H.264, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawH264PFrame : RawH264Frame
{
    public RawH264PFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawH264PFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
