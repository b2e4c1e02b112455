namespace LongTermArchiveService.Archive.Frames.Sound
{
  /// <summary>
  /// Frames types LongTermArchiveService.Archive.Frames.Sound.PCM enum
  /// </summary>
  public enum GBitOrder
  {
    /// <summary>
    /// Direct order of bytes according double words sound
    /// 15 14 13 12|11 10 9 8|7 6 5 4|3 2 1 0|... same with double word
    /// </summary>
    LittleEndian, 
    
    /// <summary>
    /// Back order of bytes according double words sound
    /// 8 9 10 11|12 13 14 15|0 1 2 3|4 5 6 7|... same with double word
    /// </summary>
    BigEndian
  }
}
