/*
 * Keeps one drive's file handles in the order they are added and reports the first handle's start
 * time.
 */
namespace LongTermArchiveService.Archive.NewArchive;

internal class MinTimeHolderOnDrive
{
    public void AddFile(FileWithPtr fileWithPtr)
    {
        var intPtr = fileWithPtr.IntPtr;
        _sortedFilesByTime.Add(intPtr);
    }

    public void RemoveFile(FileWithPtr fileWithPtr)
    {
        var intPtr = fileWithPtr.IntPtr;
        _sortedFilesByTime.Remove(intPtr);
    }

    /// <summary>
    /// Treats the first-added handle as the earliest, so the result holds only if files are added
    /// oldest first; when the list is empty, it returns false with DateTime.MaxValue.
    /// </summary>
    public bool TryGetMinTime(out DateTime minTime)
    {
        minTime = DateTime.MaxValue;
        if (_sortedFilesByTime.Any())
        {
            var intPtr = _sortedFilesByTime[0];
            var file = File.GetFile(intPtr);
            minTime = file.FileHeader.FirstSaved.TimeUtc;
            return true;
        }

        return false;
    }

    private readonly List<IntPtr> _sortedFilesByTime = new();
}
