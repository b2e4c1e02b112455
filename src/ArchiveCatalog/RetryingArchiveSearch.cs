/*
 * Archive search that resolves entries through the provider's index and opens cursors for them
 * through the provider. SearchWithRetry finds the entry for a time and search type, then tries to
 * open it, moving on to the next entry each time opening returns null. SearchNext and
 * SearchPrevious step a single entry and open it without retrying. Fragment and interval queries
 * go straight to the index using this search's key.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;

namespace ArchiveCatalog
{
	internal class RetryingArchiveSearch : ArchiveSearchBase
	{
		private readonly ArchiveProvider archiveProvider;

		public RetryingArchiveSearch(ArchiveKey key, ArchiveProvider provider, bool option = false)
			: base(key, provider.GetSource(), option)
		{
			// The base gets the provider's source; the provider itself is kept for index and
			// cursor calls.
			archiveProvider = provider;
		}

		public override ArchiveCursor SearchWithRetry(DateTime time, SearchTypes searchType)
		{
			ArchiveEntry entry = CreateInitialCursor(time, searchType);
			int tickCount = Environment.TickCount;
			int attempts = 0;
			// Looping continues while under 60 seconds have passed or fewer than 3 attempts were
			// made, so at least three entries are tried even after the minute; a null entry ends
			// it early.
			while (Environment.TickCount - tickCount < 60000 || attempts < 3)
			{
				attempts++;
				if (entry == null)
				{
					return null;
				}
				ArchiveCursor result = FetchPage(entry);
				if (result != null)
				{
					return result;
				}
				entry = GetNextCursor(entry);
			}
			return null;
		}

		public override ArchiveCursor SearchNext(ArchiveEntry entry)
		{
			ArchiveEntry next = GetNextCursor(entry);
			if (next == null)
			{
				return null;
			}
			return FetchPage(next);
		}

		public override ArchiveCursor SearchPrevious(ArchiveEntry entry)
		{
			ArchiveEntry previous = GetPreviousCursor(entry);
			if (previous == null)
			{
				return null;
			}
			return FetchPage(previous);
		}

		protected override ArchiveEntry CreateInitialCursor(DateTime time, SearchTypes searchType)
		{
			return archiveProvider.GetIndex().FindEntry(GetKey(), time, searchType);
		}

		public override ArchiveEntry GetNextCursor(ArchiveEntry entry)
		{
			return archiveProvider.GetIndex().GetNextEntry(entry);
		}

		public override ArchiveEntry GetPreviousCursor(ArchiveEntry entry)
		{
			return archiveProvider.GetIndex().GetPreviousEntry(entry);
		}

		public override ArchiveCursor FetchPage(ArchiveEntry entry)
		{
			return archiveProvider.OpenCursor(entry);
		}

		public override List<RecordFragment> GetFragments(DateTime time)
		{
			return archiveProvider.GetIndex().GetFragments(GetKey(), time);
		}

		public override List<ArchiveDateTimeInterval> GetIntervals(DateTime from, DateTime to)
		{
			return archiveProvider.GetIndex().GetIntervals(GetKey(), from, to);
		}
	}
}
