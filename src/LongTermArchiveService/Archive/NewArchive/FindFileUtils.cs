/*
 * Time-based tests for searching archive files: which search types count as nearest, whether a
 * file fits a non-nearest search, and how far a file's saved range lies from the search time.
 */
using LongTermArchiveService.Domain.Logging;
namespace LongTermArchiveService.Archive.NewArchive;

internal class FindFileUtils
{
    public static bool IsNearestSearchType(SearchTypes searchTypes)
    {
        return searchTypes == SearchTypes.Nearest || searchTypes == SearchTypes.NearestIFrame;
    }

    public static bool IsFileSuitableForNotNearest(FileWithPtr fileForCheck, DateTime searchTimeUtc,
        SearchTypes searchType)
    {
        if (IsNearestSearchType(searchType))
        {
            return false;
        }

        var file = fileForCheck.File;
        // Greater and Less need the search time to fall strictly after the file's first save,
        // while other non-nearest types also accept an equal time. For FirstSaved 10:00 and a
        // search at 10:00, Greater gives false and the others give true.
        if (searchType is SearchTypes.Greater or SearchTypes.Less)
        {
            if (searchTimeUtc > file.FileHeader.FirstSaved.TimeUtc)
            {
                return true;
            }
        }
        else
        {
            if (searchTimeUtc >= file.FileHeader.FirstSaved.TimeUtc)
            {
                return true;
            }
        }

        return false;
    }

    public static TimeSpan GetDistanceToFile(FileWithPtr fileForCheck, DateTime searchTimeUtc, SearchTypes searchType)
    {
        try
        {
            TimeSpan firstDeltaTimeDistance;
            TimeSpan lastDeltaTimeDistance;
            var file = fileForCheck.File;
            if (file.FileHeader.FirstSaved.TimeUtc <= searchTimeUtc
                && searchTimeUtc <= file.FileHeader.LastSaved.TimeUtc)
            {
                return TimeSpan.Zero;
            }

            // Outside the range, the distance is to the closer end. For a file from 10:00 to 11:00
            // and a search at 11:30, the distances are 1:30 and 0:30, so the result is 0:30.
            firstDeltaTimeDistance = file.FileHeader.FirstSaved.TimeUtc.Subtract(searchTimeUtc).Duration();
            lastDeltaTimeDistance = file.FileHeader.LastSaved.TimeUtc.Subtract(searchTimeUtc).Duration();
            return firstDeltaTimeDistance < lastDeltaTimeDistance ? firstDeltaTimeDistance : lastDeltaTimeDistance;
        }
        catch (ArgumentOutOfRangeException e)
        {
            ArchiveLogger.ErrorLog.LogInfoException(e, "Error in datetime.subtract ().");
            return TimeSpan.Zero;
        }
    }

    public static bool IsFileSuitableForNearest(FileWithPtr fileForCheck, DateTime searchTimeUtc, SearchTypes searchType)
    {
        // Any nearest-type search accepts every file; the file and the time are not examined.
        if (!IsNearestSearchType(searchType))
        {
            return false;
        }

        return true;
    }
}
