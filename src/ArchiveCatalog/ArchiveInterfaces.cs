/*
 * Declares the contracts the catalog code is written against: storage that hands out frame
 * channels keyed by ArchiveKey2 and reports sizes and stats, a listener for written frames, a
 * queue of ArchiveIndex entries, and a disposable archive entry exposing its metadata.
 */
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using ArchiveCatalog;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ArchiveCatalog
{
    public interface IArchiveStorageProvider
    {
        IFrameChannel<ArchiveKey2> CreateFrameQueue(ArchiveKey2 key, bool create);

        long GetArchiveSize(Guid archiveId);

        ArchiveStats GetStats();
    }

    internal interface IFrameSizeCalculator
    {
        long CalculateFrameSize(FrameInfo frameInfo, StorageDrive drive);
    }

    public interface IArchiveListener
    {
        void OnFrameWritten(FrameWriteHandle handle);

        bool TryRemoveFrame(Guid recordId, int frameNumber);
    }

    internal interface IFrameQueue
    {
        void Enqueue(ArchiveIndex index);

        /// <summary>
        /// Returns false when nothing can be dequeued; on success it also hands back a list of
        /// entries grouped with the dequeued one.
        /// </summary>
        bool TryDequeue(out ArchiveIndex index, out List<ArchiveIndex> related);

        void Remove(ArchiveIndex index);
    }

    public interface IArchiveEntry : IArchiveMetadata, IDisposable
    {
        Guid GetId();

        DateTime GetCreatedUtc();

        bool GetIsComplete();

        FrameEncodingFormats GetFormat();
    }
}
