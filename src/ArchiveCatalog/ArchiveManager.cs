/*
 * Manages archive files and per-drive sessions kept in a shared ArchiveDatabase. RegisterArchive
 * prepares the drive's base directory and its files subfolder, then adds a session for that drive.
 * OpenOrCreateArchive looks that session up by id, builds an ArchiveFileWriter in the same
 * subfolder and registers it under this manager's ArchiveId. DeleteArchive removes a registered
 * file from the database and deletes it. A session must therefore be registered before any file
 * can be opened or created against it. Directory and file-open errors are caught, logged and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using Serilog;
using System.Collections.Concurrent;
using LongTermArchiveService.Archive.NewArchive;
using System.ServiceModel;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Util;
using System.IO;

namespace ArchiveCatalog
{
    public class ArchiveManager
    {
        public readonly Guid ArchiveId;

        public ArchiveFile CurrentFile;

        /// <summary>
        /// Returns false without touching disk when no session matches databaseId; otherwise the
        /// writer is registered only if every step that sets result to false succeeded.
        /// </summary>
        public bool OpenOrCreateArchive(string fileName, Guid archiveId, Guid databaseId, bool create, bool attached, long? fileSize, ArchiveFileHeader archiveFileHeader)
        {
            ArchiveSession2 session;
            if(!database.TryGetSession(databaseId, out session)){
                return false;
            }
            {
                var result = true;
                {
                    // Starts from the session's file size limit; only the open path replaces it,
                    // with the caller's size or the real file length.
                    var sz = session.GetMaxFileSize();
                    if(!create){
                        if(!fileSize.HasValue){
                            try
                            {
                                // Opened read-only with FileShare.ReadWrite so the length can be
                                // read while another writer has the file open; any failure here
                                // aborts the whole call.
                                using (FileStream fileStream = new FileStream(Path.Combine(Path.Combine(session.DriveConfig.ArchiveBaseDirectory, FilesFolderName), fileName), System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                                {
                                    sz = fileStream.Length;
                                }
                            }
                            catch (Exception ex)
                            {
                                ArchiveLog.LogError(ex, "");
                                return false;
                            }
                        }else
                        {
                            sz = fileSize.Value;
                        }
                    }
                    var fs = new ArchiveFileWriter(archiveId, fileName, Path.Combine(session.DriveConfig.ArchiveBaseDirectory, FilesFolderName), sz, attached);
                    if(create){
                        // The "N" format prints the id as 32 hex digits without hyphens, matching
                        // how the file is named in the directory.
                        ArchiveLog.GetLogger("ArchiveActions").LoggingInformation(string.Format("Trying to create a new archive file {0}", Path.Combine(fs.GetDirectory(), fs.GetId().ToString("N"))));
                        fs.Header = new ArchiveFileHeader(archiveId, session.DriveConfig.ArchiveLogicDriveId);
                        // A new file's header starts its write position at 1024*1024 = 1048576
                        // bytes, past the reserved prefix region.
                        fs.Header.FilePosition = (long)1024*1024;
                        fs.Header.DbId = session.DriveConfig.CurId;
                        // The auxiliary file is written only after the prefix succeeds; a prefix
                        // failure skips it and leaves the file unregistered.
                        if(!fs.WritePrefix()){
                            ArchiveLog.GetLogger("ArchiveActions").LoggingInformation(string.Format("Could not create a new archive file {0} - Error when writing the prefix.", Path.Combine(fs.GetDirectory(), fs.GetId().ToString("N"))));
                            result = false;
                        }else if(!fs.WriteAuxiliaryFile(true)){
                            ArchiveLog.GetLogger("ArchiveActions").LoggingInformation(string.Format("Could not create a new archive file {0} - Error writing an auxiliary file.", Path.Combine(fs.GetDirectory(), fs.GetId().ToString("N"))));
                            result = false;
                        }
                        if (result)
                        {
                            ArchiveLog.GetLogger("ArchiveActions").LoggingInformation(string.Format("Successfully created a new archive file {0}", Path.Combine(fs.GetDirectory(), fs.GetId().ToString("N"))));
                        }
                    }else if(archiveFileHeader == null){
                        // For an existing file, a missing or unreadable auxiliary file is
                        // rewritten; result turns false only when both the read and the rewrite
                        // fail. If the file does not exist, this check is skipped.
                        if(fs.FileExists() && !fs.ReadAuxiliaryFile() && !fs.WriteAuxiliaryFile(true)){
                            result = false;
                        }
                        // Runs even when result is already false, since the header load is not
                        // tied to the auxiliary-file outcome.
                        fs.LoadHeader(true);
                    }else{
                        // A caller-supplied header is trusted as-is and marked loaded, so no
                        // header is read from disk.
                        fs.Header = archiveFileHeader;
                        fs.HeaderLoaded = true;
                    }
                    if (result)
                    {
                        // Registered under the manager's own ArchiveId field, not the archiveId
                        // argument given to the writer.
                        database.AddArchiveFile(ArchiveId, fs);
                    }
                }
                return result;
            }
        }

        public bool DeleteArchive(Guid archiveFileId, Guid databaseId)
        {
            var result = true;
            bool flag = false;
            // The file is looked up globally by its id, but removal from the database is keyed by
            // both databaseId and archiveFileId.
            ArchiveFile db = database.GetArchiveFile(archiveFileId);
            if (db == null)
            {
                flag = false;
            }
            else
            {
                database.RemoveArchiveFile(databaseId, archiveFileId);
                db.Delete();

                flag = true;
            }
            // Both checks test the same flag, so a failed lookup logs both messages and returns
            // false; a found file always returns true.
            if (!flag)
            {
                ArchiveLog.LogMessage("Failed to delete the archive file: " + archiveFileId.ToString());
                result = false;
            }
            if (!flag)
            {
                ArchiveLog.LogMessage("Failed to delete tables associated with the database file: " + archiveFileId.ToString());
                result = false;
            }
            return result;
        }

        public bool RegisterArchive(LongTermArchiveService.Archive.Archiving.ArchiveLogicDriveConfig logicDriveConfig, long driveMaxSize, long maxFileSize, bool createFiles, bool attached, bool isPictures)
        {
            try
            {
                // A null or empty base directory skips all directory work here and below, and the
                // session is still registered.
                if (!string.IsNullOrEmpty(logicDriveConfig.ArchiveBaseDirectory) && !Directory.Exists(logicDriveConfig.ArchiveBaseDirectory) && Directory.CreateDirectory(logicDriveConfig.ArchiveBaseDirectory) == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                ArchiveLog.LogError(ex, "Error when creating a directory for storing archive files.");
                return false;
            }
            // With createFiles set, an existing files subfolder is wiped before recording so the
            // drive starts empty.
            if (createFiles)
            {
                try
                {
                    if (!string.IsNullOrEmpty(logicDriveConfig.ArchiveBaseDirectory) && Directory.Exists(Path.Combine(logicDriveConfig.ArchiveBaseDirectory, FilesFolderName)))
                    {
                        DirectoryHelper.TryDeleteDirectoryWithFiles(Path.Combine(logicDriveConfig.ArchiveBaseDirectory, FilesFolderName));
                    }
                }
                catch (Exception exception)
                {
                    // A failed wipe is only logged; registration continues and the subfolder is
                    // reused.
                    ArchiveLog.LogError(exception, "Error deleting a directory for storing archive files (deletion before recording to this directory).");
                }
            }
            try
            {
                if (!string.IsNullOrEmpty(logicDriveConfig.ArchiveBaseDirectory) && !Directory.Exists(Path.Combine(logicDriveConfig.ArchiveBaseDirectory, FilesFolderName)) && Directory.CreateDirectory(Path.Combine(logicDriveConfig.ArchiveBaseDirectory, FilesFolderName)) == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception exception2)
            {
                ArchiveLog.LogError(exception2, "Error when creating a directory for storing archive files.");
                return false;
            }
            // The isPictures flag picks the Pictures archive type over Episodes; the remaining
            // values go to the session constructor in its parameter order.
            ArchiveSession2 databaseLogic = new ArchiveSession2(logicDriveConfig, driveMaxSize, maxFileSize, attached, isPictures ? ArchiveTypes.Pictures : ArchiveTypes.Episodes);
            this.database.AddSession(databaseLogic);
            return true;
        }

        private int counter = 0;

        private Dictionary<Guid, int> counters = new Dictionary<Guid, int>();

        /// <summary>
        /// Shared store of sessions and archive files; every public method here reads or changes
        /// it.
        /// </summary>
        private ArchiveDatabase database;

        public ArchiveManager(Guid archiveId, ArchiveDatabase database)
        {
            this.ArchiveId = archiveId;
            this.database = database;
        }

        public volatile bool IsDisposed = false;

        /// <summary>
        /// Subfolder under each drive's base directory holding archive files; RegisterArchive and
        /// OpenOrCreateArchive must agree on it.
        /// </summary>
        public static string FilesFolderName = "files";

        public static string MediaFolderName = "media";

        /// <summary>
        /// Volatile so a value set by another thread is seen by later reads.
        /// </summary>
        public volatile int RetentionDays = 3650;
    }

}
