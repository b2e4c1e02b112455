/*
 * Holds one storage drive's fixed settings: its id, root path, byte limits and write-mode flags.
 * Everything is set once in the constructor through readonly fields. Only the three byte sizes are
 * range-checked.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    [Serializable]
    internal class StorageDriveInfo
    {
        public readonly Guid DriveId;
        public readonly string StoragePath;
        public readonly long KeepFreeBytes;
        public readonly long MaxStorageBytes;
        public readonly long OneFileLengthInBytes;
        public readonly bool EmergencyDrive;
        ///<summary>
        ///Принимает участие в записи с признаком дубликации
        /// </summary>
        public readonly bool DuplicateDrive;
        ///<summary>
        /// Последовательная запись кадров из одного чанка
        /// </summary>
        public readonly int SequentialWriteFramesCount;

        /// <summary>
        /// When the caller does not pass them, the drive is neither emergency nor duplicate and
        /// SequentialWriteFramesCount is 10.
        /// </summary>
        public StorageDriveInfo(
            Guid driveId,
            string storagePath,
            long keepFreeBytes,
            long maxStorageBytes,
            long oneFileLengthInBytes,
            bool emergencyDrive = false,
            bool duplicateDrive = false,
            int sequentialWriteFramesCount = 10)
        {
            // Negative sizes throw, but zero is accepted. StorageContainerUtils.GetProportion
            // returns 0 when the MaxStorageBytes total is zero.
            if (keepFreeBytes < 0) throw new ArgumentOutOfRangeException(nameof(keepFreeBytes));
            if (maxStorageBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxStorageBytes));
            if (oneFileLengthInBytes < 0) throw new ArgumentOutOfRangeException(nameof(oneFileLengthInBytes));

            DriveId = driveId;
            StoragePath = storagePath;
            KeepFreeBytes = keepFreeBytes;
            MaxStorageBytes = maxStorageBytes;
            OneFileLengthInBytes = oneFileLengthInBytes;
            EmergencyDrive = emergencyDrive;
            DuplicateDrive = duplicateDrive;
            SequentialWriteFramesCount = sequentialWriteFramesCount;
        }
    }
}
