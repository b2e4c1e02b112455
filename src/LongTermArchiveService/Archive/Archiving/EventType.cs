/*
 * Open is declared before Close, so when two events have the same time, FragmentEvent.CompareTo
 * sorts the Open event first.
 */
namespace LongTermArchiveService.Archive.Archiving
{
    internal enum EventType
    {
        Open,
        Close
    }
}
