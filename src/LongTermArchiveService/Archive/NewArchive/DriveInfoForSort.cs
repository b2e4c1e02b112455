/*
 * Orders drives when choosing where to write. A drive that is not terminated sorts before a
 * terminated one, and one without an overloaded chunk queue sorts before one with it. After that,
 * drives sort by how far their current proportion sits from their target.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DriveInfoForSort : IComparable<DriveInfoForSort>
    {
        public IStorageDrive StorageDrive { get; private set; }
        public double ProportionShouldBe { get; private set; }
        public double ProportionCurrent { get; private set; }
        public bool IsOverloadChunkQueue { get; private set; }
        public bool IsDriveTerminated { get; private set; }

        public DriveInfoForSort(IStorageDrive storageDrive, bool isDriveTerminated,
            double proportionShouldBe, double proportionCurrent, bool isOverloadChunkQueue)
        {
            IsOverloadChunkQueue = isOverloadChunkQueue;
            IsDriveTerminated = isDriveTerminated;
            StorageDrive = storageDrive;
            ProportionShouldBe = proportionShouldBe;
            ProportionCurrent = proportionCurrent;
        }

        public int CompareTo(DriveInfoForSort other)
        {
            // bool.CompareTo puts false before true.
            int compareTerminatedResult = IsDriveTerminated.CompareTo(other.IsDriveTerminated);
            if(compareTerminatedResult != 0)
            {
                return compareTerminatedResult;
            }
            int compareOverloadResult = IsOverloadChunkQueue.CompareTo(other.IsOverloadChunkQueue);
            if (compareOverloadResult != 0)
            {
                return compareOverloadResult;
            }
            // Deviation from the target share. For example, 0.3 current against 0.5 target gives
            // -0.2, which sorts before 0.5 against 0.4 giving 0.1, so the most underfilled drive
            // comes first.
            double proportionCurrent = ProportionCurrent - ProportionShouldBe;
            double otherProportionCurrent = other.ProportionCurrent - other.ProportionShouldBe;

            return proportionCurrent.CompareTo(otherProportionCurrent);
        }
    }
}
