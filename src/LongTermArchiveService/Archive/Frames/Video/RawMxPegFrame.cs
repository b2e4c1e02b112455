namespace LongTermArchiveService.Archive.Frames.Video;

/// <summary>
/// Класс описывающий "сырые" данные кадра формата MX PEG, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawMxPegFrame : RawVideoFrame { }
