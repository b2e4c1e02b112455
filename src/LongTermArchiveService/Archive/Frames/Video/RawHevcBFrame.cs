namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные B-кадра формата H.265 (HEVC), т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawHevcBFrame : RawHevcFrame
{
    public RawHevcBFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawHevcBFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
