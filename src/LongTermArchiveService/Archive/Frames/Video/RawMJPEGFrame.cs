namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные формата Mjpeg, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawMJPEGFrame : RawVideoFrame
{
    /// <summary>
    /// Serialized by field name. It is false unless set, and true in RawNMJPEGFrame.
    /// </summary>
    private bool _isNMjpegFrame;

    public bool IsNMjpegFrame
    {
        get { return _isNMjpegFrame; }
        set { _isNMjpegFrame = value; }
    }

    public RawMJPEGFrame()
    { }
    public RawMJPEGFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
