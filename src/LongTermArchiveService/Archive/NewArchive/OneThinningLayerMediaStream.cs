/*
 * Streams media chunks from a file-based archive, starting at a search time and moving forward or
 * backward file by file. The constructor positions the stream: it finds the first file that yields
 * a chunk for the search time, gathers any dependency chunks it needs from earlier files, and
 * stores that chunk and a status. Read returns that positioned chunk first and fills the rest of
 * the request through ContinueReading, which reads on from the current file and switches to
 * another file when one is exhausted. These steps share the current file reader, its continuous
 * reader, the last results and the status, and every public call runs under one lock.
 */
using JetBrains.Annotations;
using LongTermArchiveService.Archive.Archiving;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LongTermArchiveService.Archive.NewArchive
{
    [KostilBigFileTestIgnore]
    internal class OneThinningLayerMediaStream : IMediaStream
    {
        private readonly IMcLogger _logger = CynobexLogMgr.GetLogger("ArchiveServerSelects");

        public event Action<IMediaStream> DisposeEvent;

        /// <summary>
        /// Reader for the file being read now; it is replaced whenever reading moves to another
        /// file.
        /// </summary>
        private IFileReader _currentFileReader;

        /// <summary>
        /// Reading cursor inside _currentFileReader; after positioning or ReadNext, its Results
        /// hold the chunks just read.
        /// </summary>
        private IFileContiniusReader _currentFileContiniusReader;

        /// <summary>
        /// After construction, index 0 holds the positioned chunk; after ContinueReading, this
        /// holds that call's batch, with one slot per requested chunk.
        /// </summary>
        private MediaChunkWithDependencies[] _results = new MediaChunkWithDependencies[0];

        private readonly IFileReaderCreator _fileReaderCreator;

        private readonly IFileNextGetter _fileNextGetter;

        /// <summary>
        /// Status from positioning or from the latest ContinueReading, which Read hands back to the
        /// caller.
        /// </summary>
        private MediaStreamStatuses _mediaStreamStatus;

        private bool _disposed = false;

        private readonly object _objLocker = new object();

        /// <summary>
        /// Passed by reference to AddToResults for every batch, so its value carries across calls
        /// and across files.
        /// </summary>
        private MediaChunkWithDependencies _lastSuccessReadResult;

        /// <summary>
        /// Counts only the ContinueReading calls that take under 0.3 seconds; it is used to log one
        /// of every 1000 of them.
        /// </summary>
        private int _continueReadingCount;

        /// <summary>
        /// Stays true until a Read that does not end at the archive end; while it is set, Read
        /// first returns the chunk found during positioning.
        /// </summary>
        private bool _isFirstRead = true;

        public OneThinningLayerMediaStream(DateTime searchTimeUtc, SearchTypes searchType,
            IFileReaderCreator fileReaderCreator, IFileNextGetter fileNextGetter)
        {
            lock (_objLocker)
            {
                _fileReaderCreator = fileReaderCreator;
                _fileNextGetter = fileNextGetter;
                // Positioning happens here, so a new stream already holds its first chunk or the
                // end-of-archive status before any Read.
                CreateContiniusReader(searchTimeUtc, searchType);
            }
        }

        #region IDispose

        public void Dispose()
        {
            lock (_objLocker)
            {
                if (_disposed)
                {
                    return;
                }

                // Subscribers are notified while the readers are still open, before they are
                // released.
                RaiseDisposeEvent();

                // An empty using block disposes the reader when it is not null and does nothing
                // when it is null.
                using (_currentFileReader)
                {
                }

                using (_currentFileContiniusReader)
                {
                }

                // Once the flag is set, later Read calls throw ObjectDisposedException and a
                // second Dispose returns at once.
                _results = null;

                _disposed = true;
            }
        }

        #endregion IDispose

        public MediaChunkWithDependencies[] Read(MediaReadParams readParams, out MediaStreamStatuses status)
        {
            lock (_objLocker)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("MediaContiniusReader");
                }

                // A count of zero is allowed and returns nothing; a first read keeps its chunk for
                // the next call.
                if (readParams.ReadCount < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(readParams));
                }

                if (readParams.ReadCount == 0)
                {
                    status = _mediaStreamStatus;
                    return new MediaChunkWithDependencies[0];
                }

                // There is one slot per requested chunk; slots that stay unfilled go through
                // ArrayWithoutZeros before the array is returned.
                var results = new MediaChunkWithDependencies[readParams.ReadCount];
                var resultWeiteIndex = 0;

                // A separate object is built so that lowering ReadCount below does not touch the
                // caller's readParams.
                var mediaReadParams = new MediaReadParams()
                {
                    OnlyIndependent = readParams.OnlyIndependent,
                    ReadCount = readParams.ReadCount,
                    ReadForward = readParams.ReadForward,
                    SkipTimeBetweenIndependentMs = readParams.SkipTimeBetweenIndependentMs
                };

                if (_isFirstRead)
                {
                    if (_mediaStreamStatus == MediaStreamStatuses.Success)
                    {
                        MediaChunkWithDependencies resultOfReading;
                        // When only independent chunks are wanted and the positioned chunk depends
                        // on others, its first dependency is returned instead, as a chunk with no
                        // dependencies of its own.
                        if (readParams.OnlyIndependent)
                        {
                            if (_results[0].Chunk.MediaChunk.FrameInfo.DependenciesCount == 0)
                            {
                                resultOfReading = _results[0];
                            }
                            else
                            {
                                resultOfReading = new MediaChunkWithDependencies()
                                {
                                    Chunk = _results[0].Dependencies[0],
                                    Dependencies = new MediaReadChunk[0]
                                };
                                // This single backward read of an independent chunk moves the file
                                // cursor before the main read below, which replaces the _results
                                // it leaves; if it hits the archive end, Read returns just the one
                                // chunk.
                                ContinueReading(new MediaReadParams()
                                {
                                    OnlyIndependent = true,
                                    ReadCount = 1,
                                    ReadForward = false,
                                    SkipTimeBetweenIndependentMs = 0
                                });
                            }
                        }
                        else
                        {
                            resultOfReading = _results[0];
                        }

                        _lastSuccessReadResult = resultOfReading;

                        results[resultWeiteIndex++] = resultOfReading;
                        // The positioned chunk counts toward the request: asking for 5 on the
                        // first read returns it plus up to 4 chunks from ContinueReading.
                        mediaReadParams.ReadCount--;
                    }
                }

                // At the archive end, only what was already collected is returned, which may be
                // nothing, and _isFirstRead stays set.
                if (_mediaStreamStatus == MediaStreamStatuses.ReachEndOfArchive)
                {
                    status = _mediaStreamStatus;
                    return MediaContiniusReaderUtils.ArrayWithoutZeros(results);
                }

                _isFirstRead = false;
                ContinueReading(mediaReadParams);

                // The batch from ContinueReading goes after the positioned chunk, if there is one;
                // slots it did not fill are copied as they are and then go through
                // ArrayWithoutZeros.
                for (var mediaChunkIndex = 0; mediaChunkIndex < mediaReadParams.ReadCount; mediaChunkIndex++)
                {
                    results[resultWeiteIndex++] = _results[mediaChunkIndex];
                }

                status = _mediaStreamStatus;

                return MediaContiniusReaderUtils.ArrayWithoutZeros(results);
            }
        }

        private void RaiseDisposeEvent()
        {
            DisposeEvent?.Invoke(this);
        }

        private void CreateContiniusReader(DateTime dateTime, SearchTypes searchType)
        {
            // These are cleared first, so a failed creation leaves no earlier readers behind and
            // the stream only reports the archive end.
            _currentFileReader = null;
            _currentFileContiniusReader = null;

            var firstReader = _fileReaderCreator.TryCreateReader(dateTime, searchType);

            if (firstReader == null)
            {
                ReachArchiveEnd();
                return;
            }

            // For nearest searches the match may lie on either side. Files are first tried forward
            // from the one at the search time; only if none yields a chunk is a fresh reader for
            // that time stepped back one file and the search run backward.
            if (FindFileUtils.IsNearestSearchType(searchType))
            {
                if (!InitializeSearch(dateTime, searchType, firstReader, true))
                {
                    var nextReader = _fileReaderCreator.TryCreateReader(dateTime, searchType);
                    if (nextReader == null)
                    {
                        ReachArchiveEnd();
                        return;
                    }

                    nextReader = MediaContiniusReaderUtils.GetNextFileReader(false, nextReader, _fileReaderCreator);
                    if (nextReader == null)
                    {
                        ReachArchiveEnd();
                        return;
                    }

                    if (InitializeSearch(dateTime, searchType, nextReader, false))
                    {
                        return;
                    }
                    ReachArchiveEnd();
                }
            }
            else
            {
                // The other search types use one direction: forward for Greater and
                // GreaterOrEqual, backward for every other type.
                if (!InitializeSearch(dateTime, searchType, firstReader, searchType == SearchTypes.Greater ||
                                                                         searchType == SearchTypes.GreaterOrEqual))
                {
                    ReachArchiveEnd();
                }
            }
        }

        /// <summary>
        /// Tries files one after another in the given direction, starting with firstReader, until
        /// one yields a usable chunk; returns false when that direction runs out of files, and in
        /// that case leaves the status unchanged.
        /// </summary>
        private bool InitializeSearch(DateTime dateTime, SearchTypes searchType, IFileReader firstReader, bool searchForward)
        {
            do
            {
                // Releases the readers left by the previous attempt before firstReader takes their
                // place.
                ClearCurrentReadingResources();
                _currentFileReader = firstReader;
                _currentFileContiniusReader = _currentFileReader.Initialize(dateTime, searchType, true);
                if (_currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.Success)
                {
                    ResultWhenSuccessReading();
                    return true;
                }

                if (_currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.NeedDependens)
                {
                    // If earlier files cannot supply the missing dependencies, the same file is
                    // reopened at the nearest independent frame, and a successful result goes
                    // through AddIndependentFramesCopysAsDependenciesIfNeed before conversion.
                    if (TryGetDependens() == false)
                    {
                        _currentFileContiniusReader?.Dispose();
                        _currentFileContiniusReader =
                            _currentFileReader.Initialize(dateTime, SearchTypes.NearestIFrame, false);

                        if (_currentFileContiniusReader.FileReadingStatus == FileReadingStatuses.Success)
                        {
                            MediaDataWithDependsReading.AddIndependentFramesCopysAsDependenciesIfNeed(ref _currentFileContiniusReader.Results[0]);
                            ResultWhenSuccessReading();
                            return true;
                        }
                    }
                    else
                    {
                        ResultWhenSuccessReading();
                        return true;
                    }
                }

                // The next reader is taken from the current one here, before the next pass's
                // ClearCurrentReadingResources disposes the current one.
                firstReader = MediaContiniusReaderUtils.GetNextFileReader(
                    searchForward, _currentFileReader, _fileReaderCreator);
            } while (firstReader != null);

            return false;
        }

        /// <summary>
        /// Fills the empty dependency slots of the positioned chunk from the last slot backward,
        /// using chunks read from the end of earlier files, one file per pass. Returns true once no
        /// empty slot is left, and false when files run out or a file's last chunk cannot be used.
        /// </summary>
        private bool TryGetDependens()
        {
            var firstChunk = _currentFileContiniusReader.Results[0];
            // Number of dependency slots still empty; it is also the index just past the next slot
            // to fill.
            var indexDependens = firstChunk.CountOfTotal - firstChunk.CountOfNotNull;

            var reader = _fileReaderCreator.TryCreatePrevReader(_currentFileReader.FileWithPtr);

            while (true)
            {
                if (indexDependens == 0)
                {
                    reader?.Dispose();
                    return true;
                }

                if (reader == null)
                {
                    return false;
                }

                // take file reader
                var readerImmutable = reader;
                // The earlier file is read at its last saved time, so resultContainer is the chunk
                // at the end of that file.
                var timeAndPositionPair = reader.FileWithPtr.File.FileHeader.LastSaved;

                // initialize container reader
                var containerReader = readerImmutable.Initialize(timeAndPositionPair.TimeUtc, SearchTypes.Nearest, true);

                try
                {
                    var resultContainer = containerReader.Results[0];

                    // A chunk from another sequence is accepted only in a stream with B-frames
                    // whose dependency list already holds a chunk with that sequence number;
                    // otherwise the search stops and fails.
                    if (resultContainer.Chunk.ChunkHeader.SequenceNumber != firstChunk.Chunk.ChunkHeader.SequenceNumber)
                    {
                        // if dependency chunk is B-frame
                        var chunkHasBFrameInDependencies = firstChunk.DependenciesOfChunk.Any(chunk => chunk != null &&
                            MediaDataWithDependsReading.IsVideoStreamHasBFrames(firstChunk) &&
                            chunk.ChunkHeader.SequenceNumber == resultContainer.Chunk.ChunkHeader.SequenceNumber);

                        if (!chunkHasBFrameInDependencies)
                        {
                            break;
                        }
                    }

                    // if not all needed chunks is copyed
                    if (indexDependens < resultContainer.CountOfTotal)
                    {
                        // Here the chunk, with its own dependencies, needs more slots than are
                        // empty. Only a B-frame stream with exactly four empty slots may widen the
                        // array; in every other case the search fails.
                        if (!MediaDataWithDependsReading.IsVideoStreamHasBFrames(firstChunk))
                        {
                            break;
                        }

                        var countOfNullDependencies = firstChunk.DependenciesOfChunk.Count(chunk => chunk == null);

                        if (countOfNullDependencies != 4)
                        {
                            break;
                        }

                        var pushedDependencies = firstChunk.DependenciesOfChunk.Where(chunk => chunk != null).ToList();

                        // just expand count of dependencies
                        if (firstChunk.Chunk.ChunkHeader.PayloadDependenciesCount == 0 &&
                            firstChunk.DependenciesOfChunk.Length == countOfNullDependencies ||
                            firstChunk.DependenciesOfChunk.Any(ch => ch != null &&
                                ch.ChunkHeader.PayloadDependenciesCount == 0))
                        {
                            // Widening happens when all slots are empty and the chunk has no
                            // payload dependencies, or when some filled dependency has none. The
                            // array is rebuilt as CountOfTotal empty slots followed by the filled
                            // ones, and the empty count is worked out again.
                            var newList = new FileMediaReadChunk[resultContainer.CountOfTotal].ToList();

                            newList.AddRange(pushedDependencies);

                            firstChunk.DependenciesOfChunk = newList.ToArray();

                            indexDependens = firstChunk.CountOfTotal - firstChunk.CountOfNotNull;
                        }

                        if (indexDependens < resultContainer.CountOfTotal)
                        {
                            break;
                        }
                    }

                    // Example: with 5 empty slots, CountOfNotNull 3 and CountOfDependencies 2,
                    // slot 4 gets the container chunk, then slots 3 and 2 get its dependencies 1
                    // and 0, which leaves 2 empty slots for the next earlier file.
                    firstChunk.DependenciesOfChunk[--indexDependens] = resultContainer.Chunk;

                    var indexLastDependency = resultContainer.CountOfDependencies - 1;

                    for (int indexLastPar = resultContainer.CountOfNotNull - 1; indexLastPar > 0; indexLastPar--)
                    {
                        firstChunk.DependenciesOfChunk[--indexDependens] =
                            resultContainer.DependenciesOfChunk[indexLastDependency--];
                    }
                }
                finally
                {
                    // The continuous reader of each earlier file is disposed even when the pass
                    // breaks out or throws.
                    containerReader?.Dispose();
                }

                // Steps one more file back from the one just used.
                reader = MediaContiniusReaderUtils.GetNextFileReader(false, reader, _fileReaderCreator);
            }

            reader?.Dispose();
            return false;
        }

        /// <summary>
        /// Converts the file-level results of the current continuous reader into stream results and
        /// takes over their status.
        /// </summary>
        private void ResultWhenSuccessReading()
        {
            var convertedResult = MediaContiniusReaderUtils.ConvertFileToMediaReadingResult(_currentFileContiniusReader.Results);

            _mediaStreamStatus = convertedResult.MediaStreamStatus;
            _results = convertedResult.Results;
        }

        private void ReachArchiveEnd()
        {
            _mediaStreamStatus = MediaStreamStatuses.ReachEndOfArchive;
        }

        /// <summary>
        /// Fills _results with ReadCount chunks unless the archive ends first; in that case the
        /// status becomes ReachEndOfArchive and the remaining slots stay empty. mediaChunkIndex
        /// moves forward only inside AddToResults.
        /// </summary>
        private void ContinueReading(MediaReadParams mediaReadParams)
        {
            long timestampBefore = Environment.TickCount;

            _results = new MediaChunkWithDependencies[mediaReadParams.ReadCount];
            _mediaStreamStatus = MediaStreamStatuses.Success;

            for (var mediaChunkIndex = 0; mediaChunkIndex < mediaReadParams.ReadCount;)
            {
                // When the current file has nothing more, the next acceptable file in the read
                // direction is opened and its first chunks are added; otherwise the remaining
                // count is read from the current file.
                if (MediaContiniusReaderUtils.IsNeedReadNextFile(_currentFileContiniusReader))
                {
                    var fileForReading = GetNextFileForRead(_currentFileReader.FileWithPtr, mediaReadParams,
                        _results, mediaChunkIndex);
                    // GetNextFileForRead needs the old file's FileWithPtr, so the old reader is
                    // disposed only after that call.
                    _currentFileReader.Dispose();

                    if (fileForReading == null)
                    {
                        _mediaStreamStatus = MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }

                    _currentFileReader = _fileReaderCreator.TryCreateReader(fileForReading);
                    if (_currentFileReader == null)
                    {
                        _mediaStreamStatus = MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }

                    _currentFileContiniusReader.Dispose();

                    _currentFileContiniusReader =
                        MediaContiniusReaderUtils.InitilizeFileContiniusReader(mediaReadParams, _currentFileReader);

                    if (MediaContiniusReaderUtils.SuccessInitialize(_currentFileContiniusReader))
                    {
                        MediaContiniusReaderUtils.AddToResults(ref _lastSuccessReadResult, _results,
                            _currentFileContiniusReader.Results, mediaReadParams, ref mediaChunkIndex);
                    }
                }
                else
                {
                    // Only the chunks still missing are requested, for example 3 when 7 of 10 have
                    // already been added.
                    var leftCount = mediaReadParams.ReadCount - mediaChunkIndex;
                    var containerReadParams = new MediaReadParams()
                    {
                        OnlyIndependent = mediaReadParams.OnlyIndependent,
                        ReadCount = leftCount,
                        ReadForward = mediaReadParams.ReadForward,
                        SkipTimeBetweenIndependentMs = mediaReadParams.SkipTimeBetweenIndependentMs
                    };

                    _currentFileContiniusReader.ReadNext(containerReadParams);

                    MediaContiniusReaderUtils.AddToResults(ref _lastSuccessReadResult, _results, 
                        _currentFileContiniusReader.Results, mediaReadParams, ref  mediaChunkIndex);
                }
            }

            // TickCount is in milliseconds, so dividing by 1000 gives the elapsed seconds.
            var timeForCalculating = (Environment.TickCount - timestampBefore) / 1000.0;

            // Calls that take 0.3 seconds or more are always logged. Because of short-circuiting,
            // the counter moves only on faster calls, and the first fast call and every 1000th one
            // after it are logged.
            if (timeForCalculating >= 0.3 || _continueReadingCount++ % 1000 == 0)
            {
                var logMessage = $"Readed {mediaReadParams.ReadCount} frames by {timeForCalculating:0.000} seconds.\n" + 
                    $"Params: Only I-frames = {mediaReadParams.OnlyIndependent}, read forward = {mediaReadParams.ReadForward}, " +
                    $"skip time between independent = {mediaReadParams.SkipTimeBetweenIndependentMs} milliseconds";

                _logger.LogDebug(logMessage);
            }
        }

        // take next file for reading via input params and old file
        private FileWithPtr GetNextFileForRead(FileWithPtr file, MediaReadParams mediaReadParams,
            MediaChunkWithDependencies[] results, int alreadyReadCount)
        {
            // Walks to neighbouring files in the read direction. A file is skipped when both its
            // first and last saved times lie closer to the last returned chunk than
            // SkipTimeBetweenIndependentMs; null is returned when no neighbour is left.
            while (true)
            {
                var nextFile = mediaReadParams.ReadForward ?
                    _fileNextGetter.TryFindNextFile(file) : _fileNextGetter.TryFindPrevFile(file);

                if (nextFile == null)
                {
                    return null;
                }

                var accepted = true;

                // When nothing has been read yet in this batch, the first neighbour is always
                // accepted.
                if (alreadyReadCount > 0)
                {
                    var lastReadedPayloadTime = results[alreadyReadCount - 1].Chunk.MediaChunk.FrameInfo.PayloadTimeUtc;
                    var distanceFromFileFirstSavedMs =
                        Math.Abs(lastReadedPayloadTime.Subtract(nextFile.File.FileHeader.FirstSaved.TimeUtc).TotalMilliseconds);
                    var distanceFromFileLastedSavedMs =
                        Math.Abs(lastReadedPayloadTime.Subtract(nextFile.File.FileHeader.LastSaved.TimeUtc).TotalMilliseconds);

                    // Example: with a skip of 10000 ms, the last chunk at second 0 and a file
                    // saved from second 2 to second 8, the larger distance is 8000 ms, which is
                    // below 10000, so the file is skipped; a skip of 0 never skips a file.
                    if (Math.Max(distanceFromFileFirstSavedMs, distanceFromFileLastedSavedMs) <
                        mediaReadParams.SkipTimeBetweenIndependentMs)
                    {
                        accepted = false;
                    }
                }

                if (accepted)
                {
                    return nextFile;
                }

                file = nextFile;
            }
        }

        /// <summary>
        /// Setting the fields to null keeps a later call here from disposing the same readers
        /// again.
        /// </summary>
        private void ClearCurrentReadingResources()
        {
            if (_currentFileContiniusReader != null)
            {
                _currentFileContiniusReader.Dispose();
                _currentFileContiniusReader = null;
            }

            if (_currentFileReader != null)
            {
                _currentFileReader.Dispose();
                _currentFileReader = null;
            }
        }
    }
}
