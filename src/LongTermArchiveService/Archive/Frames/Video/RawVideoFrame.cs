namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные видео-кадра, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawVideoFrame : RawFrame { }
