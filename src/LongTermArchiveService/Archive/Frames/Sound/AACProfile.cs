using System;

namespace LongTermArchiveService.Archive.Frames.Sound
{
  /// <summary>
  /// MAIN is 1, so LC, SSR and LTP are 2, 3 and 4.
  /// </summary>
  [Serializable]
  public enum AACProfile
  {
    /// <summary>
    /// The main
    /// </summary>
    MAIN = 1,
    /// <summary>
    /// Low complexity, LC
    /// </summary>
    LC,
    SSR,
    LTP
  }
}
