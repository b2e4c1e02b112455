/*
 * Outcome of reading a file: success, end of file, a read error, or dependencies needed.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal enum FileReadingStatuses
  {
    Success = 0,
    ReachEndOfFile = 1,
    ReadErrorOccured = 2,
    NeedDependens = 3
  }
}
