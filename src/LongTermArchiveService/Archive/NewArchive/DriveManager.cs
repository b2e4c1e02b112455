/*
 * Bundles the services that one storage drive works with and adds two operations on top of them.
 * It hands out one folder-create controller per media description, creating it on first request
 * under a lock. It loads a single file's links by reading that file's index from the drive,
 * parsing it and picking the entry that matches the file. Index generation is stopped through
 * TerminateAndWait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    // индексы активных файлов
    class DriveManager
    {
        private readonly IStorageDrive _storageDrive;
        private readonly IArchiveIndexGenerator _archiveIndexGenerator;
        private readonly ICacheManager _cacheManager;
        private readonly IFolderIndexGenerator _folderIndexGenerator;
        /// <summary>
        /// Controllers are shared per media description, so repeated requests with equal
        /// descriptions, compared by the key type's Equals and GetHashCode, get the same instance.
        /// </summary>
        private readonly Dictionary<MediaDescriptionInternal, FolderCreateController> _descriptionOnFolderCreateControllersMap = 
            new Dictionary<MediaDescriptionInternal, FolderCreateController>();
        private readonly object _dictionaryLocker = new object();

        public DriveManager(
            IStorageDrive storageDrive, IArchiveIndexGenerator archiveIndexGenerator, ICacheManager cachedManager, IFolderIndexGenerator folderIndexGenerator)
        {
            if (storageDrive == null) throw new ArgumentNullException("storageDrive");
            if (archiveIndexGenerator == null) throw new ArgumentNullException("archiveIndexGenerator");
            if (cachedManager == null) throw new ArgumentNullException("cachedManager");
            if (folderIndexGenerator == null) throw new ArgumentNullException("folderIndexGenerator");
            
            _storageDrive = storageDrive;
            _archiveIndexGenerator = archiveIndexGenerator;
            _cacheManager = cachedManager;
            _folderIndexGenerator = folderIndexGenerator;
        }

        public IStorageDrive StorageDrive
        {
            get { return _storageDrive; }
        }

        public IArchiveIndexGenerator ArchiveIndexGenerator
        {
            get { return _archiveIndexGenerator; }
        }

        public ICacheManager CachedManager
        {
            get { return _cacheManager; }
        }

        public IFolderIndexGenerator FolderIndexGenerator
        {
            get { return _folderIndexGenerator; }
        }

        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public FolderCreateController GetFolderCreateController(MediaDescriptionInternal mediaDescription)
        {
            // The check and the add happen under one lock, so two threads asking for a new
            // description cannot both create a controller or corrupt the dictionary.
            lock (_dictionaryLocker)
            {
                if (!_descriptionOnFolderCreateControllersMap.ContainsKey(mediaDescription))
                {
                    _descriptionOnFolderCreateControllersMap.Add(
                        mediaDescription, new FolderCreateController(24, 300));
                }
                return _descriptionOnFolderCreateControllersMap[mediaDescription];
            }
        }

        /// <summary>
        /// Returns null when the file initializer has no index initializer, when the file is not
        /// listed in its index, or when reading or parsing fails; a failure is logged, not thrown.
        /// </summary>
        public FileLinks LoadFileLinks(FileWithPtr fileWithPtr, IConcurentReadLimiter concurentReadLimiter)
        {
            FileLinks resLinks = null;
            IndexInitializer initializer;

            if (_archiveIndexGenerator.TryGetIndexInitializer(
                (IFileInitializer) fileWithPtr.File.FileInitializer, out initializer))
            {
                ArchiveIndex index = null;
                try
                {
                    IPerfLog clientLog = new PerfLog(ArchiveLogger.InfoLog, true);
                    clientLog.Start("Getting started index from disk");
                    byte[] indexIniBytes;
                    using (IReadStream indexStream = _storageDrive.CreateReadStream(initializer))
                        indexIniBytes = indexStream.Read((int)indexStream.Length);

                    FileLinks[] indexLinks;
                    // Parsing yields the index and a links array that runs in step with
                    // index.Files, so the position found below selects from both.
                    BytesConvertingUtils.ParseArchiveIndexesAndRepairIfNeeded(
                        indexIniBytes, 0, _storageDrive.StorageDriveInfo.DriveId, out index, out indexLinks);
                    clientLog.Stop("End of the index boot from the disk");
                    // Files are compared with Equals on the resolved objects, not by pointer,
                    // because the parsed index holds its own pointers.
                    int fileIndex = Array.FindIndex(
                        index.Files, loadedFilePtr => File.GetFile(loadedFilePtr).Equals(File.GetFile(fileWithPtr.IntPtr)));

                    if (fileIndex >= 0)
                        resLinks = indexLinks[fileIndex];
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not load fragments from the disk.");
                }
                finally
                {
                    // The index's file pointers are destroyed whether the lookup succeeded or
                    // threw; index stays null if parsing failed before assigning it.
                    if (index != null)
                    {
                        foreach (IntPtr fileInitializerPtr in index.Files)
                            File.DestroyFile(fileInitializerPtr);
                    }
                }
            }

            return resLinks;
        }

        /// <summary>
        /// Останавливает индексацию. Ждать необходимо предварительно остановив запись новых файлов,
        /// чтобы все файлы в этот момент были проиндексированы.
        /// Если нужно остановить, но не ждать, то можно в waitMs передать 0.
        /// </summary>
        /// <param name="waitMs"></param>
        public void TerminateAndWait(int waitMs)
        {
            _archiveIndexGenerator.TerminateAndWait(waitMs);
        }
    }
}
