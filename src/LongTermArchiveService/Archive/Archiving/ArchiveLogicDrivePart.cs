/*
 * One part of a logic drive held as plain public fields: its id and drive id, optional start and
 * finish times (null when unset), new-archive and not-initialized flags, and a version number, all
 * set by the constructor.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving
{
    [Serializable]
    public class ArchiveLogicDrivePart
    {
        public Guid Id;
        public Guid LogicDriveId;
        public DateTime? StartTime;
        public DateTime? FinishTime;
        public bool IsNewArchive;

        public bool NotInitialized;
        public int DbVersion;

        public ArchiveLogicDrivePart(Guid id, Guid logicDriveId, DateTime? startTime, DateTime? finishTime,
            bool isNewArchive, bool notInitialized, int dbVersion)
        {
            Id = id;
            LogicDriveId = logicDriveId;
            StartTime = startTime;
            FinishTime = finishTime;
            IsNewArchive = isNewArchive;
            NotInitialized = notInitialized;
            DbVersion = dbVersion;
        }
    }
}
