namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные P-кадра формата MX PEG, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawMxPegPFrame : RawMxPegFrame
{
    public RawMxPegPFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawMxPegPFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
