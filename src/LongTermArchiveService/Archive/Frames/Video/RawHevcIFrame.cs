namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные I-кадра формата H.265 (HEVC), т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public class RawHevcIFrame : RawHevcFrame
{
    /// <summary>
    /// Serialized with the frame, unlike the payload. It stays null with the parameterless
    /// constructor.
    /// </summary>
    public byte[] SpecInitData;
    
    public RawHevcIFrame()
    { }
    public RawHevcIFrame(IReferencedBytes refBytes, byte[] specInitData)
    {
        UndecodedRefData = refBytes;
        SpecInitData = specInitData;
    }
}
