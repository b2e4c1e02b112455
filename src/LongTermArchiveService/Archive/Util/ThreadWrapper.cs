namespace LongTermArchiveService.Archive.Util;

public static class ThreadWrapper
{
    /// <summary>
    /// Starts the work on a named background thread. The work polls the ThreadArgs it is given;
    /// cancelling the returned source ends it.
    /// </summary>
    public static CancellationTokenSource Run(ThreadWorkFunc work, string threadName)
    {
        var cancellation = new CancellationTokenSource();
        var threadArgs = new ThreadArgs(cancellation.Token);
        new Thread(() => work(threadArgs)) { IsBackground = true, Name = threadName }.Start();
        return cancellation;
    }
}
