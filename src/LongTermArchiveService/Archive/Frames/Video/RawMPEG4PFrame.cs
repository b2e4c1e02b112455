namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные P-кадра формата MPEG4, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawMPEG4PFrame : RawMPEG4Frame
{
    public RawMPEG4PFrame()
    { }
    /// <summary>
    /// Only the payload is set, and this type adds no codec fields.
    /// </summary>
    public RawMPEG4PFrame(IReferencedBytes refBytes)
    {
        UndecodedRefData = refBytes;
    }
}
