/*
 * Producer side of a data queue that also reports whether it is disposed.
 */
namespace LongTermArchiveService.Archive.DataQueue
{
  public interface IQueueWriter<T>
  {
    void Enqueue(T data);

    bool IsDisposed { get; }
  }
}
