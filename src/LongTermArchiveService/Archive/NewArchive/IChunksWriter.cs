using LongTermArchiveService.Archive.NewArchive;
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IChunksWriter
  {
    Guid DriveId { get; }

    int GetPendingWriteCount();

    bool IsTerminated { get; }

    /// <summary>
    /// Terminate executing
    /// </summary>
    /// <param name="timeout">timeout out of execution</param>
    /// <returns></returns>
    bool Terminate(int timeout);

    /// <summary>
    /// Following IArchiveWriting, false means the timeout passed before the pending chunks were
    /// written.
    /// </summary>
    bool FlushPendingWriteChunks(int timeout);
  }
}
