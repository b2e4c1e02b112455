/*
 * Marks an event as an open, value 0, or a close, value 1.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal enum EventType
  {
    Open = 0,
    Close = 1
  }
}
