/*
 * Describes a generic source that yields T items singly, in batches, or together with a
 * WaitHandle. It can also post a callback through a SynchronizationContext. Callers can toggle,
 * label and reset the source.
 */
using System.Threading;

namespace ArchiveCore
{
  /// <summary>
  /// Media interface
  /// </summary>
  public interface IMedia<T>
  {
    T Read();

    T Read(int length);

    T Read(out WaitHandle waitHandle);

    System.Collections.Generic.List<T> ReadMany();

    System.Collections.Generic.List<T> ReadMany(int chunkLength);

    System.Collections.Generic.List<T> ReadMany(out WaitHandle waitHandle);

    void Post(SynchronizationContext synchronizationContext, SendOrPostCallback sendOrPostCallback, bool isSqlMedia);

    /// <summary>
    /// Get wait handle
    /// </summary>
    WaitHandle GetWaitHandle();

    bool AlwaysReconnect { get; }

    string Label { get; set; }

    bool IsEnabled { get; set; }

    void Reset();
  }
}
