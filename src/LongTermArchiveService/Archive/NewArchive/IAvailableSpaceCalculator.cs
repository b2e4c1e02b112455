/*
 * Keeps stored byte totals per drive and computes the free space available on a drive for a new
 * file of a given size.
 */
using LongTermArchiveService.Archive.NewArchive;
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IAvailableSpaceCalculator
  {
    DriveAvailableSpaceResult CalculateTotalAvailableFreeSpace(IStorageDrive drive, long fileSize);

    bool IsFreeSpaceAvailable();

    long GetArchiveSizeOnDriveInBytes(Guid driveId);

    void AddStorageBytes(Guid driveId, long bytesCount);

    void DelStorageBytes(Guid driveId, long bytesCount);
  }
}
