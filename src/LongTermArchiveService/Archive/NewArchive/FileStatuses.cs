/*
 * File state: writing and reading, reading only, or waiting for deletion.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal enum FileStatuses
  {
    WritingAndReading = 0,
    Reading = 1,
    WaitingDeletion = 2
  }
}
