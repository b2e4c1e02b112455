using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace App.Archive
{
    class ArchiveLoader : XgXuKcPHQ6WkrWki9N9
    {
        #region Fields

        private readonly IFolderIndexGenerator folderIndexGenerator;

        private readonly ArchiveLayer storageDrive;

        private readonly IndexState indexState;

        private readonly ArchiveSet archiveSet;

        /// <summary>
        /// Purge intervals passed on to the archive set and to maintenance.
        /// </summary>
        private readonly PurgeIntervals purgeIntervals = new PurgeIntervals(new List<double> { 30, 90, 365, 730 });
        private readonly IFilesKeeper filesKeeper;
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
            this.archiveSet = new sRyYOdjKsSOCELZiT4N(this.storageDrive, folderIndexGenerator, new zFyTqHjjhCq0byIVxFe(this.indexState.FileOnIndexesMap, this.indexState.LoadedIndexes), this.filesKeeper, cacheManager, this.purgeIntervals);
        }

        /// <summary>
        /// Пройтись по всем архивам и сохранить их в память.
        /// </summary>
        public ArchiveSet LoadArchive(ICacheManager cacheManager, out List<System.IntPtr> addedFiles, out RdbrBIj7lN7sinHxjxf archiveMaintenance)
        {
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
                archiveMaintenance = new RdbrBIj7lN7sinHxjxf(indexState, folderIndexGenerator, storageDrive, archiveSet, purgeIntervals, encrypt);
            }

            // Pointers to files whose links count was exactly one after loading, so each stored
            // file appears once even when several indexes point at it.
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

            // Only indexes in which no file matched a stored file were collected here; each one is
            // removed from the drive, and removedCount counts only the deletions the drive reports
            // as done.
            foreach (c4XWJsjexxa3wCht9he index in indexState.IndexesWithoutFiles)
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
            kiwkEmJ4MTj5N2YrRlB<jXRQry9NpOEeptVTONa> loadedFileInitializersMap = LoadFileInitializers();

            //проход по индексам
            foreach (c4XWJsjexxa3wCht9he index in LoadAllIndexes())
            {
                TryLoadIndex(index, loadedFileInitializersMap, cacheManager);
            }

            // Whatever stays in the map after every index was read is a stored file that no index
            // mentions.
            foreach (KeyValuePair<FileInitializerInfo, jXRQry9NpOEeptVTONa> pair in loadedFileInitializersMap.GetEnumerator())
            {
                indexState.LoadedFileInitializersWithoutIndexes.Add(pair.Value);
            }

            MemoryCleaner.CollectGarbage();
        }

        /// <summary>
        /// Попытка загрузить индексы в память
        /// /// </summary>
        private void TryLoadIndex(c4XWJsjexxa3wCht9he index, kiwkEmJ4MTj5N2YrRlB<jXRQry9NpOEeptVTONa> loadedFileInitializersMap,
            ICacheManager cacheManager)
        {
            RptOKYv0DjIqBMCUnDp timerHelper = new RptOKYv0DjIqBMCUnDp(1000);
            var isAddedToIndex = false;
            List<IntPtr> ptrlist = new List<IntPtr>();
            timerHelper.Start("");
            foreach (IntPtr ptr in index.Files())
            {
                AWd5FoJrA4kGrbKGnUo file = AWd5FoJrA4kGrbKGnUo.GetFile(ptr);
                cacheManager.AddFile(new ArchiveFile(file, ptr), filesKeeper.TryGetFileLinks(ptr));
                jXRQry9NpOEeptVTONa fileInitializer = file.FileInitializer;
                
                // A file counts only if its initializer was found among the files on the drive;
                // pointers to files absent from the drive are dropped from the rebuilt index.
                if (loadedFileInitializersMap.TryGetValue(fileInitializer, out jXRQry9NpOEeptVTONa loadedInitializer))
                {
                    if (!indexState.FileOnIndexesMap.TryGetValue(fileInitializer, out bH8pnQj9sqOX2uwSaf2 fileLinks))
                    {
                        // A default links value stands in when the file has no entry yet, so the
                        // first index to reference it starts its links.
                        fileLinks = default(bH8pnQj9sqOX2uwSaf2);
                    }
                    
                    fileLinks.Add(index);
                    indexState.FileOnIndexesMap.SetValue(fileInitializer, fileLinks);
                    
                    // A count of one means this is the first index to reference the file, so its
                    // pointer is recorded as added only once.
                    if (fileLinks.Count() == 1)
                    {
                        indexState.LoadedFiles.Add(ptr);
                    }
                    
                    // Taking the initializer out of the map marks the file as referenced; what is
                    // left afterwards becomes the unreferenced set.
                    loadedFileInitializersMap.TryDeleteValue(fileInitializer);
                    isAddedToIndex = true;
                    ptrlist.Add(ptr);
                }
            }
            
            timerHelper.Stop(string.Format("ArchiveLoader.TryLoadIndex.AddFiles filesCnt={0}", index.Files().Length));
            // An index with no matching file goes on the list later deleted from the drive;
            // otherwise a new index is built holding only the matched pointers.
            if (!isAddedToIndex)
            {
                indexState.IndexesWithoutFiles.Add(index);
            }
            else
            {
                c4XWJsjexxa3wCht9he newIndex = new c4XWJsjexxa3wCht9he(index.IndexInitializer, ptrlist.ToArray());
                indexState.LoadedIndexes.Add(newIndex);
            }
        }


        /// <summary>
        /// Загрузить файлы в память
        /// </summary>
        private kiwkEmJ4MTj5N2YrRlB<jXRQry9NpOEeptVTONa> LoadFileInitializers()
        {
            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);

            MemoryCleaner.CollectGarbage();
            log.Start("Start downloading files.");
            var filesCount = 0;
            kiwkEmJ4MTj5N2YrRlB<jXRQry9NpOEeptVTONa> storedIndexComponents = new kiwkEmJ4MTj5N2YrRlB<jXRQry9NpOEeptVTONa>();
            // Walks source, archive type, group, folder and file in that order to build one
            // initializer per stored file, keyed by itself.
            foreach (Guid sourceId in storageDrive.GetSourceIds())
            {
                foreach (LongTermArchiveService.Archive.NewArchive.ArchiveTypes archiveType in storageDrive.GetArchiveTypes(sourceId))
                {
                    foreach (xuQSIQY9oo7Brsgyjvi group in storageDrive.GetMediaTypesWithThinningLayer(sourceId, archiveType))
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
        private IEnumerable<c4XWJsjexxa3wCht9he> LoadAllIndexes()
        {
            IOperationLog log = new OperationLog(AppLogs.InfoLog, encrypt);

            MemoryCleaner.CollectGarbage();
            log.Start("Start loading indexes.");

            var indexesCount = 0;
            
            foreach (Guid folderId in storageDrive.GetIndexFolders())
            {
                foreach (Guid indexId in storageDrive.GetIndexes(folderId))
                {
                    bB8kwGPzKS3sYM0NeNp indexInitializer = new bB8kwGPzKS3sYM0NeNp(indexId, folderId);
                    if (TryLoadIndex(indexInitializer, out c4XWJsjexxa3wCht9he result))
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
        private bool TryLoadIndex(bB8kwGPzKS3sYM0NeNp indexInitializer, out c4XWJsjexxa3wCht9he result)
        {
            var timerHelper = new RptOKYv0DjIqBMCUnDp(1000);
            timerHelper.Start("");
            result = null;

            try
            {
                using (tSmwmu7gqqHYtXNWCNH stream = storageDrive.CreateReadStream(indexInitializer))
                {
                    var timerHelperRead = new RptOKYv0DjIqBMCUnDp(1000);
                    timerHelperRead.Start("");
                    // The whole stream is read in one call, so its length is cast to int and must
                    // fit in that range.
                    byte[] bytes = stream.Read((int)stream.Length());
                    timerHelperRead.Stop("TryLoadIndex.streamRead");
                    timerHelperRead.Start("");
                    
                    fQavvxq7NOUA7HeKCRN.ParseArchiveIndexesAndRepairIfNeeded(bytes, 0, storageDrive.StorageDriveInfo().DriveId, out result, out LKPfjOJz6wnP5rB5rX9[] fileLinks);
                    timerHelperRead.Stop("TryLoadIndex.FromBytes");
                    timerHelperRead.Start("");
                    long sumLinksSize = 0;
                    // fileLinks is indexed in step with the result's pointers, so both must come
                    // out of the parse with the same length.
                    for (int i = 0; i < result.Files().Length; i++)
                    {
                        IntPtr ptr = result.Files()[i];

                        filesKeeper.SetFileLinks(ptr, fileLinks[i]);
                        sumLinksSize += fileLinks[i].ToBytesLength();
                    }
                    timerHelperRead.Stop($"TryLoadIndex.SetFileLinks filesCnt={result.Files().Length}, sumLinksSize={sumLinksSize}");
                }
            }
            catch (Exception ex)
            {
                AppLogs.ErrorLog.LogInfoException(ex, "Could not load an archive index from the disk.");
                storageDrive.TryDeleteArchiveIndex(indexInitializer);
                return false;
            }

            timerHelper.Stop("TryLoadIndex");
            return true;
        }
    }
}
