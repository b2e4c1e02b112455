using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Entry point of one storage container: accepts chunks for writing, owns the file cache and
    /// link keeper, and loads or unloads the archive as a whole.
    /// </summary>
    internal interface IStorageContainer
    {
        Guid ContainerId { get; }
        IFilesCache FilesCache { get; }
        IFilesKeeper FilesKeeper { get; }
        IFileReader CreateFileReader(FileWithPtr file);
        /// <summary>
        /// Despite the name it returns void, so callers get no task to await; completion is
        /// observed through FlushPendingWriteChunks.
        /// </summary>
        void WriteAsync (MediaChunk mediaChunk);
        /// <summary>
        /// Returns a bool so callers can tell whether the drive's pending chunks were written
        /// within the timeout.
        /// </summary>
        bool FlushPendingWriteChunks(Guid driveId, int timeout);
        void LoadAchive();
        void UnloadAchive();
        void UpdateDescriptionsFiles();
        IArchivePendingWriteCounters GetPendingWriteCounters();
        void DeleteFilesBySources(IEnumerable<Guid> sourcesIds);

        /// <summary>
        /// Сжимает и переводит файл в закрытое состояние
        /// </summary>
        /// <param name="mediaDescriptionInternal"></param>
        void TryShrinkAndCloseFile(MediaDescriptionInternal mediaDescriptionInternal);

        /// <summary>
        /// Возвращает размер архивных файлов на данном диске в байтах
        /// </summary>
        /// <param name="driveId"></param>
        long GetArchiveSizeOnDriveInBytes(Guid driveId);
    }
}
