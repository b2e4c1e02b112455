/*
 * Frees space on drives through an external archive, either for one drive reporting deleted bytes
 * or by a maximum deepness in days. It also reports the earliest archive time on a drive.
 */
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IExternalArchiveFreeSpaceCleaner
  {
    bool CanFreeSpace();
    
    bool TryFreeSpace(Guid driveId, out long deletedBytes);

    void DeleteFilesByMaxDeepness(double maxDeepnessInDays);

    bool TryGetMinArchiveTime(Guid driveId, out DateTime result);
  }
}
