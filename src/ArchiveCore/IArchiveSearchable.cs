using LongTermArchiveService.Archive.NewArchive;
using System;

namespace ArchiveCore
{
  internal interface IArchiveSearchable
  {
    /// <summary>
    /// Search by date
    /// </summary>
    ArchiveMatch Find(DateTime startGeneration, SearchTypes searchType);
    /// <summary>
    /// Search by pattern
    /// </summary>
    ArchiveMatch Find(ArchiveItem readRecord);
    /// <summary>
    /// Searches using the given record as the key for owner or key matching.
    /// </summary>
    ArchiveMatch FindByOwner(ArchiveItem readRecord);
    ArchiveMatch FindByKey(ArchiveItem readRecord);
  }
}
