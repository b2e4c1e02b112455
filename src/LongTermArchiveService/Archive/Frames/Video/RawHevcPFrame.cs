namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные P-кадра формата H.265 (HEVC), т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawHevcPFrame : RawHevcFrame
{
    public RawHevcPFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawHevcPFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
