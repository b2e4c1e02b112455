/*
 * Bundles a cancellation token with an optional parameter object for a worker thread.
 * IsNotCanceled is the negated cancellation check, convenient as a loop condition.
 */
using System.Threading;

namespace LongTermArchiveService.Archive.Util;

public class ThreadArgs
{
    public readonly CancellationToken CancellationToken;
    public readonly object Parameter;

    /// <summary>
    /// With this constructor, Parameter stays null.
    /// </summary>
    public ThreadArgs(CancellationToken cancellationToken) { CancellationToken = cancellationToken; }

    public ThreadArgs(CancellationToken cancellationToken, object parameter)
    {
        CancellationToken = cancellationToken;
        Parameter = parameter;
    }

    public bool IsNotCanceled => !CancellationToken.IsCancellationRequested;
}
