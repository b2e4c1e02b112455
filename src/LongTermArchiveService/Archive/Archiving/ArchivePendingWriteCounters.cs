/*
 * Holds two pending-write counters, a count and a size in megabytes, that can be compared and
 * added together.
 */
namespace LongTermArchiveService.Archive.Archiving
{
    public class ArchivePendingWriteCounters : IArchivePendingWriteCounters
    {
        public int WritePendingCount { get; private set; }
        public int WritePendingInMbytes { get; private set; }

        public ArchivePendingWriteCounters() : this(writePendingCount:0, writePendingInMbytes:0)
        {
            
        }
        
        public ArchivePendingWriteCounters(int writePendingCount, int writePendingInMbytes)
        {
            this.WritePendingCount = writePendingCount;
            this.WritePendingInMbytes = writePendingInMbytes;
        }

        /// <summary>
        /// True if either counter is larger than the other's. This is not an ordering: (5, 100) and
        /// (10, 50) are each Greater than the other.
        /// </summary>
        public bool Greater(IArchivePendingWriteCounters archivePendingWriteCounters)
        {
            return WritePendingCount > archivePendingWriteCounters.WritePendingCount ||
                   WritePendingInMbytes > archivePendingWriteCounters.WritePendingInMbytes;
        }

        /// <summary>
        /// Adds both of the argument's counters into this instance in place.
        /// </summary>
        public void Add(IArchivePendingWriteCounters archivePendingWriteCounters)
        {
            WritePendingCount = WritePendingCount + archivePendingWriteCounters.WritePendingCount;
            WritePendingInMbytes = WritePendingInMbytes + archivePendingWriteCounters.WritePendingInMbytes;
        }
    }
}
