/*
 * Wraps a ConcurrentQueue with a ManualResetEvent so consumers can wait up to a timeout for items.
 * Enqueue sets the event. Dequeue waits on it and resets it only when a dequeue attempt finds
 * nothing.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace LongTermArchiveService.Archive.Archiving
{
  public class NonLockingArchiveFrameQueue<T> where T : class
  {
    private readonly ConcurrentQueue<T> _queue;
    /// <summary>
    /// Starts unsignaled and stays signaled after any enqueue until a dequeue comes up empty.
    /// </summary>
    private readonly ManualResetEvent _wh = new ManualResetEvent(false);

    public NonLockingArchiveFrameQueue()
    {
      _queue = new ConcurrentQueue<T>();
    }

    /// <summary>
    /// Getting the number of elements in the queue
    /// </summary>
    public int Count { get { return _queue.Count; } }

    /// <summary>
    /// There are elements in the queue
    /// </summary>
    public bool HasData
    {
        get
        {
            return ! _queue.IsEmpty;
        }
    }
    /// <summary>
    /// Queue element(s)
    /// </summary>
    /// <param name="archiveFrame"></param>
    public void Enqueue(T archiveFrame)
    {
      // Null items are dropped, so a null from Dequeue always means no item was taken.
      if (archiveFrame == null)
        return;
      _queue.Enqueue(archiveFrame);
      _wh.Set();
    }

    public T Dequeue(int timeout)
    {
      if (!_wh.WaitOne(timeout))
      {
        // If the wait times out while items are present, the event is signaled again and an item
        // is still taken.
        if (_queue.IsEmpty)
          return null;
        _wh.Set();
      }
      T result;
      if (!_queue.TryDequeue(out result))
      {
        result = null;
        _wh.Reset();
      }
      return result;
    }

    /// <summary>
    /// A zero timeout returns at once, either with an item or with null.
    /// </summary>
    public T Dequeue()
    { return Dequeue(0); }
  }

}
