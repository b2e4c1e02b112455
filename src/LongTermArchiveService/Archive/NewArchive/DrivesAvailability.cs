/*
 * Tracks drives marked unavailable in a ban list guarded by one lock. Callers either read the list
 * quickly or ask for a fresh probe, which finds the drive among all drives and queries its free
 * space; a failed probe bans the drive again. In read-only mode nothing is ever added to the list,
 * so the quick check always reports a drive as available.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DrivesAvailability : IDrivesAvailability
    {
        private readonly List<Guid> _bannedDrives = new List<Guid>();
        private readonly object _objLocker = new object();
        private readonly List<IStorageDrive> _allDrives;

        private readonly bool _readonlyMode;

        public DrivesAvailability(List<IStorageDrive> allDrives, bool readonlyMode) 
        {
            _allDrives = allDrives;
            _readonlyMode = readonlyMode;
        }

        public bool IsDriveAvailable(Guid drive, bool needAdditionalCheck)
        {
            lock (_objLocker)
            {
                if (!needAdditionalCheck)
                {
                    return !_bannedDrives.Contains(drive);
                }

                // The drive is unbanned before probing, so a drive that passes the check leaves
                // the list and a failing one is added back below.
                if (_bannedDrives.Contains(drive))
                {
                    _bannedDrives.Remove(drive);
                }
                    
                if (!TryCheckDriveAvailability(drive))
                {
                    if (!_readonlyMode)
                    {
                        _bannedDrives.Add(drive);
                    }
                   
                    return false;
                }

                return true;
            }
        }

        public void SetDriveAsUnavailable(Guid drive)
        {
            if (_readonlyMode)
            {
                return;
            }
            
            lock (_objLocker)
            {
                if (!_bannedDrives.Contains(drive))
                {
                    _bannedDrives.Add(drive);
                }
            }
        }

        public void SetDriveAsAvailable(Guid drive)
        {
            lock (_objLocker)
            {
                if (_bannedDrives.Contains(drive))
                {
                    _bannedDrives.Remove(drive);
                }
            }
        }

        private bool TryCheckDriveAvailability(Guid drive)
        {
            // A drive id not among the constructor's drives counts as unavailable. Only the
            // success of the free-space query matters, not the amount.
            IStorageDrive foundedDrive = _allDrives.Find(storageDr => storageDr.StorageDriveInfo.DriveId.Equals(drive));
            if (foundedDrive == null)
            {
                return false;
            }

            if (!foundedDrive.TryGetAvailableSpaceInBytes(out long _))
            {
                return false;
            }

            return true;
        }
    }
}
