using System;
using System.Collections.Generic;
using System.IO;

using LongTermArchiveService.Archive.Util;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving
{
    public class ArchiveRing
    {
        #region Variable

        /// <summary>
        /// Filepath for DB Files
        /// </summary>
        public static string filePath = "files";
        /// <summary>
        /// The subfolder under each drive's base directory where archive files live is filePath
        /// ("files"), not this one.
        /// </summary>
        public static string MediaPath = "media";

        /// <summary>
        /// Last time the free space on the logical screen was checked.
        /// </summary>
        private int lastFreeSizeCheck;

        /// <summary>
        /// Interval between space checks.
        /// </summary>
        private const int FreeSizeCheckIntervalMs = 5000;

        /// <summary>
        /// The unique identifier of the archive ring.
        /// </summary>
        public readonly Guid Id;

        /// <summary>
        /// The current archive file to which there is writing.
        /// </summary>
        public ArchiveFile currentFile;

        /// <summary>
        /// The maximum size of the archive ring, in days, is defined by the user task
        /// </summary>
        public volatile int MaxArchiveSizeInDays = 10 * 365;

        private FilesInfoRepository filesInfoRepository;

        /// <summary>
        /// Not read or written in this class.
        /// </summary>
        private Dictionary<Guid, int> fileIdToDateTimeSheduleDeleteMap = new Dictionary<Guid, int>();

        // <summary>
        /// the user task can change the number, not the logic of the programs
        /// </summary>
        public volatile bool IsMaxArchiveSizeInDaysChangeable;

        #endregion

        #region Constructor & Init 

        public ArchiveRing(Guid id, FilesInfoRepository fileRepository)
        {
            this.Id = id;
            filesInfoRepository = fileRepository;
        }

        #endregion

        #region FileWork

        /// <summary>
        /// Registers a file of this ring on the given logical drive. With createNew it writes a
        /// fresh prefix and header. Otherwise it takes the length from fileLen or from the disk,
        /// and the header from fHeader or from the file itself. The file is added to the repository
        /// only on success.
        /// </summary>
        public bool AddArchiveFile(string fileName, Guid fileId, Guid logicDriveId,
            bool createNew, bool isAllocateFullArchiveFile, long? fileLen, ArchiveFileHeader fHeader)
        {
            ArchiveLogicDrive logicDrive = null;

            if (!filesInfoRepository.TryGetLogicDrive(logicDriveId, out logicDrive))
            {
                return false;
            }

            // isSuccessAdd starts true, so the following check always passes; only the creation or
            // header steps below can set it to false.
            bool isSuccessAdd = true;

            if (isSuccessAdd)
            {
                // New files get the drive's configured length, while existing files use their
                // actual size, so files that are shorter or truncated are kept as they are.
                long fileLength = logicDrive.FileLength;

                if (createNew == false)
                {
                    if (fileLen.HasValue == false)
                    {
                        // Изза возможных ошибок у БД - поенимаем размерзаписанного фала с диска.
                        try
                        {
                            using (FileStream fs = new System.IO.FileStream(Path.Combine(Path.Combine(logicDrive.archiveLogicDriveConfig.ArchiveBaseDirectory, filePath), fileName), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                            {
                                fileLength = fs.Length;
                            }
                        }

                        catch (Exception ex)
                        {
                            CynobexLogMgr.LogException(ex, "");
                            return false;
                        }
                    }
                    else
                    {
                        fileLength = fileLen.Value;
                    }
                }

                var afile = new ArchiveHddFile(fileId, fileName, Path.Combine(logicDrive.archiveLogicDriveConfig.ArchiveBaseDirectory, filePath), fileLength, isAllocateFullArchiveFile);

                if (createNew)
                {
                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(string.Format("Trying to create a new archive file {0}", Path.Combine(afile.FilePath, afile.Id.ToString("N"))));
                    afile.FileHeader = new ArchiveFileHeader(fileId, logicDrive.archiveLogicDriveConfig.ArchiveLogicDriveId);
                    // Data starts 1 MB into the file, which leaves room for the prefix and the
                    // header written at the start.
                    afile.FileHeader.FilePosition = 1024 * 1024; //+1 mb для записи заголовка;
                    afile.FileHeader.DbId = logicDrive.archiveLogicDriveConfig.CurId;

                    if (!afile.WriteFilePrefixHeader())
                    {
                        CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(string.Format("Could not create a new archive file {0} - Error when writing the prefix.", Path.Combine(afile.FilePath, afile.Id.ToString("N"))));
                        isSuccessAdd = false;
                    }
                    else
                    {
                        if (!afile.WriteFileHeader(true))
                        {
                            CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(string.Format("Could not create a new archive file {0} - Error writing an auxiliary file.", Path.Combine(afile.FilePath, afile.Id.ToString("N"))));
                            isSuccessAdd = false;
                        }
                    }
                    // This message is logged even when one of the writes above failed.
                    CynobexLogMgr.GetLogger("ArchiveActions").LogInfo(string.Format("Successfully created a new archive file {0}", Path.Combine(afile.FilePath, afile.Id.ToString("N"))));
                }
                else
                {
                    // Если нет хидера то нужно начитать его с диска в файл - данная ситуация может иметь место если сгорел диск с вспомогательными файлами или во временном состоянии было переустановлена ОС  - в таких случаях не будет вспомогательных файлов
                    if (fHeader == null)
                    {
                        // The header is rebuilt from the file only if the in-file header checks as
                        // valid. Because ReadFileHeader returns false, the side files are then
                        // rewritten.
                        if (afile.IsCorrectFileHeader())
                        {
                            if (!afile.ReadFileHeader() && afile.FileHeader != null)
                            {
                                if (!afile.WriteFileHeader(true))
                                {
                                    isSuccessAdd = false;
                                }
                            }
                        }

                        // A file that fails the check, or whose side files are both unreadable,
                        // has no header and is refused.
                        if (afile.FileHeader == null)
                        {
                            isSuccessAdd = false;
                        }

                        // The reader opened for checking is closed so no idle handle is left open
                        // per file.
                        afile.CloseReader(true);
                    }
                    else
                    {
                        afile.FileHeader = fHeader;
                        // The supplied header is trusted without reading the disk.
                        afile.isCheckedFileHeaderOnCorrect = true;
                    }
                }

                if (isSuccessAdd)
                {
                    filesInfoRepository.AddFile(this.Id, afile);
                }
            }

            return isSuccessAdd;
        }

        /// <summary>
        /// Deleting an archive file from disk
        /// </summary>
        /// <param name="fileId">The unique file ID</param>
        /// <param name="ringId">Unique ring id</param>
        public bool TryDeleteArchiveFile(Guid fileId, Guid ringId)
        {
            bool isDone = true;

            bool isSuccessDelete = false;

            ArchiveFile archiveFile = filesInfoRepository.GetFile(fileId);

            if (archiveFile == null)
            {
                isSuccessDelete = false;
            }
            else
            {
                filesInfoRepository.DeleteFile(ringId, fileId);

                archiveFile.Delete();

                // После успешного удаления
                isSuccessDelete = true;
            }

            // Удаление проиндексированных таблиц
            {
                // Both messages come from the same flag, so an unknown id logs two errors.
                if (!isSuccessDelete)
                {
                    CynobexLogMgr.LogError("Failed to delete the archive file: " + fileId);
                    isDone = false;
                }

                if (!isSuccessDelete)
                {
                    CynobexLogMgr.LogError("Failed to delete tables associated with the database file: " + fileId);
                    isDone = false;
                }
            }

            return isDone;
        }
        #endregion


        #region Working with multidrives
        /// <summary>
        /// Adding a logical media to a ring
        /// </summary>
        /// <param name="archiveLogicDriveConfig">Unique logical drive id</param>
        /// <param name="minFreeSize">Minimum free space on a logical drive in bytes</param>
        /// <param name="maxArchiveSize">Maximum archive size in days</param>
        /// <param name="createNew">Data mode flag: если true - первоначальное автоматическое создание архива (очистка старго архива),</param>
        /// <param name="enableDatabaseOnDrive"></param>
        public bool AddLogicDriveToRing(ArchiveLogicDriveConfig archiveLogicDriveConfig, long minFreeSize, long maxArchiveSize, bool createNew, bool enableDatabaseOnDrive, bool isDuplicateDrive)
        {
            // If there was no logical folder yet, create it.
            try
            {
                if (string.IsNullOrEmpty(archiveLogicDriveConfig.ArchiveBaseDirectory) == false && Directory.Exists(archiveLogicDriveConfig.ArchiveBaseDirectory) == false)
                {
                    if (Directory.CreateDirectory(archiveLogicDriveConfig.ArchiveBaseDirectory) == null)
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when creating a directory for storing archive files.");
                return false;
            }

            // Сначала удаляем все файлы
            if (createNew)
            {
                try
                {
                    if (string.IsNullOrEmpty(archiveLogicDriveConfig.ArchiveBaseDirectory) == false && Directory.Exists(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, filePath)))
                    {
                        DirectoryHelper.TryDeleteDirectoryWithFiles(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, filePath));
                    }
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "Error deleting a directory for storing archive files (deletion before recording to this directory).");
                }
            }

            try
            {
                if (string.IsNullOrEmpty(archiveLogicDriveConfig.ArchiveBaseDirectory) == false && Directory.Exists(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, filePath)) == false)
                {
                    if (Directory.CreateDirectory(Path.Combine(archiveLogicDriveConfig.ArchiveBaseDirectory, filePath)) == null)
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when creating a directory for storing archive files.");
                return false;
            }

            // Duplicate drives are typed Duplicate, and all others Main.
            var archiveLogicDrive = new ArchiveLogicDrive(archiveLogicDriveConfig, minFreeSize, maxArchiveSize, enableDatabaseOnDrive, archiveTypes: isDuplicateDrive ? ArchiveTypes.Duplicate : ArchiveTypes.Main);
            filesInfoRepository.AddLogicDrive(archiveLogicDrive);
            
            return true;
        }

        #endregion
    }

    internal static class FramePartLinkComparer 
    {
        /// <summary>
        /// Orders links by timestmp and then by id, so links sharing a timestamp still get a fixed
        /// order.
        /// </summary>
        public static int Compare(this FramePartLink link1, FramePartLink link2)
        {
            if (link1.timestmp < link2.timestmp)
            {
                return -1;
            }
            if (link1.timestmp == link2.timestmp)
            {
                return link1.id.CompareTo(link2.id);
            }
            return 1;
        }
    }
}
