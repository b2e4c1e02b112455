/*
 * Immutable value pairing a writing status with a hard link; without a link argument, a newly
 * constructed HardLink fills that field.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct WritingResult
    {
        public readonly WritingStatuses WritingStatus;
        public readonly HardLink HardLink;
        public WritingResult(WritingStatuses writingStatuses)
            : this(writingStatuses, new HardLink())
        {
        }
        public WritingResult(WritingStatuses writingStatus, HardLink hardLink)
        {
            this.WritingStatus = writingStatus;
            this.HardLink = hardLink;
        }
    }
}
