namespace LongTermArchiveService.Archive.Archiving
{
  /// <summary>
  /// Frame part types.
  /// </summary>
  public enum FramePartType
  {
    /// <summary>
    /// Way object
    /// </summary>
    MotionObject,
    /// <summary>
    /// Person&#39;s face
    /// </summary>
    Face,
  }
}
