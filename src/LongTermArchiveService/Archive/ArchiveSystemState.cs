/*
 * Lists the three states the archive system can report: stopped, working or undefined.
 */
namespace LongTermArchiveService.Archive
{
  public enum ArchiveSystemState
  {
    Stopped,
    Working,
    Undefined,
  }
}
