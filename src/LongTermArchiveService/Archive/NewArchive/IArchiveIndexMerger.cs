/*
 * Collects indexes and tries to merge small ones into a bigger index, reporting which small
 * indexes were merged.
 */
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IArchiveIndexMerger
  {
    void Add(ArchiveIndex index);

    bool TryMergeNextIndex(out ArchiveIndex bigIndex, out List<ArchiveIndex> mergedLittleIndexes);

    void Remove(ArchiveIndex index);
  }
}
