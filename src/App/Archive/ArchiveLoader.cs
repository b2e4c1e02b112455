/*
 * Builds the in-memory state of one archive drive in two passes and returns the ArchiveSet built
 * over it. LoadFileInitializers first lists every file on the drive into a dictionary.
 * LoadAllIndexes then lazily reads each index file and stores per-file links in filesKeeper.
 * TryLoadIndex matches each index's files against the dictionary and removes every match. The
 * IndexState made in the constructor collects the outcome: matched files, trimmed indexes, indexes
 * with no matching file, and files that no index named. On a writable drive LoadArchive then
 * deletes the unmatched indexes and builds an ArchiveIndexesRepairer before merging starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace App.Archive
{
    class ArchiveLoader : IArchiveLoader
    {
        #region Fields

        private readonly IFolderIndexGenerator folderIndexGenerator;

        private readonly ArchiveLayer storageDrive;

        /// <summary>
        /// Result of the load pass; its FileOnIndexesMap and LoadedIndexes also go to the
        /// ArchiveSet in the constructor, and the whole state goes to the repairer.
        /// </summary>
        private readonly IndexState indexState;

        private readonly ArchiveSet archiveSet;

        /// <summary>
        /// The same PurgeIntervals instance is passed to the ArchiveSet and to the repairer, so
        /// both work from these four values.
        /// </summary>
        private readonly PurgeIntervals purgeIntervals = new PurgeIntervals(new List<double> { 30, 90, 365, 730 });
        private readonly IFilesKeeper filesKeeper;
        /// <summary>
        /// Passed to every OperationLog this class creates and to the repairer.
        /// </summary>
        private readonly bool encrypt;

        #endregion

        public ArchiveLoader(ArchiveLayer storageDrive, IFolderIndexGenerator folderIndexGenerator, IFilesKeeper filesKeeper, ICacheManager cacheManager, bool encrypt)
        {
            if (storageDrive == null)
            {
                throw new ArgumentNullException("storageDrive");
            }

            if (folderIndexGenerator == null)
            {
                throw new ArgumentNullException("folderIndexGenerator");
            }

            if (filesKeeper == null)
            {
                throw new ArgumentNullException("filesKeeper");
            }

            this.storageDrive = storageDrive;
            this.folderIndexGenerator = folderIndexGenerator;
            this.filesKeeper = filesKeeper;
            this.encrypt = encrypt;
            this.indexState = new IndexState();
            // The ArchiveSet is created before anything is loaded; LoadData fills the maps it is
            // given afterwards.
            this.archiveSet = new ArchiveIndexGenerator(this.storageDrive, folderIndexGenerator, new ArchiveIndexesHolder(this.indexState.FileOnIndexesMap, this.indexState.LoadedIndexes), this.filesKeeper, cacheManager, this.purgeIntervals);
        }

        /// <summary>
        /// Пройтись по всем архивам и сохранить их в память.
        /// </summary>
        public ArchiveSet LoadArchive(ICacheManager cacheManager, out List<System.IntPtr> addedFiles, out ArchiveIndexesRepairer archiveMaintenance)
        {
            // Out parameters must be set on every path; this one stays null when the drive is
            // read-only.
            archiveMaintenance = null;

            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);

            MemoryCleaner.CollectGarbage();
            log.Start(string.Format("Start downloading archive on the way {0}.", storageDrive.StorageDriveInfo().StoragePath));

            //загрузка данных
            LoadData(cacheManager);

            // Maintenance is only built, and orphaned indexes only deleted, when ReadonlyMode()
            // returns false; the same check is made twice, so both steps follow one answer.
            if (!storageDrive.ReadonlyMode())
            {
                RemoveIndexesWithoutFiles();
            }

            if (storageDrive.ReadonlyMode() == false)
            {
                archiveMaintenance = new ArchiveIndexesRepairer(indexState, folderIndexGenerator, storageDrive, archiveSet, purgeIntervals, encrypt);
            }

            // Pointers of matched files, added in TryLoadIndex when a file's index list first
            // reaches one entry.
            addedFiles = indexState.LoadedFiles;

            archiveSet.StartMergeIndex();

            log.Stop($"Finish load archive from {storageDrive.StorageDriveInfo().StoragePath}. Was load {addedFiles.Count} files.");
            MemoryCleaner.CollectGarbage();

            return archiveSet;
        }

        /// <summary>
        /// Удаление индексов без файлов
        /// </summary>
        private void RemoveIndexesWithoutFiles()
        {
            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);
            log.Start("Start deleting indexes without files.");

            int removedCount = 0;

            // A failed deletion is only left out of removedCount; for example, 4 orphan indexes
            // with 3 successful deletions log as 4 count and 3 removes.
            foreach (ArchiveIndex index in indexState.IndexesWithoutFiles)
            {
                if (storageDrive.TryDeleteArchiveIndex(index.IndexInitializer))
                {
                    removedCount++;
                }
            }

            log.Stop($"Finish remove indexes (without files). Was indexes {indexState.IndexesWithoutFiles.Count} count, was removes {removedCount} indexes.");
        }

        /// <summary>
        /// Загрузить файлы в оперативку
        /// </summary>
        private void LoadData(ICacheManager cacheManager)
        {
            MemoryCleaner.CollectGarbage();
            //заполнение файлами
            FileInitializerDictionary<IFileInitializer> loadedFileInitializersMap = LoadFileInitializers();

            //проход по индексам
            foreach (ArchiveIndex index in LoadAllIndexes())
            {
                // LoadAllIndexes yields each index right after reading it, so its file links are
                // already in filesKeeper when this call fetches them; indexes that fail to read
                // never reach this loop.
                TryLoadIndex(index, loadedFileInitializersMap, cacheManager);
            }

            // Whatever TryLoadIndex did not remove is a file on the drive that no loaded index
            // named.
            foreach (KeyValuePair<FileInitializerInfo, IFileInitializer> pair in loadedFileInitializersMap.GetEnumerator())
            {
                indexState.LoadedFileInitializersWithoutIndexes.Add(pair.Value);
            }

            MemoryCleaner.CollectGarbage();
        }

        /// <summary>
        /// Попытка загрузить индексы в память
        /// /// </summary>
        private void TryLoadIndex(ArchiveIndex index, FileInitializerDictionary<IFileInitializer> loadedFileInitializersMap,
            ICacheManager cacheManager)
        {
            DelayLog timerHelper = new DelayLog(1000);
            var isAddedToIndex = false;
            List<IntPtr> ptrlist = new List<IntPtr>();
            timerHelper.Start("");
            foreach (IntPtr ptr in index.Files())
            {
                File file = File.GetFile(ptr);
                // Every file of the index goes to the cache manager with its stored links, even
                // when the file is not found on the drive below.
                cacheManager.AddFile(new ArchiveFile(file, ptr), filesKeeper.TryGetFileLinks(ptr));
                IFileInitializer fileInitializer = file.FileInitializer;
                
                // A miss means the file is absent from the drive, or an earlier index already
                // claimed it, since matches are removed from the map.
                if (loadedFileInitializersMap.TryGetValue(fileInitializer, out IFileInitializer loadedInitializer))
                {
                    if (!indexState.FileOnIndexesMap.TryGetValue(fileInitializer, out ArchiveIndexesList fileLinks))
                    {
                        fileLinks = default(ArchiveIndexesList);
                    }
                    
                    fileLinks.Add(index);
                    indexState.FileOnIndexesMap.SetValue(fileInitializer, fileLinks);
                    
                    // Only the first index in a file's list records its pointer, so a file is
                    // listed once.
                    if (fileLinks.Count() == 1)
                    {
                        indexState.LoadedFiles.Add(ptr);
                    }
                    
                    loadedFileInitializersMap.TryDeleteValue(fileInitializer);
                    isAddedToIndex = true;
                    ptrlist.Add(ptr);
                }
            }
            
            timerHelper.Stop(string.Format("ArchiveLoader.TryLoadIndex.AddFiles filesCnt={0}", index.Files().Length));
            // Example: an index naming 5 files, 3 of them on the drive, is replaced by a new
            // ArchiveIndex with the same initializer and those 3 pointers; with 0 matches it
            // becomes an orphan, deleted in LoadArchive unless the drive is read-only.
            if (!isAddedToIndex)
            {
                indexState.IndexesWithoutFiles.Add(index);
            }
            else
            {
                ArchiveIndex newIndex = new ArchiveIndex(index.IndexInitializer, ptrlist.ToArray());
                indexState.LoadedIndexes.Add(newIndex);
            }
        }


        /// <summary>
        /// Загрузить файлы в память
        /// </summary>
        private FileInitializerDictionary<IFileInitializer> LoadFileInitializers()
        {
            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);

            MemoryCleaner.CollectGarbage();
            log.Start("Start downloading files.");
            var filesCount = 0;
            // Each FileInitializerInfo is both key and value; a key seen again overwrites its
            // entry, while filesCount still counts it again.
            FileInitializerDictionary<IFileInitializer> storedIndexComponents = new FileInitializerDictionary<IFileInitializer>();
            foreach (Guid sourceId in storageDrive.GetSourceIds())
            {
                foreach (LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType in storageDrive.GetArchiveTypes(sourceId))
                {
                    foreach (MediaTypeWithThinningLayer group in storageDrive.GetMediaTypesWithThinningLayer(sourceId, archiveType))
                    {
                        foreach (Guid folderId in storageDrive.GetFileFolders(sourceId, archiveType, group))
                        {
                            foreach (Guid fileId in storageDrive.GetFiles(sourceId, archiveType, group, folderId))
                            {
                                FrameSource2 frameSource = new FrameSource2(archiveType, group.MediaTypes, sourceId,
                                    group.ThinningLayer);
                                FileInitializerInfo fileInitializer = new FileInitializerInfo(frameSource, storageDrive.StorageDriveInfo().DriveId, folderId, fileId);
                                storedIndexComponents.SetValue(fileInitializer, fileInitializer);
                                filesCount++;
                            }
                        }
                    }
                }
            }
            
            
            log.Stop(string.Format("End of file download.Total {0} Files are loaded.", filesCount));
            MemoryCleaner.CollectGarbage();
            return storedIndexComponents;
        }

        /// <summary>
        /// Получение индексов из папки
        /// </summary>
        private IEnumerable<ArchiveIndex> LoadAllIndexes()
        {
            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);

            MemoryCleaner.CollectGarbage();
            log.Start("Start loading indexes.");

            var indexesCount = 0;
            
            // The body runs lazily: nothing is read until the caller enumerates, and the final
            // collection and log stop run only when enumeration reaches the end.
            foreach (Guid folderId in storageDrive.GetIndexFolders())
            {
                foreach (Guid indexId in storageDrive.GetIndexes(folderId))
                {
                    IndexInitializer indexInitializer = new IndexInitializer(indexId, folderId);
                    // Indexes that fail to load are skipped and not counted.
                    if (TryLoadIndex(indexInitializer, out ArchiveIndex result))
                    {
                        indexesCount++;

                        yield return result;
                    }
                }
            }

            MemoryCleaner.CollectGarbage();
            log.Stop(string.Format("End of loading indexes.Total {0} Indexes are loaded.", indexesCount));
        }

        /// <summary>
        /// Попытка загрузки индекса
        /// /// </summary>
        private bool TryLoadIndex(IndexInitializer indexInitializer, out ArchiveIndex result)
        {
            var timerHelper = new DelayLog(1000);
            timerHelper.Start("");
            result = null;

            try
            {
                using (IReadStream stream = storageDrive.CreateReadStream(indexInitializer))
                {
                    var timerHelperRead = new DelayLog(1000);
                    timerHelperRead.Start("");
                    byte[] bytes = stream.Read((int)stream.Length());
                    timerHelperRead.Stop("TryLoadIndex.streamRead");
                    timerHelperRead.Start("");
                    
                    // Parsing starts at offset 0 and yields the index plus a FileLinks array
                    // parallel to result.Files(): fileLinks[i] belongs to Files()[i].
                    BytesConvertingUtils.ParseArchiveIndexesAndRepairIfNeeded(bytes, 0, storageDrive.StorageDriveInfo().DriveId, out result, out FileLinks[] fileLinks);
                    timerHelperRead.Stop("TryLoadIndex.FromBytes");
                    timerHelperRead.Start("");
                    long sumLinksSize = 0;
                    for (int i = 0; i < result.Files().Length; i++)
                    {
                        IntPtr ptr = result.Files()[i];

                        // Links are stored before the index is yielded so the matching pass can
                        // fetch them; sumLinksSize only feeds the log.
                        filesKeeper.SetFileLinks(ptr, fileLinks[i]);
                        sumLinksSize += fileLinks[i].ToBytesLength();
                    }
                    timerHelperRead.Stop($"TryLoadIndex.SetFileLinks filesCnt={result.Files().Length}, sumLinksSize={sumLinksSize}");
                }
            }
            catch (Exception ex)
            {
                // On any exception the index is logged, passed to TryDeleteArchiveIndex and
                // reported as not loaded; result may already be set by the parser, so only the
                // return value counts.
                AppLogs.ErrorLog.LogInfoException(ex, "Could not load an archive index from the disk.");
                storageDrive.TryDeleteArchiveIndex(indexInitializer);
                return false;
            }

            timerHelper.Stop("TryLoadIndex");
            return true;
        }
    }
}
