/*
 * Serializable semaphore settings. The default is disabled, with at most 1000 reads and a 60000 ms
 * timeout.
 */
using System;
using System.Runtime.Serialization;

namespace LongTermArchiveService.Archive.Archiving;

[Serializable]
public class SemaphoreOptions
{
    [OptionalField] 
    public bool Enable;

    [OptionalField] 
    public int MaxReadCount;

    [OptionalField] 
    public int TimeOutMs;

    public static SemaphoreOptions GetDefaultOptions()
    {
        return new SemaphoreOptions {Enable = false, MaxReadCount = 1000, TimeOutMs = 60 * 1000};
    }
}
