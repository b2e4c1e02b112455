/*
 * Merges possibly overlapping time fragments into disjoint spans, then joins spans separated by
 * small gaps; separately merges date intervals that meet on the same calendar day. MergeFragments
 * turns each fragment into an open event and a close event, sorts them, and sweeps with a count of
 * open fragments to build covered spans. JoinCloseFragments then fuses neighbours whose gap is
 * within maxGapSeconds. Every output fragment takes the type of the first input fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;

namespace ArchiveCatalog
{
	internal class FragmentMerger
	{
		public static List<RecordFragment> MergeFragments(List<RecordFragment> fragments, double maxGapSeconds)
		{
			// Empty input falls back to the default type and produces an empty list.
			FragmentTypes fragmentType = fragments.Any() ? fragments.First().FragmentType : default(FragmentTypes);
			return JoinCloseFragments(BuildFragments(CreateEvents(fragments), fragmentType), fragmentType, maxGapSeconds);
		}

		public static List<ArchiveDateTimeInterval> MergeSameDayIntervals(List<ArchiveDateTimeInterval> intervals)
		{
			List<ArchiveDateTimeInterval> list = new List<ArchiveDateTimeInterval>(intervals);
			list.Sort();
			List<ArchiveDateTimeInterval> list2 = new List<ArchiveDateTimeInterval>();
			foreach (ArchiveDateTimeInterval item in list)
			{
				// When the last merged interval ends on the date this one starts, the two combine;
				// e.g. 08:00–10:00 and 14:00–15:00 on one day become 08:00–15:00, with the later
				// item's channel.
				if (list2.Count > 0 && list2.Last().EndArchiveDateTime.Date == item.StartArchiveDateTime.Date)
				{
					ArchiveDateTimeInterval archiveDateTimeInterval = new ArchiveDateTimeInterval(list2.Last().StartArchiveDateTime, (item.EndArchiveDateTime > list2.Last().EndArchiveDateTime) ? item.EndArchiveDateTime : list2.Last().EndArchiveDateTime, item.ChannelId);
					list2.RemoveAt(list2.Count - 1);
					list2.Add(archiveDateTimeInterval);
				}
				else
				{
					list2.Add(item);
				}
			}
			return list2;
		}

		private static List<RecordFragment> JoinCloseFragments(List<RecordFragment> fragments, FragmentTypes fragmentType, double maxGapSeconds)
		{
			List<RecordFragment> list = new List<RecordFragment>();
			foreach (RecordFragment fragment in fragments)
			{
				RecordFragment recordFragment = fragment;
				if (list.Count > 0)
				{
					RecordFragment recordFragment2 = list.Last();
					// Example with maxGapSeconds 2: a span ending 10:00:00 followed by one
					// starting 10:00:01 is joined into one fragment.
					if (Math.Abs((recordFragment2.ToTimeUtc - recordFragment.FromTimeUtc).TotalSeconds) <= maxGapSeconds)
					{
						list.RemoveAt(list.Count - 1);
						recordFragment = new RecordFragment(recordFragment2.FromTimeUtc, recordFragment.ToTimeUtc, fragmentType);
					}
				}
				list.Add(recordFragment);
			}
			return list;
		}

		private static List<RecordFragment> BuildFragments(List<FragmentEvent> events, FragmentTypes fragmentType)
		{
			List<RecordFragment> list = new List<RecordFragment>();
			int openCount = 0;
			RecordFragment recordFragment = new RecordFragment(DateTime.MinValue, DateTime.MinValue, fragmentType);
			bool started = false;
			foreach (FragmentEvent item in events)
			{
				// A zero count means the previous span is complete, so it is stored and this event
				// starts a new one.
				if (openCount == 0)
				{
					if (started)
					{
						list.Add(recordFragment);
					}
					recordFragment = new RecordFragment(item.Time, item.Time, fragmentType);
					started = true;
				}
				// While fragments are open, every event moves the span's end; e.g. [1,5] and [3,8]
				// give events 1,3,5,8, and the span grows to 1–8 before the count returns to zero.
				if (openCount > 0)
				{
					recordFragment = new RecordFragment(recordFragment.FromTimeUtc, item.Time, fragmentType);
				}
				if (item.Type == EventType.Open)
				{
					openCount++;
				}
				else
				{
					openCount--;
				}
			}
			// The last span is added after the loop; with no events, nothing is added.
			if (started)
			{
				list.Add(recordFragment);
			}
			return list;
		}

		private static List<FragmentEvent> CreateEvents(List<RecordFragment> fragments)
		{
			List<FragmentEvent> list = new List<FragmentEvent>();
			foreach (RecordFragment item in fragments)
			{
				DateTime fromTimeUtc = item.FromTimeUtc;
				DateTime toTimeUtc = item.ToTimeUtc;
				// Reversed fragments are swapped so each open event is not later than its close.
				if (fromTimeUtc > toTimeUtc)
				{
					DateTime dateTime = fromTimeUtc;
					fromTimeUtc = toTimeUtc;
					toTimeUtc = dateTime;
				}
				list.Add(new FragmentEvent(fromTimeUtc, EventType.Open));
				list.Add(new FragmentEvent(toTimeUtc, EventType.Close));
			}
			list.Sort();
			return list;
		}
	}
}
