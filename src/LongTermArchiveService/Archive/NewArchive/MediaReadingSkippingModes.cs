/*
 * Selects whether reading returns all media data or only independent media data.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    public enum MediaReadingSkippingModes
    {
        NoSkipping = 0,
        IndependentMediaDataOnly = 1
    }
}
