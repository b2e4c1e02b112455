/*
 * Orders archive caches and picks a usable thinning layer. GroupCachesByKey buckets caches by
 * media description and sorts the caches in each bucket, and then the buckets, by
 * MinArchiveDeepnessInDays. FindLayer looks in one bucket for a given thinning layer and rejects
 * the cache when IsOlder flags a lower layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Archive
{
    internal static class LayerOrdering
    {
        public static IEnumerable<List<DescriptionCache>> GroupCachesByKey(IEnumerable<DescriptionCache> cacheForOneDescriptions)
        {
            List<List<DescriptionCache>> result = cacheForOneDescriptions
                .GroupBy(cacheForOneDescription => cacheForOneDescription.Description().MediaDescription)
                .Select(cacheForOneDescriptions => cacheForOneDescriptions.ToList())
                .ToList();

            // After this ascending sort, each group's Last element has the largest value, and
            // GroupBy yields no empty groups.
            result.ForEach(cacheForOneDescriptions =>
            {
                cacheForOneDescriptions.Sort(CompareByMaxDeepness);
            });

            // A group whose largest value is 7 days comes before one whose largest is 30.
            result.Sort((first, second) =>
            {
                return CompareByMaxDeepness(first.Last(), second.Last());
            });

            return result;
        }

        public static DescriptionCache FindLayer(List<DescriptionCache> lycache, int index)
        {
            DescriptionCache upper = lycache.FirstOrDefault(oneDescription => oneDescription.Description().ThinningLayer == index);

            if (upper == null)
            {
                return null;
            }

            bool lowerLayerIsOlder = lycache
                .Where(description => description.Description().ThinningLayer < index)
                .Any(lowerLayer => IsOlder(upper, lowerLayer));

            if (lowerLayerIsOlder)
            {
                return null;
            }

            return upper;
        }

        /// <summary>
        /// Compares only the value read from DeepnessInfo, so caches with equal values keep no
        /// defined relative order.
        /// </summary>
        static int CompareByMaxDeepness(DescriptionCache a, DescriptionCache b)
        {
            var aLastFile = a.DeepnessInfo();
            var bLastFile = b.DeepnessInfo();
            return aLastFile.MinArchiveDeepnessInDays.CompareTo(bLastFile.MinArchiveDeepnessInDays);
        }

        static bool IsOlder(DescriptionCache a, DescriptionCache b)
        {
            DateTime bBeginDeep;
            DateTime bEndDeep;

            // The caches are locked one after the other, never nested, and only their first
            // entries are read; an empty cache gives false.
            lock (b.ObjLocker())
            {
                var bCount = b.Count();

                if (bCount == 0)
                {
                    return false;
                }

                bBeginDeep = b.First().File.FileHeader.FirstSaved.TimeUtc();
                bEndDeep = b.First().File.FileHeader.LastSaved.TimeUtc();
            }

            DateTime aEndDeep;

            lock (a.ObjLocker())
            {
                var aCount = a.Count();

                if (aCount == 0)
                {
                    return false;
                }

                aEndDeep = a.First().File.FileHeader.LastSaved.TimeUtc();
            }

            // With a's first file ending at 10:00, b's first file spanning 09:00 to 09:30 gives
            // true, while 10:30 to 11:00 gives false.
            return bBeginDeep <= aEndDeep || bEndDeep <= aEndDeep;
        }
    }
}
