/*
 * Outcomes a frame write can report: success, a dependencies error, or not enough space.
 */
namespace LongTermArchiveService.Archive.Archiving
{
  public enum ArchvieFrameWriteStatus
  {
    Ok,
    DependenciesError,
    NotEnoughSpace,
  }
}
