/*
 * Chooses the byte size of a new archive file from the drive's configured one-file length. That
 * length is scaled up on large drives and for channels archived continuously.
 */
using LongTermArchiveService.Archive.Config;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class FileSizeCalculator : IFileSizeCalculator
    {
        private readonly IChannelArchiveModeProvider _channelArchiveModeProvider;

        public FileSizeCalculator(IChannelArchiveModeProvider channelArchiveModeProvider)
        {
            _channelArchiveModeProvider = channelArchiveModeProvider;
        }

        public long CalculateFileSizeInBytes(FileCreateInfo fileCreateInfo, IStorageDrive storageDrive)
        {
            // меньше 100 Гб
            if (storageDrive.StorageDriveInfo.MaxStorageBytes < 107374182400L)
            {
                // Drives under this size skip both multipliers, whatever the channel mode.
                return storageDrive.StorageDriveInfo.OneFileLengthInBytes;
            }

            long result = storageDrive.StorageDriveInfo.OneFileLengthInBytes;

            int multiplierByArchiveMode = GetMultiplierByArchiveMode(fileCreateInfo.FileCreationInfo.MediaDescriptionInternal.MediaDescription);
            int multiplierByArchiveSize = GetMultiplierByArchiveSize(storageDrive.StorageDriveInfo.MaxStorageBytes);

            // For example, a 2 TB drive (multiplier 2) with an AlwaysOn channel (multiplier 4)
            // gives 8 times the base length. A 500 GB drive with any other mode keeps the base
            // length.
            result *= multiplierByArchiveMode * multiplierByArchiveSize;
            return result;
        }

        private static int GetMultiplierByArchiveSize(long maxStorageBytes)
        {
            // без множителя  - меньше 1.5 Тб
            if (maxStorageBytes < 1649267441664L)
            {
                return 1;
            }

            // множитель 2 - от 1.5 до 4 Тб
            if (maxStorageBytes < 4398046511104L)
            {
                return 2;
            }

            //множитель 4 - от 4Тб
            return 4;
        }

        private int GetMultiplierByArchiveMode(MediaDescription mediaDescription)
        {
            int result = 1;

            // Only AlwaysOn changes the size; every other mode keeps the multiplier at 1.
            if (_channelArchiveModeProvider.GetChannelArchiveMode(mediaDescription) == ChannelArchiveModes.AlwaysOn)
            {
                result *= 4;
            }

            return result;
        }
    }
}
