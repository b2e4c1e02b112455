using System;

namespace ArchiveCore
{
  internal interface IArchiveStatusTracker
  {
    bool IsRunning();

    /// <summary>
    /// Returns true if found and the amount of occupied space and false if not found.
    /// </summary>
    bool TryGetSize(Guid mediaId, out long occupiedBytes);

    /// <summary>
    /// The parameter is named percentage although the method sets a ratio.
    /// </summary>
    void SetRatio(double percentage);

    /// <summary>
    /// Returns false when no last write time is known for the media.
    /// </summary>
    bool TryGetLastWrite(Guid mediaId, out DateTime time);
  }
}
