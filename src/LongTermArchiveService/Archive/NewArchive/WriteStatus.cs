/*
 * Result of a write: Success, or one of DependencesError, DiskError or UndefinedError.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public enum WriteStatus
    {
        Success = 0,
        DependencesError = 1,
        DiskError = 2,
        UndefinedError = 3
    }
}
