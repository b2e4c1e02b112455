/*
 * Builds a brand-new archive file for writing. It chains the file to the previous one when there
 * is one, picks a folder, and creates a header whose first and last saved points both sit at the
 * first frame time and position 0. It then registers the native file with status WritingAndReading
 * and gives the keeper empty links before returning the file with its pointer.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal static class FileCompiler
    {
        public static FileWithPtr CompileNewFile(FileCreateInfoWithSize info,
            StorageDriveInfo storageDriveInfo,
            FolderCreateController folderCreateController,
            IFilesKeeper filesKeeper)
        {
            //если создается 1 файл вообще, то файл создается без предыдущего. И это валидное поведение

            bool isPrevFileNotEmpty = info.FileCreateInfo.PrevFile != null;
            // The new file's own id is the previous header's NextFileId, so the previous file's
            // forward link resolves to this file. prevFolderId holds the previous file's FileId
            // and goes into the header. With no previous file, both are fresh Guids.
            Guid prevFileId = isPrevFileNotEmpty ? info.FileCreateInfo.PrevFile.File.FileHeader.NextFileId : Guid.NewGuid();
            Guid prevFolderId = isPrevFileNotEmpty ? info.FileCreateInfo.PrevFile.File.FileInitializer.FileId : Guid.NewGuid();
            // A fresh NextFileId is reserved now, so the file that follows can take it as its own
            // id.
            Guid newNextFileId = Guid.NewGuid();

            var time = info.FileCreateInfo.FileCreationInfo.FirstFrameTimeInFile;
            FileHeader newFileHeader = new FileHeader(new TimePositionPair(time, 0), new TimePositionPair(time, 0),
                info.FileSize, prevFolderId, newNextFileId, info.FileCreateInfo.DeepnessInfo);
            var newFolderId = folderCreateController.GetLastOrGenerateNewFolderId(info.FileCreateInfo.ForceCreateNewFolder);
            FileInitializer newFileInitializer = new FileInitializer(info.FileCreateInfo.FileCreationInfo.MediaDescriptionInternal, storageDriveInfo.DriveId,
                newFolderId, prevFileId);
            // Links start empty, with no independent points and no fragments.
            FileLinks newFileLinks = new FileLinks(new TimePositionPair[0], new RecordFragmentInternal[0]);
            var ptr = File.CreateFile(newFileInitializer, FileStatuses.WritingAndReading, newFileHeader);
            filesKeeper.SetFileLinks(ptr, newFileLinks);
            return new FileWithPtr(File.GetFile(ptr), ptr);
        }
    }
}
