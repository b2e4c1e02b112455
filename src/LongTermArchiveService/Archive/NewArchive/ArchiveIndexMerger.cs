/*
 * An index counts as big at 1000 files or more; the base class uses this to reject indexes and to
 * stop merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ArchiveIndexMerger : ArchiveIndexMergerBase
	{
		protected override bool IsBigIndex(IEnumerable<IntPtr> files)
		{
			const long maxCountFilesInIndex = 1000;

			return files.Count() >= maxCountFilesInIndex;
		}
	}
}
