/*
 * Pairs a write status with a hard link; the one-argument constructor supplies a new default
 * HardLink when the caller has no link.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
    internal class WriteChunkResult
    {
        public readonly WriteStatus WriteStatus;
        public readonly HardLink HardLink;
        public WriteChunkResult(WriteStatus writeStatus)
            : this(writeStatus, new HardLink())
        {
        }
        public WriteChunkResult(WriteStatus writeStatus, HardLink hardLink)
        {
            this.WriteStatus = writeStatus;
            this.HardLink = hardLink;
        }
    }
}
