/*
 * Writes diagnostic lines about archive file deletion to the logger named by DeletingLoggerName.
 * Each public method returns at once while EnableLogArchiveDeletingFiles is false, which is its
 * value here, so nothing is logged and no cache is locked or scanned. When enabled, the per-file
 * method formats one file's ids and saved times. The two LogDescriptions overloads summarise each
 * description cache by its oldest qualifying file, using the checks in FileWithPtrUtils to skip
 * files. Those checks call back into LogFileWithPtrInfo, so the same flag gates them too.
 */
using System.Text;

namespace LongTermArchiveService.Archive.NewArchive;

internal static class FilesDeletingDebugUtils
{
    /// <summary>
    /// This field is initialised from a const, whose value is fixed at compile time, so declaring
    /// DeletingLoggerName below it does not leave the name unset.
    /// </summary>
    public static readonly IMcLogger DeletingLog = CynobexLogMgr.GetLogger(DeletingLoggerName);

    private const string DeletingLoggerName = "ArchiveErase";
    private static readonly bool EnableLogArchiveDeletingFiles = false;

    public static void LogFileWithPtrInfo(FileWithPtr fileWithPtr, string msg)
    {
        if (!EnableLogArchiveDeletingFiles)
        {
            return;
        }

        var file = fileWithPtr.File;
        var srcId = file.FileInitializer.Description.MediaDescription.SrcId;
        var thinningLayer = file.FileInitializer.Description.ThinningLayer;
        var fileId = file.FileInitializer.FileId;
        var time1 = file.FileHeader.FirstSaved.TimeUtc;
        var time2 = file.FileHeader.LastSaved.TimeUtc;

        // Fields are tab-separated. GUIDs use the N format (32 hex digits, no hyphens) and times
        // use the general G format, with the caller's reason in brackets at the end.
        var log = $"SrcId:{srcId:N}\t" + $"N:({thinningLayer})\t" + $"FID {fileId:N}\t" +
                  $"FFS [{time1:G}]\t" + $"FLS [{time2:G}]\t" + $"[{msg}]";

        DeletingLog.LogInfo(log);
    }

    public static void LogDescriptionShort(ICacheForOneDescription cacheForOneDescription, string msg)
    {
        if (!EnableLogArchiveDeletingFiles)
        {
            return;
        }

        var thinningLayer = cacheForOneDescription.Description.ThinningLayer;
        var mediaType = cacheForOneDescription.Description.MediaDescription.MediaType;
        var archiveType = cacheForOneDescription.Description.MediaDescription.ArchiveType;
        DeletingLog.LogInfo($"N: ({thinningLayer}/{mediaType}/{archiveType}) " +
                            $"ID: ({cacheForOneDescription.Description.MediaDescription.SrcId:N}) " +
                            $"[{msg}]");
    }

    public static void LogDescriptions(List<ICacheForOneDescription> localDescriptionList, string msg)
    {
        if (!EnableLogArchiveDeletingFiles)
        {
            return;
        }

        // The first line is the caller's message, and one summary line per description follows it.
        var logString = new StringBuilder();
        logString.AppendLine(msg);
        var now = DateTime.UtcNow;
        foreach (var cacheForOneDescription in localDescriptionList)
        {
            var count = 0;
            Guid fileId = Guid.Empty;
            // These defaults are what gets logged when the cache is empty or every file is
            // skipped: the times print as DateTime.MaxValue and all deepness values as zero.
            var fileFirstSaved = DateTime.MaxValue;
            var fileLastSaved = DateTime.MaxValue;
            var currentDeepness = 0D;
            var minDeepness = 0D;
            var maxDeepness = 0D;
            var thinningLayer = cacheForOneDescription.Description.ThinningLayer;
            var mediaType = cacheForOneDescription.Description.MediaDescription.MediaType;
            var archiveType = cacheForOneDescription.Description.MediaDescription.ArchiveType;
            // The cache's lock is held only while its count and files are read; the log text is
            // built after the lock is released.
            lock (cacheForOneDescription.ObjLocker)
            {
                count = cacheForOneDescription.Count;
                if (count != 0)
                {
                    // Files come oldest first, so the loop stops at the first one that is neither
                    // being written nor awaiting deletion, and captures that file's times and the
                    // cache's deepness limits.
                    foreach (var fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                    {
                        if (FileWithPtrUtils.IsFileWritingOrWaitingDeletion(fileWithPtr)) continue;

                        var header = fileWithPtr.File.FileHeader;
                        fileFirstSaved = header.FirstSaved.TimeUtc;
                        fileLastSaved = header.LastSaved.TimeUtc;
                        var fileInitializer = fileWithPtr.File.FileInitializer;
                        fileId = fileInitializer.FileId;
                        // Age in days since the file was last saved; for example, a LastSaved 36
                        // hours before now gives 1.5, which F4 prints as 1.5000.
                        currentDeepness = (now - fileLastSaved).TotalDays;
                        minDeepness = cacheForOneDescription.DeepnessInfo.MinArchiveDeepnessInDays;
                        maxDeepness = cacheForOneDescription.DeepnessInfo.MaxArchiveDeepnessInDays;
                        break;
                    }
                }
            }

            // count:D5 pads the count to five digits, so 42 prints as 00042.
            logString.AppendLine($"N: ({thinningLayer}/{mediaType}/{archiveType}/{count:D5}) MT({fileLastSaved:G}) " +
                                 $"Deep: ({minDeepness:F4} {currentDeepness:F4} {maxDeepness:F4}) " +
                                 $"ID: ({cacheForOneDescription.Description.MediaDescription.SrcId:N}) " +
                                 $"FFT: ([{fileFirstSaved:G} -- {fileLastSaved:G}]) FFID {fileId:N} ");
        }

        DeletingLog.LogInfo(logString.ToString());
    }

    /// <summary>
    /// Gives the same summary as the other overload, but a file counts only if it is also on one of
    /// storageDrives; the flag passed in is only echoed in the header line.
    /// </summary>
    public static void LogDescriptions(List<IStorageDrive> storageDrives,
        bool selectOverFilesExceedMinArhciveDeepness, List<ICacheForOneDescription> localDescriptionList, string msg)
    {
        if (!EnableLogArchiveDeletingFiles)
        {
            return;
        }

        var logString = new StringBuilder();
        logString.AppendLine($"{msg}, ExceedMinArhciveDeepness:({selectOverFilesExceedMinArhciveDeepness})");
        var now = DateTime.UtcNow;
        foreach (var cacheForOneDescription in localDescriptionList)
        {
            var count = 0;
            var fileId = Guid.Empty;
            var fileFirstSaved = DateTime.MaxValue;
            var fileLastSaved = DateTime.MaxValue;
            var currentDeepness = 0D;
            var minDeepness = 0D;
            var maxDeepness = 0D;
            var thinningLayer = cacheForOneDescription.Description.ThinningLayer;
            var mediaType = cacheForOneDescription.Description.MediaDescription.MediaType;
            var archiveType = cacheForOneDescription.Description.MediaDescription.ArchiveType;
            lock (cacheForOneDescription.ObjLocker)
            {
                count = cacheForOneDescription.Count;
                if (count != 0)
                {
                    foreach (var fileWithPtr in cacheForOneDescription.FilesSortedByTime)
                    {
                        if (FileWithPtrUtils.IsFileWritingOrWaitingDeletion(fileWithPtr))
                        {
                            continue;
                        }

                        // Files skipped here are on none of the given drives; if no file matches,
                        // the defaults above are logged.
                        if (FileWithPtrUtils.IsFileFromStorageDrive(fileWithPtr, storageDrives))
                        {
                            var header = fileWithPtr.File.FileHeader;
                            fileFirstSaved = header.FirstSaved.TimeUtc;
                            fileLastSaved = header.LastSaved.TimeUtc;
                            fileId = fileWithPtr.File.FileInitializer.FileId;
                            currentDeepness = (now - fileLastSaved).TotalDays;
                            minDeepness = cacheForOneDescription.DeepnessInfo.MinArchiveDeepnessInDays;
                            maxDeepness = cacheForOneDescription.DeepnessInfo.MaxArchiveDeepnessInDays;
                            break;
                        }
                    }
                }
            }

            logString.AppendLine($"N: ({thinningLayer}/{mediaType}/{archiveType}/{count:D5}) MT({fileLastSaved:G}) " +
                                 $"Deep: ({minDeepness:F4} {currentDeepness:F4} {maxDeepness:F4}) " +
                                 $"CUR > MIN ({currentDeepness > minDeepness}) " +
                                 $"ID: ({cacheForOneDescription.Description.MediaDescription.SrcId:N}) " +
                                 $"FFT: ([{fileFirstSaved:G} -- {fileLastSaved:G}]) FFID {fileId:N} ");
        }

        DeletingLog.LogInfo(logString.ToString());
    }
}
