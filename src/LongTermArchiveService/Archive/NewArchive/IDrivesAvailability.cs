/*
 * Tracks drive availability by id, with setters for each state and an optional extra check when
 * querying.
 */
using System;
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IDrivesAvailability
  {
    bool IsDriveAvailable(Guid drive, bool needAdditionalCheck);

    void SetDriveAsUnavailable(Guid drive);

    void SetDriveAsAvailable(Guid drive);
  }
}
