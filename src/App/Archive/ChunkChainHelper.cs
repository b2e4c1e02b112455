/*
 * Converts chunk descriptors read from the archive into media chunks and decides which of them
 * form a continuous chain. CollectChain maps a batch and keeps each chunk that passes
 * IsNextInChain against the last chunk kept. It writes kept chunks into the caller's buffer and
 * moves the caller's last and count forward, so successive batches continue the same chain. The
 * other helpers test the cursor's reading status, build a full read result, place a cursor in a
 * session's file, and swap a session for its neighbour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.NewArchive;

namespace App.Archive
{
    class ChunkChainHelper
    {
        /// <summary>
        /// Reading may go on when the status is zero or NeedDependens; any other status stops it.
        /// </summary>
        public static bool CanContinueReading(ReadCursor cursor) => cursor.FileReadingStatus() is 0 or FileReadingStatuses.NeedDependens;

        public static bool IsReadEnded(ReadCursor cursor) => cursor.FileReadingStatus() is FileReadingStatuses.ReachEndOfFile or FileReadingStatuses.ReadErrorOccured;

        /// <summary>
        /// result must have room for count plus the number of descriptors, because each accepted
        /// chunk is written at index count and count then grows by one.
        /// </summary>
        public static void CollectChain(ref MediaChunkWithDependencies last, MediaChunkWithDependencies[] result, ChunkDescriptor[] descriptors, EncoderOptions options, ref int count)
        {
            foreach (var x in MapChunks(descriptors))
            {
                if (IsNextInChain(last, x, options))
                {
                    result[count++] = x;
                    last = x;
                }
            }
        }

        private static bool IsNextInChain(MediaChunkWithDependencies previous, MediaChunkWithDependencies next, EncoderOptions options)
        {
            if (next == null)
            {
                return false;
            }
            // With caching enabled, any chunk whose DependenciesCount is above zero is left out of the
            // chain.
            if (next.Chunk.MediaChunk.FrameInfo.DependenciesCount > 0 && options.EnableCache)
            {
                return false;
            }
            // When there is no previous chunk, the first chunk that gets past the checks above
            // starts the chain.
            if (previous == null)
            {
                return true;
            }
            // A positive DependenciesCount must be exactly one more than the previous chunk's value, so a
            // gap or a repeat breaks the chain.
            if (next.Chunk.MediaChunk.FrameInfo.DependenciesCount > 0 && next.Chunk.MediaChunk.FrameInfo.DependenciesCount != previous.Chunk.MediaChunk.FrameInfo.DependenciesCount + 1)
            {
                return false;
            }
            // Chunks closer in time than options.Level milliseconds are dropped. With chunks 40 ms
            // apart, a Level of 40 keeps the next chunk and a Level of 50 skips it.
            return Math.Abs((previous.Chunk.MediaChunk.FrameInfo.PayloadTimeUtc - next.Chunk.MediaChunk.FrameInfo.PayloadTimeUtc).TotalSeconds) * 1000 >= options.Level;
        }

        private static IEnumerable<MediaChunkWithDependencies> MapChunks(ChunkDescriptor[] descriptors)
        {
            // Slots for null descriptors stay null, so IsNextInChain skips them.
            var items = new MediaChunkWithDependencies[descriptors.Length];
            for (int i = 0; i < descriptors.Length; i++)
            {
                if (descriptors[i] != null)
                {
                    items[i] = new MediaChunkWithDependencies
                    {
                        Chunk = ChunkMapper.ConvertToMediaReadChunk(descriptors[i].Chunk),
                        Dependencies = ChunkMapper.ConvertToMediaReadChunks(descriptors[i].DependenciesOfChunk)
                    };
                }
            }
            return items;
        }

        public static ChunkReadResult BuildReadResult(ChunkDescriptor[] descriptors)
        {
            var result = new ChunkReadResult()
            {
                MediaStreamStatus = MediaStreamStatuses.Success,
                Results = new MediaChunkWithDependencies[descriptors.Length]
            };

            // Unlike CollectChain, every descriptor keeps its index here, and null descriptors
            // leave null slots that WhereNotNull can remove.
            for (int i = 0; i < descriptors.Length; i++)
            {
                if (descriptors[i] != null)
                {
                    result.Results[i] = new MediaChunkWithDependencies()
                    {
                        Chunk = ChunkMapper.ConvertToMediaReadChunk(descriptors[i].Chunk),
                        Dependencies = ChunkMapper.ConvertToMediaReadChunks(descriptors[i].DependenciesOfChunk)
                    };

                }
            }

            return result;
        }

        /// <summary>
        /// EnableSync selects the time of the FirstSaved marker in the file header as the search
        /// point, otherwise the LastSaved marker; the search is for the nearest match.
        /// </summary>
        public static ReadCursor FindNearestChunk(EncoderOptions options, ReadSession session)
        {
            return session.Initialize(
                options.EnableSync
                    ? session.FileWithPtr()
                        .File.FileHeader.FirstSaved.TimeUtc()
                    : session.FileWithPtr().File.FileHeader.LastSaved.TimeUtc(),
                SearchTypes.Nearest,
                false);
        }

        /// <summary>
        /// The new session is built from the old one's FileWithPtr value before the old session is
        /// disposed, so that order must stay.
        /// </summary>
        public static ReadSession ReplaceSession(bool useFirst, ReadSession session, SessionFactory factory)
        {
            var previousCut = session;
            // useFirst picks the factory's next reader; otherwise the factory's previous reader is
            // used.
            session = useFirst
                ? factory.TryCreateNextReader(session.FileWithPtr())
                : factory.TryCreatePrevReader(session.FileWithPtr());

            previousCut?.Dispose();
            return session;
        }

        public static MediaChunkWithDependencies[] WhereNotNull(MediaChunkWithDependencies[] chunks)
        {
            // Returns a new array with the null slots removed and the order kept.
            return chunks.Where(item => item != null).ToArray();
        }
    }
}
