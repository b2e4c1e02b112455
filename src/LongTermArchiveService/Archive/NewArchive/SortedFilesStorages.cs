/*
 * Keeps every file of one source in a list of FilesStorage runs, ordered by the first-saved time
 * of each run's first file, and answers ordering queries across runs. Add tries three placements
 * in turn: the run whose last file started closest before the new file, then the last-used run
 * when times are within ten minutes, then a new run inserted in order. A dictionary from file
 * pointer to run id lets Remove, TryGetNextFile and TryGetPrevFile find the run without scanning
 * files. A running byte total follows Add, Remove and ChangeFileSize. Subclasses supply the
 * largest gap that still counts toward deepness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Структура наведения порядка в файлах
    /// По дате наступления FirstFile.File.FileHeader.FirstSaved.TimeUtc
    /// </summary>
    internal abstract class SortedFilesStorages : IFilesStorage
    {
        /// <summary>
        /// Runs are kept in ascending first-file time: AppendToNewStorage inserts in place, and
        /// Remove re-sorts and drops empty runs.
        /// </summary>
        private readonly List<FilesStorage> _filesStorages = new List<FilesStorage>();
        
        private readonly IDrivesAvailability _drivesAvailability;

        /// <summary>
        /// Running sum of FileLength for held files, adjusted by ChangeFileSize without touching
        /// placement.
        /// </summary>
        private long _totalFilesSizeInBytes;

        /// <summary>
        /// Хранилище в которое добавлялись или удалялись файлы
        /// </summary>
        private FilesStorage _filesStorageWithLastAddedFile;
        
        /// <summary>
        /// храним данные по расположению каждого файла(т.к. в теории он может лежать только в одном файлохранилище, то будет достаточно)
        /// </summary>
        private readonly Dictionary<IntPtr, Guid> _fileToStorageId = new Dictionary<IntPtr, Guid>();

        protected SortedFilesStorages(IDrivesAvailability drivesAvailability)
        {
            _drivesAvailability = drivesAvailability;
        }

        /// <summary>
        /// Возвращает глубину архива источника. В днях.
        /// </summary>
        public double GetSourceDeepnessInDays(DateTime utcNow)
        {
            DelayLog delayLog = new DelayLog(1500);
            delayLog.Start("start GetSourceDeepnessInDays");
            // Sums each run's own deepness, then the gaps between consecutive runs, then the gap
            // from the newest file to utcNow. Gaps at or above the subclass limit count as zero.
            // With no runs, Last() throws, so at least one file must be held.
            double deepness =
                _filesStorages.Sum(t => t.GetDeepnessInDays());
            delayLog.Stop("GetSourceDeepnessInDays 1 (_filesStorages.Count): " + _filesStorages.Count);
            double archiveMaxHoleSizeForDeepnessCalculationInDays = GetArchiveMaxHoleSizeForDeepnessCalculationInDays();
            // For example, a run ending at 10:00 followed by one starting at 16:00 the same day
            // adds 0.25 days when the limit is larger than that.
            for (int i = 0;
                i < _filesStorages.Count - 1;
                i++)
                deepness +=
                    SourceDeepnessUpdater.GetDeepnessBetweenTwoFiles(_filesStorages[i].LastFile.File,
                        _filesStorages[i + 1].FirstFile.File,
                        archiveMaxHoleSizeForDeepnessCalculationInDays);
            delayLog.Stop("GetSourceDeepnessInDays 2");
            deepness +=
                SourceDeepnessUpdater.GetDeepnessBetweenFileAndTime(_filesStorages.Last().LastFile.File, utcNow,
                    archiveMaxHoleSizeForDeepnessCalculationInDays);
            delayLog.Stop("GetSourceDeepnessInDays 3");
            return deepness;
        }

        protected abstract double GetArchiveMaxHoleSizeForDeepnessCalculationInDays();

        public void Add(FileWithPtr fileWithPtr)
        {
            IFile file = fileWithPtr.File;
            // The size is counted before placement, and each placement path also records the
            // file's run id in the dictionary.
            _totalFilesSizeInBytes += file.FileHeader.FileLength;

            if (TryAppendToClosestStorage(fileWithPtr))
                return; // добавлялось в то хранилище к файлу которого он был ближе всего по времени из всех хранилищ

            if (TryAppendToLastUsedStorage(fileWithPtr)) // добавлялся в последненее использованное хранилище
                return;

            AppendToNewStorage(fileWithPtr);  // добавить в новое хранилище
        }

        private void AppendToNewStorage(FileWithPtr fileWithPtr)
        {
            IFile file = fileWithPtr.File;
            IntPtr key = fileWithPtr.IntPtr;

            // Walks back from the end to the first run whose first file started no later than this
            // file, so a new run goes after runs with equal start times. With runs starting at
            // 1:00, 3:00 and 5:00, a file from 4:00 gets index 2.
            int index = _filesStorages.Count;
            // проверка в первую очередь на последнее хранилище, чтобы избежать просчета элементов, если этот файл последний
            for (; index > 0; index--)
            {
                if (file.FileHeader.FirstSaved.TimeUtc >=
                    _filesStorages[index - 1].FirstFile.File.FileHeader.FirstSaved.TimeUtc)
                    break;
            }
            double archiveMaxHoleSizeForDeepnessCalculationInDays = GetArchiveMaxHoleSizeForDeepnessCalculationInDays();
            FilesStorage newFileStorage = new FilesStorage(_drivesAvailability, archiveMaxHoleSizeForDeepnessCalculationInDays);
            _fileToStorageId[key] = newFileStorage.Id;
            _filesStorages.Insert(index, newFileStorage);
            _filesStorages[index].Add(fileWithPtr);
            _filesStorageWithLastAddedFile = newFileStorage;
        }

        private bool TryAppendToLastUsedStorage(FileWithPtr fileWithPtr)
        {
            IFile file = fileWithPtr.File;
            IntPtr key = fileWithPtr.IntPtr;

            // A run is a candidate only if a last-used run exists, holds fewer than 50000 files
            // and has a last file. Only AppendToNewStorage assigns this field.
            bool result = _filesStorageWithLastAddedFile != null && _filesStorageWithLastAddedFile.Count < 50000 &&
                          _filesStorageWithLastAddedFile.LastFile != null;
            if (result)
            {
                DateTime thisFileStart = file.FileHeader.FirstSaved.TimeUtc;
                DateTime storageEnd = _filesStorageWithLastAddedFile.LastFile.File.FileHeader.LastSaved.TimeUtc;

                // The file must start within 10 minutes either side of the run's last saved time.
                // With an end of 12:00, starts at 11:55 or 12:08 pass and 12:11 fails.
                if ((storageEnd - thisFileStart).TotalMinutes > 10)
                    result = false;
                if ((thisFileStart - storageEnd).TotalMinutes > 10)
                    result = false;
            }

            if (result)
            {
                _filesStorageWithLastAddedFile.Add(fileWithPtr);
                _fileToStorageId[key] = _filesStorageWithLastAddedFile.Id;
                return true;
            }
            return false;
        }

        private bool TryAppendToClosestStorage(FileWithPtr fileWithPtr)
        {
            double minTimeDelay = double.MaxValue;
            FilesStorage minTimeDelayStorage = null;
            foreach (var storage in _filesStorages)
            {
                // Runs that already hold 50000 files are never chosen here.
                if (storage.Count < 50000)
                {
                    // Distance is measured from the start of the run's last file, not its end.
                    // Only runs whose last file started at or before this file count.
                    DateTime storageEnd = storage.LastFile.File.FileHeader.FirstSaved.TimeUtc;
                    double delay =
                        fileWithPtr.File.FileHeader.FirstSaved.TimeUtc.Subtract(storageEnd)
                            .TotalMinutes;
                    if (delay >= 0 && minTimeDelay > delay)
                    {
                        minTimeDelay = delay;
                        minTimeDelayStorage = storage;
                    }
                }
            }
            // The nearest run wins if it is under 1440 minutes, one day, away. For example, a run
            // whose last file starts at 08:00 takes a file starting at 09:30 (90 minutes) unless
            // another run is nearer.
            if (minTimeDelayStorage != null && minTimeDelay < 1440)
            {
                minTimeDelayStorage.Add(fileWithPtr);
                _fileToStorageId[fileWithPtr.IntPtr] = minTimeDelayStorage.Id;
                return true;
            }

            return false;
        }

        public void Remove(FileWithPtr fileWithPtr)
        {
            IFile file = fileWithPtr.File;
            IntPtr key = fileWithPtr.IntPtr;

            // Retention takes a file out of the cache when it picks it and the deletion removes it
            // again, so only a file still held is subtracted.
            if (!_fileToStorageId.TryGetValue(key, out var findStorageId))
                return;
            _totalFilesSizeInBytes -= file.FileHeader.FileLength;

            // Удаляем из dictionary
            _fileToStorageId.Remove(key);

            // Удаляем из sortedStorage
            for (int i = 0; i < _filesStorages.Count; i++)
            {
                var filesStorage = _filesStorages[i];
                if (filesStorage.Id.Equals(findStorageId))
                {
                    filesStorage.Remove(fileWithPtr);
                    // A run left empty is dropped, so FirstFile and LastFile of every kept run
                    // stay usable for sorting and queries.
                    if (filesStorage.Count == 0)
                        _filesStorages.RemoveAt(i);
                    break;
                }
            }

            // Removing a run's first file moves its start later, so the list is re-sorted by
            // first-file time.
            _filesStorages.Sort((storage1, storage2) =>
                storage1.FirstFile.File.FileHeader.FirstSaved.TimeUtc.CompareTo(storage2.FirstFile.File.FileHeader.FirstSaved.TimeUtc));
        }

        /// <summary>
        /// Both ends assume at least one run; First() and Last() throw on an empty list.
        /// </summary>
        public FileWithPtr FirstFile => _filesStorages.First().FirstFile;

        /// <summary>
        /// Последний файл добавленный в любое из хранилищ
        /// </summary>
        public FileWithPtr LastFile => _filesStorages.Last().LastFile;

        /// <summary>
        /// Recomputed from the run counts on each call.
        /// </summary>
        public int Count => _filesStorages.Sum(pair => pair.Count);

        /// <summary>
        /// Runs are concatenated in list order, each yielding its own files sorted by time.
        /// </summary>
        public IEnumerable<FileWithPtr> FilesSortedByTime =>
            _filesStorages.SelectMany(filesStorage => filesStorage.FilesSortedByTime);

        public IEnumerable<FileWithPtr> FilesReversed
        {
            get
            {
                // Newest run first, each yielding its files newest first, evaluated lazily on
                // enumeration.
                for (var i = _filesStorages.Count - 1; i >= 0; i--)
                {
                    var storage = _filesStorages[i];
                    foreach (var fileWithPtr in storage.FilesReversed)
                    {
                        yield return fileWithPtr;
                    }
                }
            }
        }

        public long TotalFilesSizeInBytes => _totalFilesSizeInBytes;

        public FileWithPtr TryGetNextFile(FileWithPtr fileWithPtr)
        {
            IntPtr key = fileWithPtr.IntPtr;
            if (!_fileToStorageId.TryGetValue(key, out var findStorageId))
                //когда файл не в хранилищах. Например если это последний файл в хранилище через ChangeFileSize может изменится его конец LastSaved
                return FilesSortedByTime.FirstOrDefault(sortedFile =>
                    sortedFile.File.FileHeader.FirstSaved.TimeUtc > fileWithPtr.File.FileHeader.FirstSaved.TimeUtc);

            // Searches the file's own run first. If the file is that run's last, the result is the
            // first file of the next run that yields any.
            var index = _filesStorages.FindIndex(storage => storage.Id.Equals(findStorageId));
            if (index >= 0)
            {
                var next = _filesStorages[index].TryGetNextFile(fileWithPtr);
                if (next != null)
                    return next;

                for (int i = index + 1; i < _filesStorages.Count; i++)
                    foreach (var fileWithPtr1 in _filesStorages[i].FilesSortedByTime)
                        return fileWithPtr1;
            }

            // Null is also returned when the recorded run is no longer in the list or no later
            // file exists.
            return null;
        }

        public FileWithPtr TryGetPrevFile(FileWithPtr fileWithPtr)
        {
            IntPtr key = fileWithPtr.IntPtr;
            if (!_fileToStorageId.TryGetValue(key, out var findStorageId))
                //когда файл не в хранилищах. Например если это последний файл в хранилище через ChangeFileSize может изменится его конец LastSaved
                return FilesReversed.FirstOrDefault(sortedFile =>
                    sortedFile.File.FileHeader.FirstSaved.TimeUtc < fileWithPtr.File.FileHeader.FirstSaved.TimeUtc);

            var index = _filesStorages.FindIndex(storage => storage.Id.Equals(findStorageId));
            if (index >= 0)
            {
                var prev = _filesStorages[index].TryGetPrevFile(fileWithPtr);
                if (prev != null)
                    return prev;

                for (int i = index - 1; i >= 0; i--)
                    foreach (var fileWithPtr1 in _filesStorages[i].FilesReversed)
                        return fileWithPtr1;
            }

            return null;
        }

        public bool Contains(FileWithPtr file)
        {
            // Asks every run directly instead of the dictionary, so the answer reflects the runs'
            // own contents.
            return _filesStorages.Any(filesStorage => filesStorage.Contains(file));
        }

        public void ChangeFileSize(FileWithPtr file, long changedBytes)
        {
            // changedBytes is signed: growing by 1000 and then shrinking by 200 adds 800 to the
            // total.
            _totalFilesSizeInBytes += changedBytes;
        }

        public bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result)
        {
            result = DateTime.MaxValue;
            // Runs are checked in list order, and the first run with a file on driveId gives the
            // answer.
            foreach (var sortedFilesStorage in _filesStorages)
            {
                if (sortedFilesStorage.TryGetMinTimeOnDrive(driveId, out result))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
