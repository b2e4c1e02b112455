namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные I-кадра формата MX PEG, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawMxPegIFrame : RawMxPegFrame
{
    public RawMxPegIFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawMxPegIFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
