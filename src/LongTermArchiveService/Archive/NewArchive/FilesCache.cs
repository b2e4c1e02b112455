/*
 * Keeps an in-memory index of archive files, split into one cache per media description, and
 * answers lookup, navigation, fragment and deletion queries against it. A dictionary maps each
 * description to its cache; the dictionary is guarded by ObjLocker and each cache by its own
 * ObjLocker. Most methods look up or copy caches under the map lock, release it, and then take the
 * per-cache lock. Methods that hold both locks take the map lock first. Deletion selection either
 * goes through the shared FileDeletingList or removes the oldest files from caches whose source
 * deepness has reached the configured maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive.Archiving.Helpers;

namespace LongTermArchiveService.Archive.NewArchive
{
    [KostilBigFileTestIgnore]
    internal class FilesCache : IFilesCache
    {
        #region fields
        /// <summary>
        /// Passed to every CacheForOneDescription created in InternalAddFile.
        /// </summary>
        protected readonly IMediaDescriptionsInfo MediaDescriptionsInfo;
        /// <summary>
        /// Guards CacheForOneDescriptionMap. It is also handed to FileDeletingList, so that object
        /// and this class serialize on the same lock.
        /// </summary>
        protected readonly object ObjLocker = new object();
        private readonly IFileDeletingList _fileDeletingList;
        private readonly IDrivesAvailability _drivesAvailability;
        /// <summary>
        /// Holds one cache per description key. The dictionary's contents are read or changed only
        /// under ObjLocker, and a cache's contents only under that cache's own ObjLocker.
        /// </summary>
        internal readonly Dictionary<MediaDescriptionInternal, ICacheForOneDescription> CacheForOneDescriptionMap;
        /// <summary>
        /// When set, each added or deleted file writes a line with its id, the cache's minimum
        /// deepness and the file count to the debug log.
        /// </summary>
        public bool LogDebugInfo { get; set; }

        protected readonly IFilesKeeper FilesKeeper;
        private readonly IArchiveDeepnessMaxHoleResolver _archiveDeepnessMaxHoleResolver;
        #endregion

        public FilesCache(IMediaDescriptionsInfo mediaDescriptionsInfo,
                          IDrivesAvailability drivesAvailabilty,
                          IFilesKeeper filesKeeper,
                          IArchiveDeepnessMaxHoleResolver archiveDeepnessMaxHoleResolver)
        {
            if (mediaDescriptionsInfo == null)
            {
                throw new ArgumentNullException("mediaDescriptionsInfo");
            }

            if (drivesAvailabilty == null)
            {
                throw new ArgumentNullException("drivesAvailabilty");
            }

            CacheForOneDescriptionMap = new Dictionary<MediaDescriptionInternal, ICacheForOneDescription>();
            // The deleting list gets the same map and lock object, so its selection works on the
            // same state as this class.
            _fileDeletingList = new FileDeletingList(CacheForOneDescriptionMap, ObjLocker, this);
            _drivesAvailability = drivesAvailabilty;
            FilesKeeper = filesKeeper;
            _archiveDeepnessMaxHoleResolver = archiveDeepnessMaxHoleResolver;
            MediaDescriptionsInfo = mediaDescriptionsInfo;
        }

        /// <summary>
        /// Returns null when no cache exists for the description. Otherwise it returns whatever the
        /// cache holds as its last saved file, read under the cache's lock.
        /// </summary>
        public FileWithPtr TryGetLastFile(MediaDescriptionInternal mediaDescription)
        {
            DelayLog delayLog = new DelayLog(1500);

            ICacheForOneDescription cacheForOneDescription;
            delayLog.Start("");
            // The map lock is held only long enough to look up the cache and is released before
            // the per-description lock is taken. Methods that hold both locks always take the map
            // lock first.
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(mediaDescription, out cacheForOneDescription))
                    return null;
            }
            delayLog.Stop("TryGetLastFile Step 1");

            delayLog.Start("");
            lock (cacheForOneDescription.ObjLocker)
            {
                delayLog.Stop("TryGetLastFile Step 2");
                return cacheForOneDescription.LastSavedFile;
            }
        }

        /// <summary>
        /// Delegates the selection entirely to the shared deleting list and only measures how long
        /// the call takes.
        /// </summary>
        public List<FileWithPtr> GetFilesForDelete(long deletePortionInBytes, List<IStorageDrive> storageDrives)
        {
            DelayLog delayLog = new DelayLog(1500);
            delayLog.Start("");
            List<FileWithPtr> result = _fileDeletingList.GetFilesForDelete(deletePortionInBytes, storageDrives);
            delayLog.Stop("FilesCache.GetFilesForDelete");
            return result;
        }

        /// <summary>
        /// Holds the map lock for the whole removal, so no other caller can look up this
        /// description's cache between the deleting-list update and the cache update. The file's
        /// description must already be a key, because the Dictionary indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        public void DeleteFile(FileWithPtr fileWithPtr)
        {
            lock (ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");
                _fileDeletingList.DeleteFile(fileWithPtr);
                delayLog.Stop("FilesCache.DeleteFile");
                var cacheForOneDescription = CacheForOneDescriptionMap[fileWithPtr.File.FileInitializer.Description];
                lock (cacheForOneDescription.ObjLocker)
                {
                    cacheForOneDescription.Remove(fileWithPtr);

                    if (LogDebugInfo)
                    {
                        var message = string.Format("Delete {0}, Depness={1:F1}, TotalFiles={2}, File LiveTime={3:f1}",
                            fileWithPtr.File.FileInitializer.FileId,
                            cacheForOneDescription.DeepnessInfo.MinArchiveDeepnessInDays,
                            cacheForOneDescription.Count,
                            (DateTime.UtcNow - fileWithPtr.File.FileHeader.LastSaved.TimeUtc).TotalDays);
                        ArchiveLogger.DebugLog.LogInfo(message);
                    }
                }
            }
        }

        public void AddFile(FileWithPtr fileWithPtr)
        {
            InternalAddFile(fileWithPtr);
        }

        /// <summary>
        /// A file whose description has no cache is ignored without error. Otherwise the size delta
        /// is applied to that cache under its own lock.
        /// </summary>
        public void ChangeFileSize(FileWithPtr fileWithPtr, long changedBytes)
        {
            ICacheForOneDescription correspondingCacheForDescription;
            lock (ObjLocker)
            {
                var description = fileWithPtr.File.FileInitializer.Description;
                if (!CacheForOneDescriptionMap.TryGetValue(description, out correspondingCacheForDescription))
                    return;
            }
            lock (correspondingCacheForDescription.ObjLocker)
            {
                correspondingCacheForDescription.ChangeFileSize(fileWithPtr, changedBytes);
            }
        }

        #region infomation about files

        /// <summary>
        /// Callers may hold the map lock or not, and this method takes only the per-cache lock,
        /// which keeps the map-then-cache order.
        /// </summary>
        private void AddWriteFile(FileWithPtr fileWithPtr, ICacheForOneDescription cacheForOneDescription)
        {
            lock (cacheForOneDescription.ObjLocker)
            {
                cacheForOneDescription.AddFile(fileWithPtr);

                if (LogDebugInfo)
                {
                    var message = string.Format("Add {0}, Depness={1:F1}, TotalFiles={2}",
                        fileWithPtr.File.FileInitializer.FileId,
                        cacheForOneDescription.DeepnessInfo.MinArchiveDeepnessInDays,
                        cacheForOneDescription.Count);
                    ArchiveLogger.DebugLog.LogInfo(message);
                }
            }
        }

        #endregion

        #region Finding
        /// <summary>
        /// Walks the cache in its reversed order. The first file that suits the search as an exact
        /// match is returned at once. Files that suit only as nearest candidates are kept by
        /// smallest distance, and the strict comparison keeps the earlier candidate on a tie.
        /// </summary>
        public FileWithPtr TryFindFile(MediaDescriptionInternal mediaDescription, DateTime searchTimeUtc, SearchTypes searchType)
        {
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(mediaDescription, out cacheForOneDescription))
                    return null;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");
                FileWithPtr nearestFileWithPtr = null;
                TimeSpan nearestDistance = TimeSpan.MaxValue;
                foreach (FileWithPtr fileWithPtr in cacheForOneDescription.FilesReversed)
                {
                    if (FindFileUtils.IsFileSuitableForNotNearest(fileWithPtr, searchTimeUtc, searchType))
                    {
                        return fileWithPtr;
                    }
                    if (FindFileUtils.IsFileSuitableForNearest(fileWithPtr, searchTimeUtc, searchType))
                    {
                        var distanceInSeconds = FindFileUtils.GetDistanceToFile(fileWithPtr, searchTimeUtc, searchType);
                        if (nearestFileWithPtr == null || distanceInSeconds < nearestDistance)
                        {
                            nearestDistance = distanceInSeconds;
                            nearestFileWithPtr = fileWithPtr;
                        }
                    }
                }
                // For search types that are not nearest searches, a search with no exact match
                // falls back to the earliest file in time order. The result is null only when the
                // cache is empty.
                if (!FindFileUtils.IsNearestSearchType(searchType))
                {
                    return cacheForOneDescription.FilesSortedByTime.FirstOrDefault();
                }
                delayLog.Stop("FilesCache.TryFindFile");
                // For nearest searches the result is null when no file qualified.
                return nearestFileWithPtr;
            }
        }

        /// <summary>
        /// Neighbour lookup is resolved by the cache that owns the given file's description. An
        /// unknown description gives null.
        /// </summary>
        public FileWithPtr TryNextFile(FileWithPtr fileWithPtr)
        {
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(fileWithPtr.File.FileInitializer.Description, out cacheForOneDescription))
                    return null;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");
                FileWithPtr nextFile = cacheForOneDescription.TryGetNextFile(fileWithPtr);
                delayLog.Stop("FilesCache.TryNextFile {0} ms");
                return nextFile;
            }
        }

        public FileWithPtr TryPrevFile(FileWithPtr fileWithPtr)
        {
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(fileWithPtr.File.FileInitializer.Description, out cacheForOneDescription))
                    return null;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");

                FileWithPtr prevFile = cacheForOneDescription.TryGetPrevFile(fileWithPtr);
                delayLog.Stop("FilesCache.TryPrevFile");
                return prevFile;
            }
        }

        #endregion

        #region Information about caches

        /// <summary>
        /// This is an iterator, so the snapshot of caches is taken on the first MoveNext rather
        /// than at the call. The elapsed time is logged only if the caller enumerates to the end.
        /// </summary>
        public IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos()
        {
            List<ICacheForOneDescription> cachListForOneDescriptions = new List<ICacheForOneDescription>();
            lock (ObjLocker)
            {
                cachListForOneDescriptions.AddRange(CacheForOneDescriptionMap.Values);
            }

            DelayLog delayLog = new DelayLog(1500);
            delayLog.Start("");

            foreach (var cacheForOneDescription in cachListForOneDescriptions)
            {
                ArchiveDescriptionInfo archiveDescriptionInfo;
                // Caches that are empty at the moment they are read are skipped, so the sequence
                // can be shorter than the map.
                if (GetArchiveDescriptionInfo(cacheForOneDescription, out archiveDescriptionInfo))
                {
                    yield return archiveDescriptionInfo;
                }
            }
            delayLog.Stop("FilesCache.GetArchiveDescriptionInfos");
        }
        #endregion

        #region Deleting

        /// <summary>
        /// Copies the caches under the map lock, groups them by media description, and collects
        /// expired files from each group. The collected files are removed from their caches here,
        /// so a second call does not return them again.
        /// </summary>
        public List<FileWithPtr> GetFilesForDeleteByMaxDeepness()
        {
            DelayLog delayLog = new DelayLog(1500);
            delayLog.Start("");
            List<FileWithPtr> filesForDelelte = new List<FileWithPtr>();
            List<ICacheForOneDescription> cachListForOneDescriptions = new List<ICacheForOneDescription>();
            lock (ObjLocker)
            {
                cachListForOneDescriptions.AddRange(CacheForOneDescriptionMap.Values);
            }
            var allCachelistForOneDescriptionList = cachListForOneDescriptions;
            FilesDeletingDebugUtils.LogDescriptions(allCachelistForOneDescriptionList, "GetFilesForDeleteByMaxDeepness");

            var groupedByMediaDescriptionCacheForOneDescName = DeletingWithThinningLayerHelper.GetDescriptionsGroupByMediaDescription(allCachelistForOneDescriptionList);

            foreach (var cacheForOneDescriptionsWithSameMediaDescription in groupedByMediaDescriptionCacheForOneDescName)
            {
                var any = cacheForOneDescriptionsWithSameMediaDescription.Any();
                if (any)
                {
                    // A description with a single cache is trimmed as far as its maximum deepness
                    // allows.
                    if (cacheForOneDescriptionsWithSameMediaDescription.Count == 1)
                    {
                        foreach (var cacheForOneDescription in cacheForOneDescriptionsWithSameMediaDescription)
                        {
                            List<FileWithPtr> filesFromCacheForDelete;
                            var success = TryGetFilesForDelelteByMaxDeepness(cacheForOneDescription, out filesFromCacheForDelete);
                            if (success)
                            {
                                FilesDeletingDebugUtils.LogDescriptionShort(cacheForOneDescription, "erase single");
                                filesForDelelte.AddRange(filesFromCacheForDelete);
                            }
                        }
                    }
                    else
                    {
                        // With several caches for the same media description, layers 0, 1 and 2
                        // are tried in turn, using the cache the helper picks for each layer.
                        // Layer 0 may lose any number of files, but layers 1 and 2 lose at most
                        // one file per call.
                        for (int i = 0; i < 3; i++)
                        {
                            var firstCacheForOneDescription = DeletingWithThinningLayerHelper.FindCacheForOneDescriptionWithoutDependencyByThinningLayer(cacheForOneDescriptionsWithSameMediaDescription, i);
                            if (firstCacheForOneDescription == null)
                            {
                                continue;
                            }
                            var success = TryGetFilesForDelelteByMaxDeepness(firstCacheForOneDescription, out List<FileWithPtr> filesFromCacheForDelete, i > 0);
                            if (success)
                            {
                                FilesDeletingDebugUtils.LogDescriptionShort(firstCacheForOneDescription, $"erase ({filesFromCacheForDelete.Count}) N:({i})");
                                filesForDelelte.AddRange(filesFromCacheForDelete);
                            }
                        }
                    }
                }
            }

            delayLog.Stop("FilesCache.GetFilesForDeleteByMaxDeepness");
            return filesForDelelte;
        }

        /// <summary>
        /// Gathers, in time order per cache, every file whose source id is in the given set, and
        /// leaves the caches unchanged. An empty set gives an empty list, and a null sequence makes
        /// the HashSet constructor throw ArgumentNullException.
        /// </summary>
        public List<FileWithPtr> GetFilesBySources(IEnumerable<Guid> sourcesIds)
        {
            var sourcesIdsSet = new HashSet<Guid>(sourcesIds);
            DelayLog delayLog = new DelayLog(1500);
            delayLog.Start("");
            List<FileWithPtr> filesForDelelte = new List<FileWithPtr>();
            List<ICacheForOneDescription> cachListForOneDescriptions = new List<ICacheForOneDescription>();
            lock (ObjLocker)
            {
                cachListForOneDescriptions.AddRange(CacheForOneDescriptionMap.Values);
            }
            var allCachelistForOneDescriptionList = cachListForOneDescriptions;
            FilesDeletingDebugUtils.LogDescriptions(allCachelistForOneDescriptionList, "GetFilesBySources");

            var groupedByMediaDescriptionCacheForOneDescName = DeletingWithThinningLayerHelper.GetDescriptionsGroupByMediaDescription(allCachelistForOneDescriptionList);

            foreach (var cacheForOneDescriptionsWithSameMediaDescription in groupedByMediaDescriptionCacheForOneDescName)
            {
                var any = cacheForOneDescriptionsWithSameMediaDescription.Any();
                if (any)
                {
                    foreach (var cacheForOneDescription in cacheForOneDescriptionsWithSameMediaDescription)
                    {
                        lock (cacheForOneDescription.ObjLocker)
                        {
                            var filesReversedBySources = cacheForOneDescription.FilesSortedByTime
                                .Where(x => sourcesIdsSet.Contains(x.File.FileInitializer.Description.MediaDescription.SrcId));
                            FilesDeletingDebugUtils.LogDescriptionShort(cacheForOneDescription, "get by sources");
                            filesForDelelte.AddRange(filesReversedBySources);
                        }
                    }
                }
            }

            delayLog.Stop("FilesCache.GetFilesBySources");
            return filesForDelelte;
        }
        #endregion

        /// <summary>
        /// Two passes over the files in time order. The first finds the smallest gap in days
        /// between the query time and any file start, separately for starts at or after the query
        /// and starts before it. The second keeps files whose start lies within that gap plus one
        /// day on its side. For example, with the query at noon on day 10 and starts on days 8,
        /// 9.5, 10.25 and 12, the gaps are 0.25 after and 0.5 before, so the windows are 1.25 and
        /// 1.5. Only the files starting on days 9.5 and 10.25 are kept.
        /// </summary>
        public List<RecordFragment> FindFragmentsRude(MediaDescriptionInternal mediaDescription, DateTime queryTimeUtc)
        {
            var fragmentType = FragmentTypesHelper.GetFragmentType(mediaDescription);
            List<RecordFragment> fragments = new List<RecordFragment>();
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(mediaDescription, out cacheForOneDescription))
                    return fragments;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");
                if (cacheForOneDescription.Count == 0)
                    return fragments;

                double minAfterQueryTimeUtc = Double.MaxValue;
                double minBeforeQueryTimeUtc = Double.MaxValue;
                foreach (FileWithPtr fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                {
                    // A file whose time subtraction throws is logged and left out of the minimum.
                    try
                    {
                        double timeSpan = fileWithPtr.File.FileHeader.FirstSaved.TimeUtc.Subtract(queryTimeUtc).TotalDays;

                        if (timeSpan >= 0)
                        {
                            minAfterQueryTimeUtc = Math.Min(minAfterQueryTimeUtc, Math.Abs(timeSpan));
                        }
                        else
                        {
                            minBeforeQueryTimeUtc = Math.Min(minBeforeQueryTimeUtc, Math.Abs(timeSpan));
                        }
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        ArchiveLogger.ErrorLog.LogInfoException(ex, "Error in datetime.subtract ().");
                    }
                }

                // When one side has no files its minimum stays Double.MaxValue, and adding one
                // leaves that window effectively unbounded. This does no harm, because no file
                // falls on that side.
                double minMaxTimeSpanAfter = minAfterQueryTimeUtc + 1;
                double minMaxTimeSpanBefore = minBeforeQueryTimeUtc + 1;

                foreach (FileWithPtr fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                {
                    try
                    {
                        var file = fileWithPtr.File;
                        double timeSpan = file.FileHeader.FirstSaved.TimeUtc.Subtract(queryTimeUtc).TotalDays;

                        if (((timeSpan >= 0) && (Math.Abs(timeSpan) <= minMaxTimeSpanAfter)) ||
                            ((timeSpan < 0) && (Math.Abs(timeSpan) <= minMaxTimeSpanBefore)))
                        {
                            RecordFragment fragment = new RecordFragment(file.FileHeader.FirstSaved.TimeUtc,
                                                                         file.FileHeader.LastSaved.TimeUtc,
                                                                         fragmentType);

                            // Each kept file becomes a fragment spanning its first to last save,
                            // which is passed to the helper together with the current list.
                            FindFragmentsUtils.AddNewOrUpdateLastFragment(fragments, fragment, 120d);
                        }
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {

                        ArchiveLogger.ErrorLog.LogInfoException(ex, "Error in datetime.subtract ().");
                    }
                }
                delayLog.Stop("FilesCache.FindFragmentsRude");
                return fragments;
            }
        }

        /// <summary>
        /// The query bounds are swapped when they come in reversed. Each file's span is also
        /// ordered, so a header with last before first still overlaps correctly.
        /// </summary>
        public List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(MediaDescriptionInternal mediaDescription, DateTime fromTimeUtc, DateTime toTimeUtc)
        {
            if (fromTimeUtc > toTimeUtc)
            {
                var tmpTime = fromTimeUtc;
                fromTimeUtc = toTimeUtc;
                toTimeUtc = tmpTime;
            }

            ICacheForOneDescription cacheForOneDescription;
            List<ArchiveDateTimeInterval> intervals = new List<ArchiveDateTimeInterval>();
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(mediaDescription, out cacheForOneDescription))
                    return intervals;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                DelayLog delayLog = new DelayLog(1500);
                delayLog.Start("");
                if (cacheForOneDescription.Count == 0)
                {
                    return intervals;
                }
                foreach (FileWithPtr fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                {
                    var file = fileWithPtr.File;
                    var fileFromUtc = file.FileHeader.FirstSaved.TimeUtc;
                    var fileToUtc = file.FileHeader.LastSaved.TimeUtc;

                    if (fileFromUtc > fileToUtc)
                    {
                        var tmp = fileFromUtc;
                        fileFromUtc = fileToUtc;
                        fileToUtc = tmp;
                    }

                    // The overlap test is inclusive at both ends, so a file ending exactly at
                    // fromTimeUtc yields a zero-length interval.
                    if ((fileToUtc >= fromTimeUtc) && (fileFromUtc <= toTimeUtc))
                    {
                        // Clips the file span to the query window. For example, a query of 10:00
                        // to 12:00 and a file of 9:30 to 10:45 give 10:00 to 10:45.
                        fileFromUtc = DateTimeHelper.GetMaxTime(fileFromUtc, fromTimeUtc);
                        fileToUtc = DateTimeHelper.GetMinTime(fileToUtc, toTimeUtc);

                        ArchiveDateTimeInterval newInterval = new ArchiveDateTimeInterval(fileFromUtc,
                                                                                          fileToUtc,
                                                                                          mediaDescription.MediaDescription.SrcId);
                        intervals.Add(newInterval);
                    }
                }

                intervals = FragmentsNormilizeHelper.NormalizeArchviveDateTimeIntervalsList(intervals);
                delayLog.Stop("FilesCache.FindArchiveDateTimeIntervals");
                return intervals;
            }
        }

        /// <summary>
        /// ToList runs inside the lock, so the keys are enumerated while the map cannot change.
        /// Several descriptions with the same source id each add an entry, so the list can hold
        /// duplicates.
        /// </summary>
        public IEnumerable<Guid> GetAllSources()
        {
            lock (ObjLocker)
                return this.CacheForOneDescriptionMap.Keys.Select(x => x.MediaDescription.SrcId).ToList();
        }

        /// <summary>
        /// Holds the map lock across all caches, so no cache can be added while the last saved
        /// files are being reset.
        /// </summary>
        public void ZeroAllLastSavedFiles()
        {
            lock (ObjLocker)
            {
                foreach (var cacheForOneDescription in this.CacheForOneDescriptionMap.Values)
                {
                    lock (cacheForOneDescription.ObjLocker)
                    {
                        cacheForOneDescription.ZeroLastSavedFile();
                    }
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue serves as the "nothing found" marker. The method returns true only
        /// when at least one cache reported a time for the drive, and then result is the earliest
        /// of them.
        /// </summary>
        public bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result)
        {
            List<ICacheForOneDescription> cachListForOneDescriptions = new List<ICacheForOneDescription>();
            lock (ObjLocker)
            {
                cachListForOneDescriptions.AddRange(CacheForOneDescriptionMap.Values);
            }
            result = DateTime.MinValue;

            foreach (var cacheForOneDescription in cachListForOneDescriptions)
            {
                lock (cacheForOneDescription.ObjLocker)
                {
                    if (cacheForOneDescription.TryGetMinTimeOnDrive(driveId, out DateTime currentResult))
                    {
                        if (result == DateTime.MinValue ||
                            currentResult < result)
                        {
                            result = currentResult;
                        }
                    }
                }
            }
            return result != DateTime.MinValue;
        }

        /// <summary>
        /// Reports the first save time of the cache's First file. It returns false, with
        /// minArchiveTime left as DateTime.MinValue, when the description is unknown or its cache
        /// is empty.
        /// </summary>
        public bool TryGetMinArchiveTime(MediaDescriptionInternal mediaDescriptionInternal,  out DateTime minArchiveTime)
        {
            minArchiveTime = DateTime.MinValue;
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                if (!CacheForOneDescriptionMap.TryGetValue(mediaDescriptionInternal, out cacheForOneDescription))
                    return false;
            }
            lock (cacheForOneDescription.ObjLocker)
            {
                if (cacheForOneDescription.Count == 0)
                {
                    return false;
                }
                minArchiveTime = cacheForOneDescription.First.File.FileHeader.FirstSaved.TimeUtc;
                return true;
            }
        }

        #region Private methods

        /// <summary>
        /// Builds a summary spanning the first save of the First file to the last save of the Last
        /// file, with the cache's byte total. The source deepness in the summary is computed
        /// against the current UTC time.
        /// </summary>
        private static bool GetArchiveDescriptionInfo(ICacheForOneDescription cacheForOneDescription, out ArchiveDescriptionInfo result)
        {
            lock (cacheForOneDescription.ObjLocker)
            {
                result = null;
                if (cacheForOneDescription.Count == 0)
                {
                    return false;
                }
                var firstFileFirstSaved = cacheForOneDescription.First.File.FileHeader.FirstSaved.TimeUtc;
                var lastFileLastSaved = cacheForOneDescription.Last.File.FileHeader.LastSaved.TimeUtc;
                var totalFilesSizeInBytes = cacheForOneDescription.TotalFilesSizeInBytes;
                result = new ArchiveDescriptionInfo(cacheForOneDescription.Description.MediaDescription,
                                                    cacheForOneDescription.Description.ThinningLayer,
                                                    firstFileFirstSaved,
                                                    lastFileLastSaved,
                                                    totalFilesSizeInBytes,
                                                    cacheForOneDescription.GetSourceDeepnessInDays(DateTime.UtcNow));
                return true;
            }
        }

        /// <summary>
        /// A new cache is created, registered and given its first file while the map lock is still
        /// held. Any other caller that finds the cache through the map therefore never sees it
        /// empty.
        /// </summary>
        private void InternalAddFile(FileWithPtr fileWithPtr)
        {
            ICacheForOneDescription cacheForOneDescription;
            lock (ObjLocker)
            {
                var description = fileWithPtr.File.FileInitializer.Description;
                if (!CacheForOneDescriptionMap.TryGetValue(description, out cacheForOneDescription))
                {
                    cacheForOneDescription = new CacheForOneDescription(description, MediaDescriptionsInfo, _drivesAvailability, _archiveDeepnessMaxHoleResolver);
                    CacheForOneDescriptionMap.Add(description, cacheForOneDescription);
                    AddWriteFile(fileWithPtr, cacheForOneDescription);
                    return;
                }
            }
            AddWriteFile(fileWithPtr, cacheForOneDescription);
        }

        /// <summary>
        /// Takes the oldest file while the cache's source deepness is at least the maximum,
        /// removing each file from the cache so the deepness is recomputed for the next check. For
        /// example, with a maximum of 30 days and a deepness of 31.5, the First file is taken. If
        /// the deepness then drops to 29, the loop stops. An infinite maximum takes nothing.
        /// </summary>
        private static bool TryGetFilesForDelelteByMaxDeepness(ICacheForOneDescription filesCacheForOneDescription, out List<FileWithPtr> filesForDelelte, bool deleteOnlyOneFile = false)
        {
            filesForDelelte = new List<FileWithPtr>();
            lock (filesCacheForOneDescription.ObjLocker)
            {
                var maxArchiveDeepnessInDays = filesCacheForOneDescription.DeepnessInfo.MaxArchiveDeepnessInDays;
                if (DeepnessInfo.IsInfinityMaxDeepness(maxArchiveDeepnessInDays))
                {
                    return false;
                }
                var maxArchiveDeepnessInDaysEll = maxArchiveDeepnessInDays;
                while (true)
                {
                    // бескончный цикл, рагзорвется при помощи break в любом случае

                    if (filesCacheForOneDescription.Count == 0)
                    {
                        break;
                    }
                    // останавливаемся, если нечего больше удалять
                    if (FileWithPtrUtils.IsFileWritingOrWaitingDeletion(filesCacheForOneDescription.First))
                    {
                        break;
                    }
                    var timeSpan = filesCacheForOneDescription.GetSourceDeepnessInDays(DateTime.UtcNow);
                    if (timeSpan < maxArchiveDeepnessInDaysEll)
                    {
                        break;
                    }
                    var fileForDelelte = filesCacheForOneDescription.First; // файл, который нужно удалить
                    filesForDelelte.Add(fileForDelelte); // добавляется нужный файл в список файлов на удаление
                    filesCacheForOneDescription.Remove(fileForDelelte);
                    if (deleteOnlyOneFile)
                    {
                        break;
                    }
                }
            }
            // True only when at least one file was taken. The caller adds the list only in that
            // case.
            return filesForDelelte.Any();
        }

        #endregion
    }
}
