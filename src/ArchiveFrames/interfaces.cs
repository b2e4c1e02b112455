/*
 * Internal contracts for the archive code: a position store keyed by Guid, a disposable archive
 * reader that yields chunk cursors, session and track queries, and a chunk builder.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.ServiceModel;
using Serilog;
using NewArchive = LongTermArchiveService.Archive.NewArchive;

namespace ArchiveFrames
{
    internal interface IPositionStore
    {
        PositionEntry FindPosition(PositionKey key, long position);

        bool IsComplete();

        long GetOffset(Guid id);

        void SetOffset(Guid id, long offset);

        void SetTimestamp(Guid id, long timestamp);
    }

    internal interface IArchiveReader : IDisposable
    {
        ArchiveTarget CurrentFrame { get; }

        /// <summary>
        /// MediaContinuousReader calls this with strict set to true for its initial searches and
        /// false for its nearest-I-frame fallback.
        /// </summary>
        ChunkCursor Read(DateTime time, NewArchive.SearchTypes searchType, bool strict);

        ReadResult GetResult();
    }

    internal interface ISessionInfo
    {
        [IgnoreDataMember]
        Guid SessionId { get; }

        [IgnoreDataMember]
        bool IsActive { get; }

        int GetTrackCount();

        bool HasTrack(int track);

        bool IsTrackEnabled(int track);
    }

    internal interface IChunkBuilder
    {
        BuiltChunk BuildChunk(ArchiveSource source);
    }
}
