namespace LongTermArchiveService.Archive.Util;

public static class ThreadUtils
{
    /// <summary>
    /// Sleeps for ms milliseconds; 0 or less only yields the thread.
    /// </summary>
    public static void SleepSmart(int ms)
    {
        if (ms <= 0)
        {
            Thread.Yield();
            return;
        }
        Thread.Sleep(ms);
    }
}
