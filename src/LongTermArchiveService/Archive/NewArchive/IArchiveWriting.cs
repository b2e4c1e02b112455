using LongTermArchiveService.Archive.NewArchive;
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  /// <summary>
  /// Provides methods for writing archive ates.
  /// </summary>
  public interface IArchiveWriting
  {
    /// <summary>
    /// Write media chunk asyncronously in a specified medium.
    /// </summary>
    /// <param name="mediaChunk">The state of the media.</param>
    void WriteAsync(MediaChunk mediaChunk);

    /// <summary>
    /// Waits for all remaining frames in the queue for record and write it to disk, and then return true if it is completed, and false if it is completed after n seconds time is out.
    /// </summary>
    /// <param name="driveId">driveId.</param>
    /// <param name="timeout">Timeout.</param>
    /// <returns></returns>
    bool FlushPendingWriteChunks(Guid driveId, int timeout);
  }
}
