/*
 * Static helpers for reading media chunks from archive files: they classify reader status, convert
 * chunk descriptors into chunks with their dependencies, filter them for key-frame-only or
 * minimum-interval reading, and move a search from one archive file to its neighbour.
 */
using System;
using System.Linq;
using LongTermArchiveService.Archive.NewArchive;
namespace ArchiveCore
{
    internal class ChunkReadingHelper
    {
        public static bool CanStartReading(ChunkReader reader)
        {
            return reader.GetStatus() == FileReadingStatuses.Success || reader.GetStatus() == FileReadingStatuses.NeedDependens;
        }

        public static bool IsReadingFinished(ChunkReader reader)
        {
            return reader.GetStatus() == FileReadingStatuses.ReachEndOfFile || reader.GetStatus() == FileReadingStatuses.ReadErrorOccured;
        }

        /// <summary>
        /// Each accepted chunk is written at dstIndex, which then advances, and prevItem becomes
        /// the last accepted chunk so filtering carries across calls; readItems needs room past
        /// dstIndex for the whole batch.
        /// </summary>
        public static void AppendChunksWithDependencies(ref MediaChunkWithDependencies prevItem, MediaChunkWithDependencies[] readItems, ChunkDescriptor[] mediaChunk, ReadOptions soundSettings, ref int dstIndex)
        {
            foreach (var item in ConvertChunks(mediaChunk))
            {
                if (ShouldAppendChunk(prevItem, item, soundSettings))
                {
                    readItems[dstIndex++] = item;
                    prevItem = item;
                }
            }
        }

        private static bool ShouldAppendChunk(MediaChunkWithDependencies prevItem, MediaChunkWithDependencies curItem, ReadOptions soundSettings)
        {
            if (curItem == null)
            {
                return false;
            }
            // Only frame number 0 survives when KeyFramesOnly is set.
            if (curItem.Chunk.Frame.Header.FrameNumber > 0 && soundSettings.KeyFramesOnly)
            {
                return false;
            }
            if (prevItem == null)
            {
                return true;
            }
            // A non-zero frame must directly follow the last accepted one: after frame 4, frame 5
            // passes and frame 6 is dropped. Because prevItem is the last accepted chunk, a frame
            // dropped for the interval breaks the chain: 3 kept, 4 too close, then 5 is rejected
            // too until the next frame 0.
            if (curItem.Chunk.Frame.Header.FrameNumber > 0 && curItem.Chunk.Frame.Header.FrameNumber != prevItem.Chunk.Frame.Header.FrameNumber + 1)
            {
                return false;
            }
            // The gap is measured in milliseconds in either direction: chunks 40 ms apart pass
            // when MinIntervalMs is 40 or less.
            return Math.Abs(prevItem.Chunk.Frame.Header.Time.Subtract(curItem.Chunk.Frame.Header.Time).TotalSeconds) * 1000.0 >= soundSettings.MinIntervalMs;
        }

        private static System.Collections.Generic.IEnumerable<MediaChunkWithDependencies> ConvertChunks(ChunkDescriptor[] chunks)
        {
            MediaChunkWithDependencies[] array = new MediaChunkWithDependencies[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                // Null descriptors stay null at the same index and are later dropped by
                // ShouldAppendChunk.
                if (chunks[i] != null)
                {
                    array[i] = new MediaChunkWithDependencies
                    {
                        Chunk = DriveFileMapper.ToSnapshot(chunks[i].Chunk),
                        Dependencies =  DriveFileMapper.ToSnapshots(chunks[i].Dependencies)
                    };
                }
            }
            return array;
        }

        public static MediaStreamResult BuildMediaStreamResult(ChunkDescriptor[] mediaChunk)
        {
            // Every non-null descriptor is kept at its own index without filtering, and nulls
            // remain for RemoveNullChunks to compact; Status is always Success.
            var mediaStreamData = new MediaStreamResult
            {
                Status = MediaStreamStatuses.Success,
                Chunks = new MediaChunkWithDependencies[mediaChunk.Length]
            };

            for (var i = 0; i < mediaChunk.Length; i++)
            {
                if (mediaChunk[i] != null)
                {
                    mediaStreamData.Chunks[i] = new MediaChunkWithDependencies
                    {
                        Chunk = DriveFileMapper.ToSnapshot(mediaChunk[i].Chunk),
                        Dependencies =  DriveFileMapper.ToSnapshots(mediaChunk[i].Dependencies)
                    };
                    
                }
            }

            return mediaStreamData;
        }

        public static ChunkReader FindNearestChunk(ReadOptions soundSettings, ArchiveMatch reader)
        {
            // Backward reading starts from the file's end time, forward reading from its start
            // time.
            return reader.OpenReader((soundSettings.Backward ? reader.GetFile().Index.FileHeader.EndTime : reader.GetFile().Index.FileHeader.StartTime).ToSearchTime(), SearchTypes.Nearest, false);
        }

        public static ArchiveMatch SwitchSearchTarget(bool back, ArchiveMatch prevReader, IArchiveSearchable readerManager)
        {
            ArchiveMatch currentReader = prevReader;
            // The neighbour is looked up before the old match is disposed, because the lookup uses
            // its file; the empty using block only disposes the previous match.
            prevReader = back ? readerManager.FindByOwner(prevReader.GetFile()) : readerManager.FindByKey(prevReader.GetFile());
            using (currentReader)
            {
            }
            return prevReader;
        }

        public static MediaChunkWithDependencies[] RemoveNullChunks(MediaChunkWithDependencies[] chunks)
        {
            return chunks.Where(item => item != null).ToArray();
        }
    }
}
