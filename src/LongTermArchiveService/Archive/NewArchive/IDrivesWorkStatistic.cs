/*
 * Records per-drive work statistics: times in low priority, bytes created and the earliest archive
 * time.
 */
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IDrivesWorkStatistic
  {
    void DriveWasInLowPriorityOneTime(Guid driveId);

    void AddCreateBytesOnDrive(Guid driveId, long bytesCreated);

    void SetMinArchiveTimeOnDrive(Guid driveId, DateTime minArchiveTime);
  }
}
