namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные кадра формата MPEG4, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawMPEG4Frame : RawVideoFrame { }
