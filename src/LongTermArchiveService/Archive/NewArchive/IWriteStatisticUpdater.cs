/*
 * Accepts a MediaChunk together with a drive id for statistics processing.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IWriteStatisticUpdater
    {
        void ProcessChunk(Guid driveId, MediaChunk mediaChunk);
    }
}
