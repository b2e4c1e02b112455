/*
 * Groups three lists whose items are each paired with a time: files to add, files to delete and
 * indexes to delete. The fields are readonly, but the contents of the lists can change.
 */
using System.Collections.Generic;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal class PendingElements
    {
        public readonly List<ValueWithTime<FileWithPtr>> AdditionFiles = new List<ValueWithTime<FileWithPtr>>();
        public readonly List<ValueWithTime<FileWithPtr>> DeletionFiles = new List<ValueWithTime<FileWithPtr>>();
        public readonly List<ValueWithTime<ArchiveIndex>> DeletionIndexes = new List<ValueWithTime<ArchiveIndex>>();
    }
}
