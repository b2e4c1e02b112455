/*
 * Queues archive files for deletion and counts their bytes per storage drive. GetFilesForDelete
 * picks one file at a time from the shared per-description caches, layer by layer, until the
 * queued bytes on the requested drives reach the portion: first among files past their minimum
 * archive depth, then among the rest. A picked file is removed from its description cache and
 * queued with its length. DeleteFile later takes it off the queue and subtracts those bytes. The
 * map is read under the caller's lock, each cache under its own lock, and the queue under a
 * private lock.
 */
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive;

internal class FileDeletingList : IFileDeletingList
{
    /// <summary>
    /// Lock owned together with the description map; it is held only while the map's values are
    /// copied.
    /// </summary>
    private readonly object _listLocker;

    //кеш по описанию
    private readonly Dictionary<MediaDescriptionInternal, ICacheForOneDescription> _cacheForDescriptionsMap;

    //Количество байт которые будут удаленные при очередном удалении
    private readonly StorageDriveBytesMap _deleteBytesForDrive = new StorageDriveBytesMap();

    /// <summary>
    /// Files queued but not yet passed to DeleteFile; each entry's length equals what was added to
    /// the per-drive byte map.
    /// </summary>
    private readonly List<FileDeletingInfo> _waitingDeletion = new List<FileDeletingInfo>();

    private FilesCache _filesCache;

    /// <summary>
    /// Guards the waiting queue and the per-drive byte map together.
    /// </summary>
    private readonly object _objLocker = new Object();
    
    public FileDeletingList(Dictionary<MediaDescriptionInternal, ICacheForOneDescription> cacheForDescriptionsMap,
        object listLocker, FilesCache filesCache)
    {
        if (cacheForDescriptionsMap == null)
        {
            throw new ArgumentNullException(nameof(cacheForDescriptionsMap));
        }
        _cacheForDescriptionsMap = cacheForDescriptionsMap;
        _listLocker = listLocker;
        _filesCache = filesCache;
    }

    //Получить список файлов для удаления общим объемом "deletePortionInBytes"
    public List<FileWithPtr> GetFilesForDelete(long deletePortionInBytes, List<IStorageDrive> storageDrives)
    {
        try
        {
            //Сначала по одному удаляем самые старые файлы пока объем равен или превышает необходимый
            for (int thinningLayer = 0; thinningLayer < 3; thinningLayer++)
            {
                // The loop body is empty: each call queues one file, and the loop stops once the
                // queued bytes reach the portion or no further file can be picked for this layer.
                // Bytes queued by earlier calls count too, so with 60 MB waiting and a 100 MB
                // portion only about 40 MB more are selected.
                while (GetTotalBytesForDelete(storageDrives) < deletePortionInBytes &&
                       AddFileWithMinTimeToDeleteList(storageDrives, true, thinningLayer))
                {
                }
            }

            //Удаляем по одному самые старые файлы пока объём равен или превышает необходимый без учета минимальной глубины
            for (int thinningLayer = 0; thinningLayer < 3; thinningLayer++)
            {
                // This pass picks files that have not passed their minimum depth, which includes
                // every file of a description whose minimum depth is zero or less.
                while (GetTotalBytesForDelete(storageDrives) < deletePortionInBytes &&
                       AddFileWithMinTimeToDeleteList(storageDrives, false, thinningLayer))
                {
                }
            }
            var result = new List<FileWithPtr>();
            lock (_objLocker)
            {
                // The result holds every queued file on the given drives, not only the ones added
                // by this call.
                foreach (var info in _waitingDeletion)
                {
                    if (FileWithPtrUtils.IsFileFromStorageDrive(info.File, storageDrives))
                    {
                        result.Add(info.File);
                    }
                }
            }
            return result;
        }
        catch (Exception exc)
        {
            // On failure the caller gets an empty list and deletes nothing this round; files
            // already taken out of their caches stay queued.
            ArchiveLogger.ErrorLog.LogInfoException(exc, "Error receipt of files on deleting.");
            return new List<FileWithPtr>();
        }
    }

    private long GetTotalBytesForDelete(List<IStorageDrive> storageDrives)
    {
        long totalBytes = 0;
        // Drives without an entry in the byte map add nothing.
        foreach (var enumStorageDrive in storageDrives)
        {
            if (_deleteBytesForDrive.TryGetValue(enumStorageDrive, out var driveBytes))
            {
                totalBytes += driveBytes;
            }
        }
        return totalBytes;
    }

    //Удаление файла из течки на удаление
    public void DeleteFile(FileWithPtr deletingFile)
    {
        lock (_objLocker) //Блокируем объект
        { 
            // A file that is not queued, or was already removed, leaves the queue and byte counts
            // unchanged.
            var info = _waitingDeletion.Find(info => info.File.Equals(deletingFile));
            if (info != null)
            {
                _waitingDeletion.Remove(info);
                // The length stored at queue time is subtracted rather than the header being read
                // again, so the drive's count drops by exactly what AddFile added.
                _deleteBytesForDrive.AddBytes(info.DriveInfo, -info.Length);
            }
        }
    }

    //Добавить файл на удаление
    private void AddFile(FileWithPtr deletingFile, IStorageDrive driveInfo)
    {
        lock (_objLocker) //Блокируем объект
        {
            var header = deletingFile.File.FileHeader;
            // The length is recorded once here so that DeleteFile can later subtract the same
            // amount.
            long deletingLength = header.FileLength;
            _deleteBytesForDrive.AddBytes(driveInfo, deletingLength);
            _waitingDeletion.Add(new FileDeletingInfo
            {
                File = deletingFile, Length = deletingLength, DriveInfo = driveInfo
            });
        }
    }

    //Добавить файл из кеша с минимальным временем МедиаРядов для удаления
    private bool AddFileWithMinTimeToDeleteList(List<IStorageDrive> storageDrives,
        bool selectOverFilesExceedMinArhciveDeepness, int thinningLayer)
    {
        List<ICacheForOneDescription> localDescriptionList = new List<ICacheForOneDescription>();
        lock (_listLocker)              
        {
            // The values are copied so that grouping and locking the individual caches happens
            // without holding the list lock.
            localDescriptionList.AddRange(_cacheForDescriptionsMap.Values);
        }
        
        FilesDeletingDebugUtils.LogDescriptions(storageDrives, selectOverFilesExceedMinArhciveDeepness,
            localDescriptionList,
            $"AddFileWithMinTimeToDeleteList ({thinningLayer})");

        // Only groups containing a cache of the current thinning layer are considered.
        var descriptionsGroupByMediaDescription =
            DeletingWithThinningLayerHelper.GetDescriptionsGroupByMediaDescription(localDescriptionList)
                .Where(cacheForOneDescriptions => cacheForOneDescriptions.Any(cacheForOneDescription => 
                    cacheForOneDescription.Description.ThinningLayer == thinningLayer));

        List<ICacheForOneDescription> localDescriptionListForDelete = new List<ICacheForOneDescription>();
        foreach (var cacheForOneDescriptions in descriptionsGroupByMediaDescription)
        {
            if (cacheForOneDescriptions.Any())
            {
                // A group with a single cache has no other layer to depend on, so that cache is a
                // candidate directly.
                if (cacheForOneDescriptions.Count == 1)
                {
                    localDescriptionListForDelete.AddRange(cacheForOneDescriptions);
                    continue;
                }

                // With several layers, only this layer's cache can be a candidate, and only when
                // no lower layer in the group still overlaps its First file.
                var descriptionByThinningLayer =
                    DeletingWithThinningLayerHelper.FindCacheForOneDescriptionWithoutDependencyByThinningLayer(
                        cacheForOneDescriptions,
                        thinningLayer);
                if (descriptionByThinningLayer != null)
                {
                    FilesDeletingDebugUtils.LogDescriptionShort(descriptionByThinningLayer, "fordelete");
                    localDescriptionListForDelete.Add(descriptionByThinningLayer);
                }
            }
        }

        if (!localDescriptionListForDelete.Any())
        {
            return false;
        }

        // Among the candidates, the cache whose first eligible file has the earliest last-saved
        // time is chosen; null means none of them has a file matching the depth mode.
        ICacheForOneDescription cacheForOneDescriptionWithMinimalTime =
            FindCacheForOneDescriptionWithMinimalTime(localDescriptionListForDelete,
                selectOverFilesExceedMinArhciveDeepness, storageDrives);

        if (cacheForOneDescriptionWithMinimalTime == null)
        {
            return false;
        }

        FilesDeletingDebugUtils.LogDescriptionShort(cacheForOneDescriptionWithMinimalTime, "select");
        // Fails when the chosen cache's first eligible file no longer matches the depth mode or
        // its drive is not in the list, which ends the loop for this layer.
        if (!TryGetFileForDeleteFromCacheForOneDescription(cacheForOneDescriptionWithMinimalTime,
                selectOverFilesExceedMinArhciveDeepness, storageDrives,
                out var deletingFile, out var deletingFileDriveInfo))
        {
            return false;
        }

        FilesDeletingDebugUtils.LogDescriptionShort(cacheForOneDescriptionWithMinimalTime, "erase");
        AddFile(deletingFile, deletingFileDriveInfo);
        return true;
    }
    
    //В списке должен быть хотя бы один элемент
    private static ICacheForOneDescription FindCacheForOneDescriptionWithMinimalTime(
        IEnumerable<ICacheForOneDescription> localDescriptionList, bool selectOverFilesExceedMinArhciveDeepness,
        List<IStorageDrive> storageDrives)
    {
        var minimalTime = DateTime.MaxValue;
        ICacheForOneDescription result = null;
        // Only the first file of each cache that is neither being written nor waiting deletion and
        // lies on a requested drive is looked at; the break stops there whether or not that file
        // matches the depth mode.
        foreach (var cacheForOneDescription in localDescriptionList)
        {
            lock (cacheForOneDescription.ObjLocker) //Блокируем объект
            {
                foreach (var fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                {
                    if (FileWithPtrUtils.IsFileWritingOrWaitingDeletion(fileWithPtr) ||  !FileWithPtrUtils.IsFileFromStorageDrive(fileWithPtr, storageDrives))
                    {
                        continue;
                    }
                    var nowTime = DateTime.UtcNow;
                    var fileTime = fileWithPtr.File.FileHeader.LastSaved.TimeUtc;
                    // Example: in the first pass, with a 30-day minimum depth, a file saved 40
                    // days ago matches, while one saved 10 days ago does not and the cache is
                    // passed over.
                    if (selectOverFilesExceedMinArhciveDeepness ==
                        IsFileTimeExceedMinArchiveDeepness(fileTime, nowTime, cacheForOneDescription.DeepnessInfo))
                    {
                        if (fileTime < minimalTime)
                        {
                            minimalTime = fileTime;
                            result = cacheForOneDescription;
                        }
                    }
                    break;
                }
            }
        }
        return result;
    }
    
    private static bool TryGetFileForDeleteFromCacheForOneDescription(ICacheForOneDescription cacheForOneDescription,
        bool selectOverFilesExceedMinArhciveDeepness, List<IStorageDrive> storageDrives, 
        out FileWithPtr deletingFile, out IStorageDrive deletingFileDriveInfo)
    {
        deletingFile = null;
        deletingFileDriveInfo = null;
        lock (cacheForOneDescription.ObjLocker)
        {
            // Looks at the same first eligible file as the search above; if it does not match the
            // depth mode, nothing is taken.
            foreach (var fileWithPtr in cacheForOneDescription.FilesSortedByTime)
            {
                if (FileWithPtrUtils.IsFileWritingOrWaitingDeletion(fileWithPtr) ||!FileWithPtrUtils.IsFileFromStorageDrive(fileWithPtr, storageDrives))
                {
                    continue;
                }
                var nowTime = DateTime.UtcNow;
                if (selectOverFilesExceedMinArhciveDeepness != IsFileTimeExceedMinArchiveDeepness(
                            fileWithPtr.File.FileHeader.LastSaved.TimeUtc, nowTime,
                            cacheForOneDescription.DeepnessInfo))
                {
                    break;
                }

                // The drive object is looked up by the file's drive id so that its bytes are
                // counted against that drive.
                var driveInfo = storageDrives.FirstOrDefault(drive => drive.StorageDriveInfo.DriveId == fileWithPtr.File.FileInitializer.DriveId);
                //Диск из списка
                if (driveInfo == null)
                {
                    return false;
                }

                // The file leaves the description cache here, so later picks in this round move on
                // to the cache's next file.
                cacheForOneDescription.Remove(fileWithPtr);
                deletingFile = fileWithPtr;
                deletingFileDriveInfo = driveInfo;
                return true;
            }
        }
        return false;
    }

    private static bool IsFileTimeExceedMinArchiveDeepness(DateTime fileUtcTime, DateTime nowUtcTime,
        DeepnessInfo deepnessInfo)
    {
        var minArchiveDeepnessInDays = deepnessInfo.MinArchiveDeepnessInDays;
        // A minimum depth of zero or less never counts as exceeded. The comparison is strict, so
        // with 30 days a file exactly 30 days old is not past it, while one 30.5 days old is.
        return minArchiveDeepnessInDays > 0 &&
                (nowUtcTime - fileUtcTime).TotalDays > minArchiveDeepnessInDays;
    }

    /// <summary>
    /// One queued file, stored with the length and drive that were used when its bytes were
    /// counted.
    /// </summary>
    private class FileDeletingInfo
    {
        public FileWithPtr File;

        public long Length;

        public IStorageDrive DriveInfo;
    }
}
