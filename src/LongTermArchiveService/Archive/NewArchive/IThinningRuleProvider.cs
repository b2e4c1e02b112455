
/*
 * Returns the ThinningRule that applies to one internal media description.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IThinningRuleProvider
    {
        ThinningRule GetThinningRule(MediaDescriptionInternal mediaDescription);
    }
}
