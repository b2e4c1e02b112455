using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.Util;

/// <summary>
/// Runs queued actions on its own background threads. An action offered while the queue already
/// holds queueSize actions is dropped, so the caller is never blocked.
/// </summary>
public class AsyncExecutor
{
    private readonly string _name;
    private readonly BlockingCollection<Action> _queue;

    public AsyncExecutor(string name, int threadsCount, int queueSize)
    {
        _name = name;
        _queue = new BlockingCollection<Action>(queueSize);
        for (var i = 0; i < threadsCount; i++)
        {
            new Thread(Work) { IsBackground = true, Name = $"{name} {i}" }.Start();
        }
    }

    public void ExecuteAsync(Action action)
    {
        if (!_queue.TryAdd(action))
        {
            CynobexLogMgr.LogError($"{_name}: the queue is full, the action is dropped.");
        }
    }

    private void Work()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                CynobexLogMgr.LogException(e, $"{_name}: the action failed.");
            }
        }
    }
}
