/*
 * Keeps a locked list of archive indexes and merges the oldest of them into one new index once
 * their combined files meet a limit that subclasses define in FitsWithinLimit. Enqueue adds
 * indexes and Remove takes them out. TryDequeue builds the merge but leaves its source indexes in
 * the list, so callers remove them separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ArchiveCatalog
{
  internal abstract class ArchiveIndexCollection : IFrameQueue
  {
    private readonly List<ArchiveIndex> _indexes = new List<ArchiveIndex>();
    private readonly object _syncRoot = new object();

    public void Enqueue(ArchiveIndex archiveIndex) {
      lock ( this._syncRoot )
      {
        if ( this._indexes.Contains(archiveIndex) )
          return;
        // An index whose own files already meet the limit is never stored.
        if ( this.FitsWithinLimit(archiveIndex.Files()) )
          return;
        this._indexes.Add(archiveIndex);
      }
    }

    public bool TryDequeue(out ArchiveIndex mergedIndex , out List<ArchiveIndex> sourceIndexes) {
      lock ( this._syncRoot )
      {
        mergedIndex = null;
        sourceIndexes = new List<ArchiveIndex>();
        List<IntPtr> filePtrs = new List<IntPtr>();
        // Dropping indexes with no files keeps the Min calls in the sort from running on an empty
        // sequence, which would throw.
        List<ArchiveIndex> list = this._indexes.Where(archiveIndex => archiveIndex.Files().Length != 0).ToList();
        if ( list.Count <= 1 )
          return false;
        // Sorts oldest first, by the earliest FirstSaved time among each index's files.
        list.Sort((left , right) => left.Files().Min(filePtr => FileCache.GetFile(filePtr).FileHeader.FirstSaved.TimeUtc()).CompareTo(right.Files().Min(filePtr => FileCache.GetFile(filePtr).FileHeader.FirstSaved.TimeUtc())));
        foreach ( ArchiveIndex archiveIndex in list )
        {
          filePtrs.AddRange(archiveIndex.Files());
          sourceIndexes.Add(archiveIndex);
          if ( this.FitsWithinLimit(filePtrs) )
            break;
        }
        // The merged index is built even when the limit is not reached; the return value tells the
        // caller whether to use it.
        mergedIndex = new ArchiveIndex(new IndexRequest(Guid.NewGuid() , Guid.Empty) , filePtrs.ToArray());
        return this.FitsWithinLimit(filePtrs);
      }
    }

    public void Remove(ArchiveIndex archiveIndex) {
      lock ( this._syncRoot )
      {
        if ( !this._indexes.Contains(archiveIndex) )
          return;
        this._indexes.Remove(archiveIndex);
      }
    }

    protected abstract bool FitsWithinLimit(IEnumerable<IntPtr> filePtrs);
  }
}
