using System;

namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Provides an interface for reference counted data.
  /// </summary>
  /// <typeparam name="T">Type of data.</typeparam>
  public interface IDataReference<out T> :IDisposable
  {
    /// <summary>
    /// Creates another reference to the same data.
    /// </summary>
    IDataReference<T> CreateReferencedCopy();

    /// <summary>
    /// Returns stored data. 
    /// </summary>
    /// <returns></returns>
    T GetData();
  }
}
