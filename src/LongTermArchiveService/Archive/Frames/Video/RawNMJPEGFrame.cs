namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные формата NMJPEG (FLV), т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawNMJPEGFrame : RawMJPEGFrame
{
    /// <summary>
    /// Both constructors raise the flag. A deserialized frame takes it from the stored field
    /// instead.
    /// </summary>
    public RawNMJPEGFrame()
    {
        IsNMjpegFrame = true;
    }
    public RawNMJPEGFrame(IReferencedBytes undecodedRefData)
    {
        IsNMjpegFrame = true;
        UndecodedRefData = undecodedRefData;
    }
}
