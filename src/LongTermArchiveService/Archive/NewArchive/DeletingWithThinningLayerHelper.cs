
/*
 * Decides which caches of one media description may give up files when that description exists in
 * several thinning layers. Caches are grouped by media description and ordered by minimum archive
 * depth. A layer is offered for deletion only when no lower layer of its group still holds data
 * reaching back to the end of that layer's First file.
 */
namespace LongTermArchiveService.Archive.NewArchive;

internal static class DeletingWithThinningLayerHelper
{
    public static IEnumerable<List<ICacheForOneDescription>> GetDescriptionsGroupByMediaDescription(
        IEnumerable<ICacheForOneDescription> localDescriptionList)
    {
        var result = localDescriptionList.GroupBy(cacheForOneDescription => cacheForOneDescription.Description.MediaDescription)
            .Select(cacheForOneDescriptions => cacheForOneDescriptions.ToList()).ToList();
        // Each group is sorted by ascending minimum depth, so its last element has the group's
        // largest minimum depth; the groups are then ordered by that largest value.
        result.ForEach(cacheForOneDescriptions
            => cacheForOneDescriptions.Sort(CompareByMinArchiveDeepnessInDays));
        result.Sort((first,second)
            => CompareByMinArchiveDeepnessInDays(first.Last(), second.Last()));
        return result;
    }

    public static ICacheForOneDescription FindCacheForOneDescriptionWithoutDependencyByThinningLayer(
        List<ICacheForOneDescription> cacheForOneDescriptions, int thinningLayer)
    {
        var cacheForOneDescription = cacheForOneDescriptions.FirstOrDefault(oneDescription => oneDescription.Description.ThinningLayer == thinningLayer);
        if (cacheForOneDescription == null)
        {
            return null;
        }
        // Any non-empty lower layer whose First file starts or ends no later than this layer's
        // First file ends blocks the layer, and null is returned.
        if (cacheForOneDescriptions.Where(description => description.Description.ThinningLayer < thinningLayer)
            .Any(lowerLayer => IsLayerDepededFromLayer(cacheForOneDescription, lowerLayer)))
        {
            return null;
        }
        return cacheForOneDescription;
    }
    
    private static int CompareByMinArchiveDeepnessInDays(ICacheForOneDescription first,
        ICacheForOneDescription second)
    {
        var firstDeepness = first.DeepnessInfo;
        return firstDeepness.MinArchiveDeepnessInDays.CompareTo(second.DeepnessInfo.MinArchiveDeepnessInDays);
    }
    
    private static bool IsLayerDepededFromLayer(ICacheForOneDescription upperLayer, ICacheForOneDescription lowerLayer)
    {
        DateTime lowerStart;
        DateTime lowerEnd;
        // The two caches are locked one after the other, not nested; an empty cache on either side
        // means no dependency.
        lock (lowerLayer.ObjLocker)
        {
            if (lowerLayer.Count == 0)
            {
                return false;
            }
            lowerStart = lowerLayer.First.File.FileHeader.FirstSaved.TimeUtc;
            lowerEnd = lowerLayer.First.File.FileHeader.LastSaved.TimeUtc;
        }
        
        lock (upperLayer.ObjLocker)
        {
            if (upperLayer.Count == 0)
            {
                return false;
            }

            var upperEnd = upperLayer.First.File.FileHeader.LastSaved.TimeUtc;
            // Example: the upper First file ends at 10:00 and the lower First file covers 09:00 to
            // 09:30, so 09:00 <= 10:00 and the upper layer counts as dependent.
            return lowerStart <= upperEnd 
                   || lowerEnd <= upperEnd;
        }
    }
}
