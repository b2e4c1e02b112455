/*
 * Appends a record fragment, merging it into the last fragment in the list when the gap between
 * them is under a threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FindFragmentsUtils
    {
        public static void AddNewOrUpdateLastFragment(List<RecordFragment> result, RecordFragment newFragment, double mergeFragmentsSecs)
        {
            var fragment = new RecordFragment(newFragment.FromTimeUtc, newFragment.ToTimeUtc, newFragment.FragmentType);
            if (result.Count > 0)
            {
                var prevFragment = result.Last();
                // The gap is taken as an absolute value, so overlaps merge too. With a previous
                // end of 10:00:05, a new start of 10:00:07 and a threshold of 3, the two merge
                // into a fragment from the previous start to the new end, with the new fragment's
                // type.
                if (Math.Abs((prevFragment.ToTimeUtc - newFragment.FromTimeUtc).TotalSeconds) < mergeFragmentsSecs)
                {
                    result.RemoveAt(result.Count - 1);
                    fragment = new RecordFragment(prevFragment.FromTimeUtc, fragment.ToTimeUtc, fragment.FragmentType);
                }
            }
            result.Add(fragment);
        }
    }
}
