/*
 * Helpers for reading media across consecutive archive files. Status checks tell whether a
 * continuous reader holds data or whether reading must move to the next file. AddToResults
 * converts one file's chunks and appends those that pass the filters. It carries the last accepted
 * result and the count by ref, so filtering continues across file boundaries. GetNextFileReader
 * swaps in the adjacent file's reader and disposes the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    class MediaContiniusReaderUtils
    {

        /// <summary>
        /// NeedDependens counts as a successful start as well as Success.
        /// </summary>
        public static bool SuccessInitialize(IFileContiniusReader currentFileContiniusReader)
        {
            return currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.Success ||
                   currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.NeedDependens;
        }

        /// <summary>
        /// End of file and read errors are handled alike: both move on to the next file.
        /// </summary>
        public static bool IsNeedReadNextFile(IFileContiniusReader currentFileContiniusReader)
        {
            return currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.ReachEndOfFile ||
                   currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.ReadErrorOccured;
        }

        /// <summary>
        /// The results array must have room for every accepted chunk; null entries from partly
        /// filled reads are rejected by IsNeedAddResult.
        /// </summary>
        public static void AddToResults(ref MediaChunkWithDependencies lastSuccessReadResult, MediaChunkWithDependencies[] results, FileMediaChunkWithDependencies[] newResults, MediaReadParams mediaReadParams, ref int alreadyReadCount)
        {
            foreach (var readResult in ToMediaChunkWithDependencies(newResults))
            {
                if (IsNeedAddResult(lastSuccessReadResult, readResult, mediaReadParams))
                {
                    results[alreadyReadCount++] = readResult;
                    lastSuccessReadResult = readResult;
                }
            }
        }

        static bool IsNeedAddResult(MediaChunkWithDependencies lastSuccessReadResult, MediaChunkWithDependencies newResult, MediaReadParams mediaReadParams)
        {
            if (newResult == null)
                return false;
                                                    
            if (newResult.Chunk.MediaChunk.FrameInfo.DependenciesCount > 0 &&
                mediaReadParams.OnlyIndependent)
                return false;

            if (lastSuccessReadResult == null)
                return true;
            
            // A dependent chunk is kept only if its dependency count is exactly one more than the
            // last accepted chunk's, which keeps an unbroken chain. After a count of 2, a chunk
            // with 3 is kept and one with 5 is dropped; independent chunks (0) always pass this
            // check.
            if (newResult.Chunk.MediaChunk.FrameInfo.DependenciesCount > 0 &&
                (newResult.Chunk.MediaChunk.FrameInfo.DependenciesCount != lastSuccessReadResult.Chunk.MediaChunk.FrameInfo.DependenciesCount + 1))
                return false;

            // Drops a chunk closer in time than the skip interval to the last accepted one: 300 ms
            // apart with a skip of 500 is dropped.
            if (Math.Abs(lastSuccessReadResult.Chunk.MediaChunk.FrameInfo.PayloadTimeUtc
                            .Subtract(newResult.Chunk.MediaChunk.FrameInfo.PayloadTimeUtc)
                            .TotalSeconds) * 1000 < mediaReadParams.SkipTimeBetweenIndependentMs) return false;

            return true;
        }
        
        /// <summary>
        /// The output array keeps nulls in the same slots as the input.
        /// </summary>
        static IEnumerable<MediaChunkWithDependencies> ToMediaChunkWithDependencies(FileMediaChunkWithDependencies[] results)
        {
            var mediaReadingResults = new MediaChunkWithDependencies[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                if (results[i] != null)
                {
                    mediaReadingResults[i] = new MediaChunkWithDependencies
                    {
                        Chunk = FileMediaReadChunk.ConvertToMediaReadChunk(results[i].Chunk),
                        Dependencies = FileMediaReadChunk.ConvertToMediaReadChunks(results[i].DependenciesOfChunk)
                    };
                }
            }
            return mediaReadingResults;
        }

        /// <summary>
        /// The status is always Success here, and null slots are kept.
        /// </summary>
        public static MediaReadingResult ConvertFileToMediaReadingResult(FileMediaChunkWithDependencies[] results)
        {
            var mediaReadingResult = new MediaReadingResult
            {
                MediaStreamStatus = MediaStreamStatuses.Success,
                Results = new MediaChunkWithDependencies[results.Length]
            };
            for (int i = 0; i < results.Length; i++)
            {
                if (results[i] != null)
                {
                    mediaReadingResult.Results[i] = new MediaChunkWithDependencies
                    {
                        Chunk = FileMediaReadChunk.ConvertToMediaReadChunk(results[i].Chunk),
                        Dependencies = FileMediaReadChunk.ConvertToMediaReadChunks(results[i].DependenciesOfChunk)
                    };
                }
            }
            return mediaReadingResult;
        }

        public static IFileContiniusReader InitilizeFileContiniusReader(MediaReadParams mediaReadParams,
            IFileReader currentFileReader)
        {
            // Starts at the file's first saved time when reading forward and its last saved time
            // when reading backward, using a nearest search without dependencies.
            return currentFileReader.Initialize(mediaReadParams.ReadForward ?
                    currentFileReader.FileWithPtr.File.FileHeader.FirstSaved.TimeUtc :
                    currentFileReader.FileWithPtr.File.FileHeader.LastSaved.TimeUtc,
                SearchTypes.Nearest, false);
        }

        public static IFileReader GetNextFileReader(bool searchForward, IFileReader currentFileReader, IFileReaderCreator fileReaderCreator)
        {
            //Создаем новый, потом диспоузим старый
            var oldFileReader = currentFileReader;
            // The new reader must be created before disposal, because a disposed FileReader throws
            // from FileWithPtr.
            currentFileReader = searchForward ?
                fileReaderCreator.TryCreateNextReader(currentFileReader.FileWithPtr) :
                fileReaderCreator.TryCreatePrevReader(currentFileReader.FileWithPtr);
            oldFileReader.Dispose();

            return currentFileReader;
        }

        public static MediaChunkWithDependencies[] ArrayWithoutZeros(MediaChunkWithDependencies[] array)
        {
            // Drops the null slots left by partly filled reads.
            return array.Where(item => item != null).ToArray();
        }
    }
}
