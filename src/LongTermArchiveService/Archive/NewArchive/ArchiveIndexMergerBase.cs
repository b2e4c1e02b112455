/*
 * Tracks small archive indexes and combines the oldest of them into one new index. All access to
 * the list happens under one lock. Indexes that are already big are never tracked, and merged
 * indexes stay tracked until Remove is called for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal abstract class ArchiveIndexMergerBase : IArchiveIndexMerger
	{
		public void Add(ArchiveIndex index)
		{
			lock (_locker) {
				// ArchiveIndex does not override Equals, so duplicates are found by reference, not
				// by content.
				if (_littleIndexes.Contains(index))
					return;
				if (IsBigIndex(index.Files))
					return;

				_littleIndexes.Add(index);
			}
		}

		/// <summary>
		/// Takes the non-empty tracked indexes, sorted by their earliest FirstSaved time, and
		/// appends their files until the count becomes big. It then builds a new index with a fresh
		/// id. At least two non-empty indexes are needed. The outputs are filled even when the
		/// result is false; true means the merged index is big. For example, with the 1000 limit,
		/// oldest-first counts of 400, 300 and 500 stop after the third index at 1200 files.
		/// </summary>
		public bool TryMergeNextIndex(out ArchiveIndex bigIndex, out List<ArchiveIndex> mergedLittleIndexes)
		{
			lock (_locker) {
				bigIndex = null;
				mergedLittleIndexes = new List<ArchiveIndex>();

				var filesForBigIndex = new List<IntPtr>();

				var indexesSortedByTime = _littleIndexes.Where(archiveIndex => archiveIndex.Files.Length > 0).ToList();
				if (indexesSortedByTime.Count <= 1)
					return false;

				indexesSortedByTime.Sort((a, b) => {
					var minTimeA = a.Files.Min(filePtr => File.GetFile(filePtr).FileHeader.FirstSaved.TimeUtc);
					var minTimeB = b.Files.Min(filePtr => File.GetFile(filePtr).FileHeader.FirstSaved.TimeUtc);

					var res = minTimeA.CompareTo(minTimeB);
					return res;
				});

				foreach (var archiveIndex in indexesSortedByTime) {
					filesForBigIndex.AddRange(archiveIndex.Files);
					mergedLittleIndexes.Add(archiveIndex);

					var isBigIndex = IsBigIndex(filesForBigIndex);
					if (isBigIndex)
						break;
				}

				var guidIndex = Guid.NewGuid();
				bigIndex = new ArchiveIndex(
					new IndexInitializer(guidIndex, Guid.Empty), filesForBigIndex.ToArray());

				return IsBigIndex(filesForBigIndex);
			}
		}

		public void Remove(ArchiveIndex index)
		{
			lock (_locker) {
				if (_littleIndexes.Contains(index))
					_littleIndexes.Remove(index);
			}
		}

		protected abstract bool IsBigIndex(IEnumerable<IntPtr> files);

		private readonly List<ArchiveIndex> _littleIndexes = new List<ArchiveIndex>();
		private readonly object _locker = new object();
	}
}
