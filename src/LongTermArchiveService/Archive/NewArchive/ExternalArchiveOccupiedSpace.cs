/*
 * Keeps a cached figure of the bytes occupied on one archive logic drive, taken from the drive
 * records that the files repository returns rather than from the disk itself. The constructor
 * starts a worker that recomputes the figure every five seconds and stores it under _objLocker.
 * GetDriveOccupiedBytes only reads that cache, so callers never wait on the repository, and they
 * see 0 until the first pass ends.
 */
using System;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Util;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive;

//Данные о занятости места на диске по результатам из БД
internal class ExternalArchiveOccupiedSpace : IExternalArchiveOccupiedSpace
{
    private readonly Guid _logicDriveId;
    private readonly FilesInfoRepository _filesInfoRepository;
    /// <summary>
    /// Guards _lastCachedDriveOccupiedBytes, which the worker writes and callers read; reads and
    /// writes of a long are not guaranteed atomic by C#.
    /// </summary>
    private readonly object _objLocker = new();

    private int _lastCheckedDbFolderTicks;
    private long _lastCheckedDbFolderSizeInBytes;

    public ExternalArchiveOccupiedSpace(Guid logicDriveId, FilesInfoRepository filesInfoRepository)
    {
        if (filesInfoRepository == null) throw new ArgumentNullException(nameof(filesInfoRepository));

        _logicDriveId = logicDriveId;
        _filesInfoRepository = filesInfoRepository;

        ThreadWrapper.Run(UpdateCacheWork, $"ExternalArchiveOccupiedSpace drive={_logicDriveId}");
    }

    public long GetDriveOccupiedBytes()
    {
        lock (_objLocker)
        {
            return _lastCachedDriveOccupiedBytes;
        }
    }

    private long _lastCachedDriveOccupiedBytes;

    void UpdateCacheWork(ThreadArgs threadArgs)
    {
        try
        {
            while (threadArgs.IsNotCanceled)
            {
                var size = CalculateDriveOccupiedBytes();
                lock (_objLocker)
                {
                    _lastCachedDriveOccupiedBytes = size;
                }
                // A value read by GetDriveOccupiedBytes can be one interval plus one repository
                // query old.
                System.Threading.Thread.Sleep(5000);
            }
        }
        catch (Exception ex)
        {
            lock (_objLocker)
            {
                // An exception escaping the loop ends the worker for good, so from then on the
                // cache stays at 0.
                _lastCachedDriveOccupiedBytes = 0;
            }
            ArchiveLogger.ErrorLog.LogException(ex, $"ExternalArchiveOccupiedSpace drive={_logicDriveId}");
        }
    }

    private long CalculateDriveOccupiedBytes()
    {
        long result = 0;

        try
        {
            //Получим размер текущего архивного диска
            var driveInfo = _filesInfoRepository.GetLogicDrives().Find(drive => drive.archiveLogicDriveConfig.ArchiveLogicDriveId == _logicDriveId);

            if (driveInfo != null)
            {
                result += driveInfo.TotalBytes;
                // A negative TotalBytes is clamped to 0; a drive missing from the list, or a
                // repository error that is logged and swallowed, also yields 0.
                if (result < 0)
                    result = 0;
            }
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Error in getdriveoccupiedbytes ().");
        }

        return result;
    }
}
