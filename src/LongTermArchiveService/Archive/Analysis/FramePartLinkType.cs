using System;

namespace LongTermArchiveService.Archive.Analysis
{
  /// <summary>
  /// Frame part link types.
  /// </summary>
  [Serializable]
  public enum FramePartLinkType
  {
    /// <summary>
    /// Way object
    /// </summary>
    MotionObject,
    /// <summary>
    /// Person&#39;s face
    /// </summary>
    Face,
    /// <summary>
    /// Custom object
    /// </summary>
    CustomObject
  }
}
