/*
 * Two checks used while picking files for deletion. One flags a file whose status is anything but
 * reading. The other tests whether the file's drive id matches any given storage drive. Each check
 * logs the file when it fails.
 */
namespace LongTermArchiveService.Archive.NewArchive;

internal static class FileWithPtrUtils
{
    internal static bool IsFileWritingOrWaitingDeletion(FileWithPtr fileWithPtr)
    {
        if (File.GetFile(fileWithPtr.IntPtr).FileStatus != FileStatuses.Reading)
        {
            FilesDeletingDebugUtils.LogFileWithPtrInfo(fileWithPtr, "file writing or waiting deletion");
            return true;
        }

        return false;
    }

    internal static bool IsFileFromStorageDrive(FileWithPtr fileWithPtr, List<IStorageDrive> storageDrives)
    {
        var result = storageDrives.Any(storageDrive =>
            (fileWithPtr.File.FileInitializer.DriveId == storageDrive.StorageDriveInfo.DriveId));
        if (!result)
        {
            FilesDeletingDebugUtils.LogFileWithPtrInfo(fileWithPtr, "no storage drive for file");
        }

        return result;
    }
}
