/*
 * Immutable pair telling whether a drive could be reached and how many bytes are free on it.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal class DriveAvailableSpaceResult
    {
        public readonly bool IsDriveAvailable;
        public readonly long BytesAvailable;

        public DriveAvailableSpaceResult(bool isDriveAvailable, long bytesAvailable)
        {
            IsDriveAvailable = isDriveAvailable;
            BytesAvailable = bytesAvailable;
        }
    }
}
