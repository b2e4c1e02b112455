namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные кадра формата H.265 (HEVC), т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawHevcFrame : RawVideoFrame { }
