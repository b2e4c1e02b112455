/*
 * Groups file handles by the drive id in each file's initializer, keeping one MinTimeHolderOnDrive
 * per drive, so callers can ask for the earliest time on a given drive.
 */
namespace LongTermArchiveService.Archive.NewArchive;

internal class MinTimeHolder
{
    public void AddFile(FileWithPtr fileWithPtr)
    {
        var driveId = fileWithPtr.File.FileInitializer.DriveId;
        var minTimeHolderOnDrive = GetOrAddMinTimeHolderOnDrive(driveId);
        minTimeHolderOnDrive.AddFile(fileWithPtr);
    }

    public void Remove(FileWithPtr fileWithPtr)
    {
        var driveId = fileWithPtr.File.FileInitializer.DriveId;
        var minTimeHolderOnDrive = GetOrAddMinTimeHolderOnDrive(driveId);
        minTimeHolderOnDrive.RemoveFile(fileWithPtr);
    }

    public bool TryGetMinTime(Guid driveId, out DateTime minTime)
    {
        return GetOrAddMinTimeHolderOnDrive(driveId).TryGetMinTime(out minTime);
    }

    /// <summary>
    /// Creates and stores an empty holder on first use, so Remove or TryGetMinTime for an unknown
    /// drive also adds an entry; the query then returns false.
    /// </summary>
    private MinTimeHolderOnDrive GetOrAddMinTimeHolderOnDrive(Guid driveId)
    {
        MinTimeHolderOnDrive minTimeHolderOnDrive;
        if (!_driveIdToMinTimeHolder.TryGetValue(driveId, out minTimeHolderOnDrive))
        {
            minTimeHolderOnDrive = new MinTimeHolderOnDrive();
            _driveIdToMinTimeHolder.Add(driveId, minTimeHolderOnDrive);
        }

        return minTimeHolderOnDrive;
    }

    private readonly Dictionary<Guid, MinTimeHolderOnDrive> _driveIdToMinTimeHolder = new();
}
