/*
 * Pairs a writing status with write options. The one-argument constructor supplies a new default
 * WriteOptions.
 */
using LongTermArchiveService.Archive.NewArchive;

namespace App.Archive
{
    internal struct WriteResult
    {
        public readonly WritingStatuses Status;
        public readonly WriteOptions Details;

        public WriteResult(WritingStatuses status)
            : this(status, new WriteOptions())
        {
        }

        public WriteResult(WritingStatuses status, WriteOptions details)
        {
            Status = status;
            Details = details;
        }
    }
}
