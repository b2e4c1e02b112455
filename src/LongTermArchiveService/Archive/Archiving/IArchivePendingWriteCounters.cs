/*
 * Pending write totals in frames and megabytes that can be compared with another set.
 */
namespace LongTermArchiveService.Archive.Archiving
{
  public interface IArchivePendingWriteCounters
  {
    int WritePendingCount { get; }

    int WritePendingInMbytes { get; }

    bool Greater(IArchivePendingWriteCounters archivePendingWriteCounters);
  }
}
