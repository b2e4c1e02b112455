using System.Collections.Generic;

namespace ArchiveCatalog
{
    /// <summary>
    /// This class makes sure we know how many bytes are theoretically available on the drive. However, we can never get
    /// it exactly right, to do so, we would for example need to lock the Windows explorer. Though, it should be very
    /// close to the real value.
    /// </summary>
    internal class DriveUsageTracker
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Values are running sums of the changes passed in, starting from the first change
        /// recorded for a drive, not a measured capacity.
        /// </summary>
        private readonly Dictionary<StorageDrive, long> usage = new Dictionary<StorageDrive, long>();

        /// <summary>
        /// Changes the available space in bytes.
        /// </summary>
        public void AddUsage(StorageDrive storageDrive, long changeInAvailableSpace)
        {
            lock (syncRoot)
            {
                // A null drive is ignored so callers can pass an unresolved drive without a check.
                if (storageDrive == null)
                {
                    return;
                }

                if (usage.ContainsKey(storageDrive))
                {
                    usage[storageDrive] += changeInAvailableSpace;
                }
                else
                {
                    usage.Add(storageDrive, changeInAvailableSpace);
                }
            }
        }

        /// <summary>
        /// Allows to lock the available space lock so that this change may not be accessed by other threads
        /// </summary>
        public Dictionary<StorageDrive, long>.Enumerator GetUsageEnumerator()
        {
            lock (syncRoot)
            {
                // The enumerator walks a copy taken under the lock, so a concurrent AddUsage
                // does not invalidate it.
                return new Dictionary<StorageDrive, long>(usage, usage.Comparer).GetEnumerator();
            }
        }

        /// <summary>
        /// Gets the available space in bytes.
        /// </summary>
        public bool TryGetUsage(StorageDrive storageDriveInfo, out long availableSpaceInBytes)
        {
            lock (syncRoot)
            {
                return usage.TryGetValue(storageDriveInfo, out availableSpaceInBytes);
            }
        }
    }
}
