namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные Bp-кадра формата H.264, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawH264BFrame : RawH264Frame
{
    public RawH264BFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawH264BFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
