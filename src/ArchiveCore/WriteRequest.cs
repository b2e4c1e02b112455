/*
 * Pairs a write status with an archive header; both fields are readonly, so they are set once in a
 * constructor.
 */
using LongTermArchiveService.Archive.NewArchive;

namespace ArchiveCore
{
    internal class WriteRequest
    {
        public readonly WriteStatus Status;
        public readonly ArchiveHeader Header;

        /// <summary>
        /// Chains to the two-argument constructor with a newly constructed ArchiveHeader.
        /// </summary>
        public WriteRequest(WriteStatus status) : this(status, new ArchiveHeader())
        {
        }

        public WriteRequest(WriteStatus status, ArchiveHeader header)
        {
            Status = status;
            Header = header;
        }
    }
}
