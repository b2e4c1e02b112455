/*
 * Combinable flags with Success as 0; for example, AbnormalTimeOffset | Skipped gives 6.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    [Flags]
    internal enum WritingStatuses
    {
        Success = 0,
        FileAlreadyClosedForWriting = 1,
        AbnormalTimeOffset = 2,
        Skipped = 4
    }
}
