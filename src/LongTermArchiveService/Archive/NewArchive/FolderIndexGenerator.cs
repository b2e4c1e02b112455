/*
 * Writes a folder index file listing the ids of the archive files in one folder on one drive, and
 * deletes such indexes through the drive. Saving builds the index from the drive's file list for
 * the folder's source, archive type, media type and thinning layer. It then serializes the index
 * into a buffer of exactly ToBytesLength bytes and writes it in one call.
 */
using System;
using System.IO;
using System.Linq;
using LongTermArchiveService.Archive.Archiving.Helpers;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class FolderIndexGenerator : IFolderIndexGenerator
    {
        private readonly IStorageDrive _drive;

        internal FolderIndexGenerator(IStorageDrive drive)
        {
            if (drive == null)
            {
                throw new ArgumentNullException(nameof(drive));
            }

            _drive = drive;
        }

        /// <summary>
        /// Returns false when an index already exists or the write fails. Returns true when the
        /// index is written or when the folder holds no files.
        /// </summary>
        public bool TrySaveFolderIndex(FolderIndexInitializer folderIndexInitializer)
        {
            try
            {
                if (System.IO.File.Exists(StorageDriveHddUtils.GetFullName(folderIndexInitializer, _drive.StorageDriveInfo.StoragePath)))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If the existence check itself throws, the error is logged and saving continues
                // as if no index existed.
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not check for the existing index for the folder.");
            }


            FolderIndex folderIndex = CreateFolderIndex(folderIndexInitializer);

            // НЕ Сохраняем индексы для пустых папок
            if (folderIndex.FileIds.Length == 0)
            {
                // Returns true, the same result as a completed write.
                return true;
            }

            try
            {
                using (IWriteStream writeStream = _drive.CreateWriteStream(folderIndex.FolderIndexInitializer, folderIndex.ToBytesLength))
                {
                    byte[] data = new byte[folderIndex.ToBytesLength]; 
                    BytesConvertingUtils.ToBytes(folderIndex, data, 0);
                    writeStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, $"Failed to save the index for a folder with archive files to disk.");
                return false;
            }
            return true;
        }

        public bool TryDeleteFolderIndex(FolderIndexInitializer folderIndexInitializer)
        {
            return _drive.TryDeleteFolderIndex(folderIndexInitializer);
        }

        private FolderIndex CreateFolderIndex(FolderIndexInitializer folderIndexInitializer)
        {
            MediaDescription mediaDesc = folderIndexInitializer.Description.MediaDescription;
            var files = _drive.GetFiles(mediaDesc.SrcId, mediaDesc.ArchiveType, 
                                        new MediaTypeWithThinningLayer(mediaDesc.MediaType, folderIndexInitializer.Description.ThinningLayer), folderIndexInitializer.FolderId);

            return new FolderIndex(files.ToArray(), folderIndexInitializer);
        }
    }
}
