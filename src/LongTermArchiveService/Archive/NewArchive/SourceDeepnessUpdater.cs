/*
 * Tracks how much time a run of files covers, in days. The stored total holds the durations of
 * every file except the newest, plus the gaps between neighbouring files. GetDeepnessInDays adds
 * the newest file's duration on read, so adding or removing a file only needs local corrections.
 * Negative spans count as zero, and so do gaps at or above the configured limit.
 */
using System;
using System.Collections.ObjectModel;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Этот класс обновляет _currentArchiveDeepnessInDays - для того, чтобы всегда был доступ ко всей протяженности архива.
    /// </summary>
    internal class SourceDeepnessUpdater
    {
        private readonly double _maxHoleSizeForDeepnessCalculationInDays;

        /// <summary>
        /// This read-only view of the file pointers is expected in time order. This class cannot
        /// change it, so its owner must call the update methods at the right moment relative to its
        /// own changes.
        /// </summary>
        private readonly ReadOnlyCollection<IntPtr> _files;

        private double _currentArchiveDeepnessInDays;

        public SourceDeepnessUpdater(ReadOnlyCollection<IntPtr> files, double maxMaxHoleSizeForDeepnessCalculationInDays)
        {
            _files = files;
            _currentArchiveDeepnessInDays = 0.0;
            _maxHoleSizeForDeepnessCalculationInDays = maxMaxHoleSizeForDeepnessCalculationInDays;
        }

        public double GetDeepnessInDays()
        {
            var result = _currentArchiveDeepnessInDays;
            if (_files.Count > 0)
            {
                result += GetFileDeepness(File.GetFile(_files[^1]));
            }

            return result;
        }

        /// <summary>
        /// Must run before the new pointer joins _files: the current last file's duration becomes
        /// stored and the gap to the new file is added. For example, a last file from 10:00 to
        /// 11:00 and a new file starting at 11:30 add 1/24 plus 1/48 days.
        /// </summary>
        public void UpdateDeepnessWhenAddFile(FileWithPtr fileWithPtr)
        {
            if (_files.Count > 0)
            {
                var lastFile = File.GetFile(_files[^1]);
                _currentArchiveDeepnessInDays += GetFileDeepness(lastFile);
                _currentArchiveDeepnessInDays += GetDeepnessBetweenTwoFiles(lastFile, fileWithPtr.File,
                    _maxHoleSizeForDeepnessCalculationInDays);
            }
        }

        /// <summary>
        /// Must run while the file is still in _files; an unknown pointer changes nothing.
        /// </summary>
        public void UpdateDeepnessWhenRemoveFile(FileWithPtr fileWithPtr)
        {
            var removedFile = fileWithPtr.File;
            var i = _files.IndexOf(fileWithPtr.IntPtr); // это будет  за линию. но в этом случае нам без разницы -1.
            if (i == -1)
            {
                return;
            }

            // A lone file is only counted on read, so nothing was stored for it.
            if (_files.Count == 1)
            {
                return;
            }

            // Removing the oldest file drops its duration and the gap after it.
            if (i == 0)
            {
                _currentArchiveDeepnessInDays -= GetFileDeepness(removedFile);
                _currentArchiveDeepnessInDays -= GetDeepnessBetweenTwoFiles(removedFile,
                    File.GetFile(_files[i + 1]), _maxHoleSizeForDeepnessCalculationInDays);
                return;
            }

            // Removing the newest file makes its predecessor the newest, so the predecessor's
            // stored duration and the gap between them are taken out.
            if (i == _files.Count - 1)
            {
                var prevFile = File.GetFile(_files[i - 1]);
                _currentArchiveDeepnessInDays -= GetFileDeepness(prevFile);
                _currentArchiveDeepnessInDays -= GetDeepnessBetweenTwoFiles(prevFile,
                    removedFile, _maxHoleSizeForDeepnessCalculationInDays);
                return;
            }

            // For a middle file, its duration and both gaps go, and the direct gap between its
            // neighbours is added. With files at 0–1, 1.5–2 and 3–4 days and a limit of 3, the
            // stored 3 days become 3 − 0.5 − 0.5 − 1 + 2 = 3.
            var prevFile1 = File.GetFile(_files[i - 1]);
            var nextFile1 = File.GetFile(_files[i + 1]);
            _currentArchiveDeepnessInDays -= GetFileDeepness(removedFile);
            _currentArchiveDeepnessInDays -= GetDeepnessBetweenTwoFiles(prevFile1,
                removedFile,
                _maxHoleSizeForDeepnessCalculationInDays);
            _currentArchiveDeepnessInDays -= GetDeepnessBetweenTwoFiles(removedFile,
                nextFile1,
                _maxHoleSizeForDeepnessCalculationInDays);
            _currentArchiveDeepnessInDays += GetDeepnessBetweenTwoFiles(prevFile1,
                nextFile1,
                _maxHoleSizeForDeepnessCalculationInDays);
        }

        private static double GetFileDeepness(IFile file)
        {
            try
            {
                // A file whose last time precedes its first counts as zero. The caught exception
                // is logged and also yields zero.
                var currentFileLength = file.FileHeader.LastSaved.TimeUtc.Subtract(file.FileHeader.FirstSaved.TimeUtc)
                    .TotalDays;
                return Math.Max(0.0, currentFileLength);
            }
            catch (ArgumentOutOfRangeException e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error in datetime.subtract ()");
                return 0;
            }
        }

        public static double GetDeepnessBetweenTwoFiles(IFile first, IFile second, double maxHoleSizeForDeepnessCalculationInDays)
        {
            try
            {
                var holeSizeBetweenTwoFiles = second.FileHeader.FirstSaved.TimeUtc
                    .Subtract(first.FileHeader.LastSaved.TimeUtc).TotalDays;
                holeSizeBetweenTwoFiles = Math.Max(0.0, holeSizeBetweenTwoFiles);
                // The gap is dropped rather than clipped. With a 1-day limit, a 0.5-day gap counts
                // 0.5, while a 1-day or 3-day gap counts 0.
                if (holeSizeBetweenTwoFiles >= maxHoleSizeForDeepnessCalculationInDays)
                {
                    holeSizeBetweenTwoFiles = 0;
                }

                return holeSizeBetweenTwoFiles;
            }
            catch (ArgumentOutOfRangeException e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error in datetime.subtract ()");
                return 0;
            }
        }
        
        /// <summary>
        /// Applies the same rule as between two files, with time in place of the second file's
        /// start. GetSourceDeepnessInDays uses it for the span from the newest file to now.
        /// </summary>
        public static double GetDeepnessBetweenFileAndTime(IFile file, DateTime time, double maxHoleSizeForDeepnessCalculationInDays)
        {
            try
            {
                var holeSizeBetweenTwoFiles = time
                    .Subtract(file.FileHeader.LastSaved.TimeUtc).TotalDays;
                holeSizeBetweenTwoFiles = Math.Max(0.0, holeSizeBetweenTwoFiles);
                if (holeSizeBetweenTwoFiles >= maxHoleSizeForDeepnessCalculationInDays)
                {
                    holeSizeBetweenTwoFiles = 0;
                }

                return holeSizeBetweenTwoFiles;
            }
            catch (ArgumentOutOfRangeException e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error in datetime.subtract ()");
                return 0;
            }
        }
    }
}
