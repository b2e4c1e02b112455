/*
 * Consumer side of a data queue: single or bulk dequeue, either immediately, within a millisecond
 * timeout, or handing back a wait handle to block on. It can also post data notifications through
 * a synchronization context.
 */
using System.Collections.Generic;
using System.Threading;

namespace LongTermArchiveService.Archive.DataQueue
{
  public interface IQueueReader<T>
  {
    T Dequeue();

    T Dequeue(int millisecondTimeout);

    T Dequeue(out WaitHandle waitHandle);

    List<T> DequeueAll();

    List<T> DequeueAll(int millisecondTimeout);

    List<T> DequeueAll(out WaitHandle waitHandle);

    void SetNotifyData(SynchronizationContext context, SendOrPostCallback handler, bool onlyWhenEmpty);

    WaitHandle GetWaitHandle();

    bool HasData { get; }

    string GroupName { get; set; }

    bool IsClientServerQueue { get; set; }

    void Dispose();
  }
}
