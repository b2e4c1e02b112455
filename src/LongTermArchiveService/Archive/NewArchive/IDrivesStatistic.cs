/*
 * Adds up the bytes created per drive and can clear the statistics of all drives.
 */
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IDrivesStatistic
  {
    long GetTotalCreatedBytes(Guid driveId);

    void AddCreatedBytes(Guid driveId, long createdBytes);

    void ClearAllStatistics();
  }
}
