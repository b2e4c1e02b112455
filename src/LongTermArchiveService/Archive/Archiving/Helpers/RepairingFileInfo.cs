/*
 * An immutable pairing of a native-sized integer file pointer with a FileLinks value.
 */
using LongTermArchiveService.Archive.NewArchive;
namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal class RepairingFileInfo
    {
        public readonly nint FilePtr;
        public readonly FileLinks FileLinks;

        public RepairingFileInfo(nint filePtr, FileLinks fileLinks)
        {
            FilePtr = filePtr;
            FileLinks = fileLinks;
        }
    }
}
