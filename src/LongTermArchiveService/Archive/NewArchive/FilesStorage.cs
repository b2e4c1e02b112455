/*
 * Holds archive file handles in the order Add is called, plus a two-way chain of neighbour links
 * so callers can step forward or back from a file. The list serves first, last, count and ordered
 * enumeration, and the hash set answers membership. A MinTimeHolder tracks per-drive earliest
 * times, and a SourceDeepnessUpdater is told of each add and remove. Enumeration and stepping skip
 * files on unavailable drives, but FirstFile and LastFile do not.
 */
using System.Collections.ObjectModel;

namespace LongTermArchiveService.Archive.NewArchive;

internal class FilesStorage : IFilesStorage
{
    private readonly SourceDeepnessUpdater _deepnessUpdater;
    private readonly IDrivesAvailability _drivesAvailability;
    /// <summary>
    /// Insertion order is taken as time order, so FirstFile, LastFile and FilesSortedByTime rely on
    /// callers adding files oldest first.
    /// </summary>
    private readonly List<nint> _files = new();
    private readonly Dictionary<nint, nint> _nextFile = new();
    private readonly Dictionary<nint, nint> _prevFile = new();
    private readonly HashSet<nint> _currentFiles = new();
    private readonly MinTimeHolder _minTimeHolder = new();
    private readonly Guid _id;

    public Guid Id
    {
        get => _id;
    }

    public FilesStorage(IDrivesAvailability drivesAvailability, double maxHoleSizeForDeepnessCalculationInDays)
    {
        _id = Guid.NewGuid();
        _drivesAvailability = drivesAvailability;
        // The updater gets a read-only wrapper over _files rather than a copy, so it sees every
        // later change to the list.
        var filesForDeepnessUpdater = new ReadOnlyCollection<IntPtr>(_files);
        _deepnessUpdater =
            new SourceDeepnessUpdater(filesForDeepnessUpdater, maxHoleSizeForDeepnessCalculationInDays);
    }

    public double GetDeepnessInDays()
    {
        return _deepnessUpdater.GetDeepnessInDays();
    }

    public void Add(FileWithPtr fileWithPtr)
    {
        var curPtr = fileWithPtr.IntPtr;
        // This call comes before the pointer is appended, so the updater's view of _files does not
        // yet include the new file.
        _deepnessUpdater.UpdateDeepnessWhenAddFile(fileWithPtr);
        if (_files.Count > 0)
        {
            // Links the previous last file and the new one in both directions; the first file ever
            // added gets no links.
            _nextFile[_files[^1]] = curPtr;
            _prevFile[curPtr] = _files[^1];
        }

        _currentFiles.Add(curPtr);
        _files.Add(curPtr);
        _minTimeHolder.AddFile(fileWithPtr);
    }

    public void Remove(FileWithPtr fileWithPtr)
    {
        var curPtr = fileWithPtr.IntPtr;
        // As in Add, the updater is told before the list changes.
        _deepnessUpdater.UpdateDeepnessWhenRemoveFile(fileWithPtr);
        _files.Remove(curPtr);
        _currentFiles.Remove(curPtr);
        _minTimeHolder.Remove(fileWithPtr);
        // For a middle file, its neighbours are joined: removing B from A, B, C leaves next[A] = C
        // and prev[C] = A.
        if (_prevFile.ContainsKey(curPtr) && _nextFile.ContainsKey(curPtr))
        {
            var prevPtr = _prevFile[curPtr];
            var nextPtr = _nextFile[curPtr];
            _nextFile[prevPtr] = nextPtr;
            _prevFile[nextPtr] = prevPtr;
            _nextFile.Remove(curPtr);
            _prevFile.Remove(curPtr);
        }
        else if (_prevFile.ContainsKey(curPtr))
        {
            // For the last file in the chain, its predecessor loses its next link.
            _nextFile.Remove(_prevFile[curPtr]);
            _prevFile.Remove(curPtr);
        }
        else if (_nextFile.ContainsKey(curPtr))
        {
            // For the first file in the chain, its successor loses its previous link; a lone file
            // has neither link, so nothing changes.
            _prevFile.Remove(_nextFile[curPtr]);
            _nextFile.Remove(curPtr);
        }
    }

    public FileWithPtr FirstFile
    {
        get
        {
            if (_files.Count == 0)
            {
                return null;
            }

            return new FileWithPtr((IFile)File.GetFile(_files[0]), _files[0]);
        }
    }

    public FileWithPtr LastFile
    {
        get
        {
            if (_files.Count == 0)
            {
                return null;
            }

            var intPtr = _files[^1];
            return new FileWithPtr((IFile)File.GetFile(intPtr), intPtr);
        }
    }

    public int Count => _files.Count;

    public IEnumerable<FileWithPtr> FilesSortedByTime
    {
        get
        {
            foreach (var ptr in _files)
            {
                var file = (IFile)File.GetFile(ptr);
                // Files on unavailable drives are left out without being removed, so this can
                // yield fewer items than Count.
                if (_drivesAvailability.IsDriveAvailable(file.FileInitializer.DriveId, false))
                {
                    yield return new FileWithPtr(file, ptr);
                }
            }
        }
    }

    public IEnumerable<FileWithPtr> FilesReversed
    {
        get
        {
            for (var i = _files.Count - 1; i >= 0; i--)
            {
                var ptr = _files[i];
                var file = (IFile)File.GetFile(ptr);
                if (_drivesAvailability.IsDriveAvailable(file.FileInitializer.DriveId, false))
                {
                    yield return new FileWithPtr(file, ptr);
                }
            }
        }
    }

    public long TotalFilesSizeInBytes => throw new NotImplementedException();

    public FileWithPtr TryGetNextFile(FileWithPtr fileWithPtr)
    {
        return TryGetNextOrPrevFile(fileWithPtr, _nextFile, _currentFiles, _drivesAvailability);
    }

    public FileWithPtr TryGetPrevFile(FileWithPtr fileWithPtr)
    {
        return TryGetNextOrPrevFile(fileWithPtr, _prevFile, _currentFiles, _drivesAvailability);
    }

    public bool Contains(FileWithPtr fileWithPtr)
    {
        return _currentFiles.Contains(fileWithPtr.IntPtr);
    }

    public void ChangeFileSize(FileWithPtr file, long changedBytes)
    {
        throw new NotImplementedException();
    }

    public bool TryGetMinTimeOnDrive(Guid driveId, out DateTime result)
    {
        return _minTimeHolder.TryGetMinTime(driveId, out result);
    }

    /// <summary>
    /// Walks the given link map from the file, skipping neighbours no longer in currentFiles and
    /// neighbours whose drive is unavailable, until one qualifies; it returns null when the chain
    /// ends. It is used with _nextFile for forward steps and _prevFile for backward ones.
    /// </summary>
    private FileWithPtr TryGetNextOrPrevFile(FileWithPtr file, Dictionary<nint, nint> next,
        HashSet<nint> currentFiles, IDrivesAvailability drivesAvailability)
    {
        var ptr = file.IntPtr;
        while (true)
        {
            if (!next.ContainsKey(ptr))
            {
                return null;
            }

            var nextPtr = next[ptr];
            if (!currentFiles.Contains(nextPtr))
            {
                ptr = nextPtr;
                continue;
            }

            var nextFile = File.GetFile(nextPtr);
            if (!drivesAvailability.IsDriveAvailable(nextFile.FileInitializer.DriveId, false))
            {
                ptr = nextPtr;
                continue;
            }

            return new FileWithPtr((IFile)nextFile, nextPtr);
        }
    }
}
