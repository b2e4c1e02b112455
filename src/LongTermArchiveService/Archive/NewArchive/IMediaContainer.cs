/*
 * Archive operations keyed by the public MediaDescription type. They cover queued chunk writing
 * with a per-drive flush that takes a timeout and returns a bool, reader creation, loading and
 * unloading the archive, and deleting by source. They also shrink and close a file and report
 * pending-write counters and archive size per drive.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IMediaContainer
    {
        void WriteAsync(MediaChunk mediaChunk);
        bool FlushPendingWriteChunks(Guid driveId, int timeout);
        IMediaReader<MediaDescription> CreateMediaReader(MediaDescription mediaDescription, bool needDeepLogging);
        void LoadAchive();
        void UnloadAchive();
        IEnumerable<ArchiveDescriptionInfo> GetArchiveDescriptionInfos();
        void UpdateDescriptionsFiles();
        IArchivePendingWriteCounters GetPendingWriteCounters();
        void DeleteFilesForSources(IEnumerable<Guid> sourcesIds);
        void ShrinkAndCloseFile(MediaDescription mediaDescription);
        long GetArchiveSizeOnDriveInBytes(Guid driveId);
    }
}
