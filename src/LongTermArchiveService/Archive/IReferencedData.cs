using System;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Provides an interface for reference counted data.
  /// </summary>
  public interface IReferencedData : IDisposable
  {
    /// <summary>
    /// Creates another reference to the same data.
    /// </summary>
    IReferencedData CreateReferencedCopy();
  }
}
