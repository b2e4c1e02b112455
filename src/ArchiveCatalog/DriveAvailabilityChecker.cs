using System;
using System.Collections.Generic;

namespace ArchiveCatalog
{
    /// <summary>
    /// Filters out interesting storage drives based on a list of known storage drives.
    /// </summary>
    internal class DriveAvailabilityChecker : IDriveAvailability
    {
        private readonly object syncRoot = new object();
        private readonly List<StorageDrive> storageDrives;
        private readonly List<Guid> pendingDriveIds = new List<Guid>();
        private readonly bool selectAllDrives;

        /// <summary>
        /// Inits the class. If selectAllDrives is true, all available drives are selected UNLESS they are explicitly turned off.
        /// If selectAllDrives is false, no drive is selected UNLESS they are explicitly turned on.
        /// </summary>
        public DriveAvailabilityChecker(List<StorageDrive> knownStorageDrives, bool selectAll)
        {
            storageDrives = knownStorageDrives;
            selectAllDrives = selectAll;
        }

        /// <summary>
        /// Gets if the storage drive with the specified GUID should be selected. This function also removes it from the
        /// StorageDrivesToRemoveAfterRestart list.
        /// </summary>
        public bool TryClaim(Guid drivePartitionId, bool isTurnedOn)
        {
            lock (syncRoot)
            {
                // A turned-on drive leaves the pending list first, then is kept only if it is
                // found and reports its free space.
                if (isTurnedOn)
                {
                    if (pendingDriveIds.Contains(drivePartitionId))
                    {
                        // If the storage drive is reconnected, it doesn't need to be removed after restart.
                        pendingDriveIds.Remove(drivePartitionId);
                    }

                    // Check if the drive is connected
                    if (!IsDriveConnected(drivePartitionId))
                    {
                        // If the drive is not connected, we need to remove it after restarting the service, only
                        // if the drive is newly turned off.
                        if (!selectAllDrives)
                        {
                            // Only when drives are opt-in is an unreachable turned-on drive queued
                            // for removal after restart.
                            pendingDriveIds.Add(drivePartitionId);
                        }

                        return false;
                    }

                    return true;
                }
                else
                {
                    // A turned-off drive counts as selected unless it is pending removal.
                    return !pendingDriveIds.Contains(drivePartitionId);
                }
            }
        }

        /// <summary>
        /// Adds a storage drive that has to be removed in case all storage drives are selected.
        /// </summary>
        public void MarkPending(Guid drivePartitionId)
        {
            // When every drive is selected, nothing is ever queued, so this call does nothing.
            if (selectAllDrives)
            {
                return;
            }

            lock (syncRoot)
            {
                if (!pendingDriveIds.Contains(drivePartitionId))
                {
                    pendingDriveIds.Add(drivePartitionId);
                }
            }
        }

        /// <summary>
        /// Removes a storage drive that has to be removed in case all storage drives are selected.
        /// </summary>
        public void ReleasePending(Guid drivePartitionId)
        {
            lock (syncRoot)
            {
                if (pendingDriveIds.Contains(drivePartitionId))
                {
                    pendingDriveIds.Remove(drivePartitionId);
                }
            }
        }

        private bool IsDriveConnected(Guid newStorageDrivePartitionId)
        {
            // A drive is matched by the DriveId returned from its StorageDriveInfo call; an unknown id
            // counts as not connected.
            StorageDrive storageDrive = storageDrives.Find(drive => drive.StorageDriveInfo().DriveId.Equals(newStorageDrivePartitionId));
            if (storageDrive == null)
            {
                return false;
            }

            // Try to get the available storage capacity
            return storageDrive.TryGetAvailableSpaceInBytes(out _);
        }
    }
}
