/*
 * Pairs a storage drive with its usage percentage in mutable public fields.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal class StorageDriveWithPercentageUse
    {
        //Привод
        public IStorageDrive StorageDrive;
        //Процент занятости привода
        public double PercentageUse;
    }
}
