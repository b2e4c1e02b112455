namespace LongTermArchiveService.Archive.NewArchive
{
    public enum MediaStreamStatuses
    {
        Success = 0, //все нормально
        ReachEndOfArchive = 1 //закончились файлы в архиве
    }
}
