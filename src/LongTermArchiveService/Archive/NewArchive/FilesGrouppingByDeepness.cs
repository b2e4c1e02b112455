/*
 * Places files in groups by maximum archive depth in days, using a sorted copy of the thresholds.
 * N thresholds give N + 1 groups, and the last group takes infinite depths as well as any depth
 * above the largest threshold.
 */
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FilesGrouppingByDeepness
    {
        private readonly List<double> _maxGroupDeepnessInDays;

        public FilesGrouppingByDeepness(List<double> maxGroupDeenpessInDays)
        {
            // Copying before sorting leaves the caller's list untouched.
            _maxGroupDeepnessInDays = new List<double>(maxGroupDeenpessInDays);
            _maxGroupDeepnessInDays.Sort();
        }

        public int GroupsCount
        {
            get { return _maxGroupDeepnessInDays.Count + 1; }
        }

        public int GetGroupIndex(IFile file)
        {
            int infinityDeepnessGroupNumber = _maxGroupDeepnessInDays.Count;

            double deepnessInDays = file.FileHeader.DeepnessInfo.MaxArchiveDeepnessInDays;
            if (DeepnessInfo.IsInfinityMaxDeepness(deepnessInDays))
                return infinityDeepnessGroupNumber;

            // Example: with thresholds 7 and 30, a depth of 5 gives group 0, 30 gives group 1, and
            // 45 or an infinite depth gives group 2.
            for (int i = 0; i < _maxGroupDeepnessInDays.Count; i++)
            {
                if (deepnessInDays <= _maxGroupDeepnessInDays[i])
                    return i;
            }

            return infinityDeepnessGroupNumber;
        }
    }
}
