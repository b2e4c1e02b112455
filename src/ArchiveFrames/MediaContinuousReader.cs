/*
 * Reads media chunks continuously across consecutive archive files. The constructor positions a
 * reader and cursor at the requested time. Each ReadChunks call then returns up to the requested
 * count, and the navigator supplies the next or previous file whenever a cursor reaches the end of
 * one. A located chunk that needs frames from earlier files has its dependency slots filled by
 * walking backward through previous readers; failing that, the nearest I-frame is used. Public
 * work runs under syncRoot, and the chunks and status fields carry each helper's result back to
 * ReadChunks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using NewArchive = LongTermArchiveService.Archive.NewArchive;

namespace ArchiveFrames
{
    internal class MediaContinuousReader : ArchiveSearch, IChunkReader<NewArchive.MediaChunkWithDependencies>, IDisposable
    {
        /// <summary>
        /// Used only by ReadNext, to report slow or sampled reads.
        /// </summary>
        readonly ArchiveLogger logger = ErrorLogger.GetLogger("ArchiveServerSelects");
        IArchiveReader reader;
        ChunkCursor cursor;
        private readonly ArchiveReaderProvider readerProvider;
        private readonly ArchiveNavigator targetNavigator;

        /// <summary>
        /// Holds the latest batch from ApplyCursorChunks or ReadNext, which ReadChunks copies from.
        /// It starts empty and is set to null on dispose.
        /// </summary>
        private NewArchive.MediaChunkWithDependencies[] chunks = new NewArchive.MediaChunkWithDependencies[0];
        /// <summary>
        /// Stream status of the latest positioning or read. Once it is ReachEndOfArchive,
        /// ReadChunks reads nothing more.
        /// </summary>
        private NewArchive.MediaStreamStatuses status;
        private bool disposed;
        private object syncRoot = new object();

        private NewArchive.MediaChunkWithDependencies lastChunk;
        /// <summary>
        /// Counts fast reads so that ReadNext logs only one in every thousand.
        /// </summary>
        private int readCounter = 0;


        /// <summary>
        /// Stays true until a ReadChunks call gets past the first-chunk handling; that call hands
        /// out the chunk located during initialization.
        /// </summary>
        private bool isFirstRead = true;

        /// <summary>
        /// Raised once from Dispose, inside the lock, while the reader and cursor are still open.
        /// </summary>
        public event Action<ArchiveSearch> Disposing;

        /// <summary>
        /// Positions the reader during construction. If no file can be opened, status becomes
        /// ReachEndOfArchive and no exception is raised here.
        /// </summary>
        public MediaContinuousReader(DateTime time, NewArchive.SearchTypes searchType, ArchiveReaderProvider provider, ArchiveNavigator navigator)
        {
            lock (syncRoot)
            {
                readerProvider = provider;
                targetNavigator = navigator;
                Initialize(time, searchType);
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                OnDisposing();
                reader?.Dispose();
                cursor?.Dispose();
                chunks = null;
                disposed = true;
            }
        }

        /// <summary>
        /// Returns up to readParams.Count chunks, passed through ChunkReading.Compact, and reports
        /// the status through streamStatus. Unfilled slots stay null until Compact sees them.
        /// </summary>
        public NewArchive.MediaChunkWithDependencies[] ReadChunks(ReadParams readParams, out NewArchive.MediaStreamStatuses streamStatus)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("MediaContiniusReader");
                }

                if (readParams.Count < 0)
                {
                    throw new ArgumentOutOfRangeException("readParams");
                }

                var result = new NewArchive.MediaChunkWithDependencies[readParams.Count];
                var index = 0;

                // Working copy, so the first chunk can be counted off without changing the
                // caller's parameters.
                var remainingParams = new ReadParams
                {
                    OnlyIFrames = readParams.OnlyIFrames,
                    Count = readParams.Count,
                    ReadForward = readParams.ReadForward,
                    SkipTimeMs = readParams.SkipTimeMs
                };

                // The first call hands out chunks[0] from initialization before reading anything
                // further. For example, Count 3 puts that chunk in result[0] and lowers the
                // remaining count to 2, and the loop below then copies two chunks from ReadNext.
                if (isFirstRead && status == NewArchive.MediaStreamStatuses.Success)
                {
                    if (readParams.Count == 0)
                    {
                        streamStatus = status;
                        return result;
                    }

                    NewArchive.MediaChunkWithDependencies first;
                    if (readParams.OnlyIFrames)
                    {
                        // A chunk with GopIndex 0 is returned as it is. Otherwise its first
                        // dependency is returned on its own, with an empty dependency list.
                        if (chunks[0].Chunk.Frame.FrameInfo.GopIndex == 0)
                        {
                            first = chunks[0];
                        }
                        else
                        {
                            first = new NewArchive.MediaChunkWithDependencies()
                            {
                                Chunk = chunks[0].Dependencies[0],
                                Dependencies = new MediaChunk[0]
                            };


                            // This call matters only for its effect: it steps the cursor back one
                            // I-frame and overwrites chunks and status. If that reaches the end of
                            // the archive, the check below returns only the first chunk.
                            ReadNext(new ReadParams { OnlyIFrames = true, Count = 1, ReadForward = false, SkipTimeMs = 0 });
                        }
                    }
                    else
                    {
                        first = chunks[0];
                    }

                    lastChunk = first;
                    result[index++] = first;
                    remainingParams.Count--;
                }

                // On the first read this returns just the first chunk. Because status then never
                // leaves ReachEndOfArchive, every later call returns here with only empty slots.
                if (status == NewArchive.MediaStreamStatuses.ReachEndOfArchive)
                {
                    streamStatus = status;
                    return ChunkReading.Compact(result);
                }

                // The flag is cleared only here, so a first call that returned early for Count 0
                // still delivers chunks[0] on the next call.
                isFirstRead = false;

                ReadNext(remainingParams);

                // ReadNext sizes chunks to remainingParams.Count. If it stopped at the end of the
                // archive, the tail entries are null and are copied in as null.
                for (var x = 0; x < remainingParams.Count; x++)
                {
                    result[index++] = chunks[x];
                }

                streamStatus = status;

                return ChunkReading.Compact(result);
            }
        }

        private void OnDisposing()
        {
            this.Disposing?.Invoke(this);
        }

        /// <summary>
        /// Opens the first file for the given time and picks a direction: forward for Greater and
        /// GreaterOrEqual, backward for the rest. Curvilinear searches first go forward, then
        /// reopen at the same time, step one file back and search backward. Every dead end sets
        /// ReachEndOfArchive.
        /// </summary>
        private void Initialize(System.DateTime time, NewArchive.SearchTypes searchType)
        {
            reader = default;
            cursor = default;

            var firstReader = readerProvider.Open(time, searchType);
            if (firstReader is null)
            {
                SetEndOfArchive();
                return;
            }

            if (SearchTypeHelper.IsCurvilinear(searchType))
            {
                var opened = TryOpen(time, searchType, firstReader, true);
                if (opened)
                {
                    return;
                }

                firstReader = readerProvider.Open(time, searchType);
                if (firstReader is null)
                {
                    SetEndOfArchive();
                    return;
                }

                firstReader = ChunkReading.NextReader(false, firstReader, readerProvider);
                if (firstReader is null)
                {
                    SetEndOfArchive();
                    return;
                }

                opened = TryOpen(time, searchType, firstReader, false);
                if (opened)
                {
                    return;
                }

                SetEndOfArchive();

                return;
            }

            if (TryOpen(time, searchType, firstReader,
                    searchType is NewArchive.SearchTypes.Greater or NewArchive.SearchTypes.GreaterOrEqual))
            {
                return;
            }

            SetEndOfArchive();
        }

        /// <summary>
        /// Tries nextReader, then each following file in the given direction, until the cursor
        /// lands on a usable chunk. A chunk that needs dependencies is completed from earlier files
        /// or else replaced by the nearest I-frame, which is made independent. Returns false once
        /// NextReader finds no further file.
        /// </summary>
        private bool TryOpen(System.DateTime time, NewArchive.SearchTypes searchType, IArchiveReader nextReader, bool searchForward)
        {
            do
            {
                // Releases the previous pass's reader and cursor. NextReader at the end of the
                // loop was asked while that reader was still open.
                CloseCurrent();

                reader = nextReader;

                cursor = reader.Read(time, searchType, true);
                if (cursor.GetStatus() == NewArchive.FileReadingStatuses.Success)
                {
                    ApplyCursorChunks();
                    return true;
                }

                if (cursor.GetStatus() == NewArchive.FileReadingStatuses.NeedDependens)
                {
                    // Read dependencies frames
                    var dependenciesRead = TryReadDependencies();
                    if (dependenciesRead)
                    {
                        ApplyCursorChunks();
                        return true;
                    }

                    // The dependencies could not be gathered, so a non-strict nearest-I-frame
                    // search is tried on the same file.
                    cursor?.Dispose();
                    cursor = reader.Read(time, NewArchive.SearchTypes.NearestIFrame, false);
                    if (cursor.GetStatus() == NewArchive.FileReadingStatuses.Success)
                    {
                        DependencyHelper.MakeIndependent(ref cursor.GetChunks()[0]);
                        ApplyCursorChunks();
                        return true;
                    }
                }

                nextReader = ChunkReading.NextReader(searchForward, reader, readerProvider);
            } while (nextReader is not null);

            return false;
        }

        /// <summary>
        /// Fills the dependency slots of the cursor's first chunk, working backward file by file.
        /// Each pass reads the chunk nearest to that file's end time and writes it, plus its loaded
        /// dependencies, into the free slots from the back. For example, with 3 slots missing and a
        /// candidate carrying 1 loaded dependency, the candidate goes into slot 2 and its
        /// dependency into slot 1, leaving one slot for the next file.
        /// </summary>
        private bool TryReadDependencies()
        {
            var entry = cursor.GetChunks()[0];


            var missing = entry.GetDependencyCount() - entry.GetLoadedCount();
            var previousReader = readerProvider.OpenPrevious(reader.CurrentFrame);

            while (true)
            {
                if (missing == 0)
                {
                    previousReader?.Dispose();
                    return true;
                }

                if (previousReader is null)
                {
                    return false;
                }

                var currentReader = previousReader;
                var keepReader = false;

                var endTime = previousReader.CurrentFrame.File.FileHeader.EndTime;
                var previousCursor = currentReader.Read(endTime.ToDateTime(),
                    NewArchive.SearchTypes.Nearest, true);
                try
                {
                    var candidate = previousCursor.GetChunks()[0];

                    // A candidate from a different group is accepted only if the entry can be
                    // resized and one of its dependencies already has the candidate's group time.
                    if (candidate.Chunk.Header.GetGroupTime() !=
                        entry.Chunk.Header.GetGroupTime())
                    {
                        if (!DependencyHelper.CanResize(entry))
                        {
                            return false;
                        }

                        if (!entry.Dependencies.Any(chunk =>
                                chunk is not null && chunk.Header.GetGroupTime() ==
                                candidate.Chunk.Header.GetGroupTime()))
                        {
                            return false;
                        }
                    }

                    // The free slots are too few for the candidate. Resizing needs exactly four
                    // empty slots plus either a frame-index-0 entry with no loaded dependencies or
                    // a loaded dependency at frame index 0. The array then becomes
                    // candidate.GetDependencyCount() empty slots followed by the loaded chunks.
                    if (missing < candidate.GetDependencyCount())
                    {
                        if (DependencyHelper.CanResize(entry) == false)
                        {
                            return false;
                        }

                        var emptyCount = entry.Dependencies.Count(chunk => chunk==null);

                        if (emptyCount != 4)
                        {
                            return false;
                        }
                        
                        var loaded = entry.Dependencies.Where(chunk => chunk != null).ToList(); 

                        if (entry.Chunk.Header.GetFrameIndex()==0 && entry.Dependencies.Length==emptyCount || entry.Dependencies.Any(ch=>ch!=null && ch.Header.GetFrameIndex()==0))
                        {
                            var resized = new RawChunk[candidate.GetDependencyCount()].ToList();
                            resized.AddRange(loaded);
                            entry.Dependencies = resized.ToArray();
                            missing = entry.GetDependencyCount() - entry.GetLoadedCount();
                        }

                        if (missing < candidate.GetDependencyCount())
                        {
                            return false;
                        }
                    }

                    entry.Dependencies[--missing] = candidate.Chunk;
                    var sourceIndex = candidate.GetFilledLength() - 1;
                    for (var m = candidate.GetLoadedCount() - 1; m >= 0; m--)
                    {
                        entry.Dependencies[--missing] = candidate.Dependencies[sourceIndex--];
                    }
                    // Keeps the finally block from closing this reader, because NextReader below
                    // steps back from it; the reader is closed right after that.
                    keepReader = true;
                }
                finally
                {
                    previousCursor?.Dispose();
                    if (!keepReader)
                    {
                        currentReader.Dispose();
                    }
                }
                previousReader = ChunkReading.NextReader(false, previousReader, readerProvider);
                currentReader.Dispose();
            }
        }

        private void ApplyCursorChunks()
        {
            var chunkSet = ChunkReading.BuildChunkSet(cursor.GetChunks());
            status = chunkSet.streamStatuses;
            chunks = chunkSet.chunks;
        }

        private void SetEndOfArchive()
        {
            status = NewArchive.MediaStreamStatuses.ReachEndOfArchive;
        }

        /// <summary>
        /// Replaces chunks with a new array of readParams.Count entries and fills it, switching
        /// files whenever the cursor hits the end of one. When no further file is found or opened,
        /// status becomes ReachEndOfArchive and the unfilled entries stay null.
        /// </summary>
        private void ReadNext(ReadParams readParams)
        {
            long startTicks = Environment.TickCount;

            chunks = new NewArchive.MediaChunkWithDependencies[readParams.Count];

            status = NewArchive.MediaStreamStatuses.Success;

            var readCount = 0;
            
            while (readCount < readParams.Count)
            {
                if (ChunkReading.IsEndOfFile(cursor))
                {
                    // Files may be skipped by SkipTimeMs, measured from the last chunk read in
                    // this call.
                    var nextTarget = FindNextTarget(reader.CurrentFrame, readParams, chunks, readCount);

                    // The reader is released before the next file is opened, whether or not one is
                    // found.
                    reader.Dispose();

                    if (nextTarget is null)
                    {
                        status = NewArchive.MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }

                    reader = readerProvider.Open(nextTarget);
                    if (reader is null)
                    {
                        status = NewArchive.MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }

                    cursor.Dispose();
                    cursor = ChunkReading.OpenCursor(readParams, reader);

                    if (ChunkReading.HasChunks(cursor))
                    {
                        ChunkReading.AppendChunks(ref lastChunk, chunks, cursor.GetChunks(),
                            readParams, ref readCount);
                    }
                }
                else
                {
                    var remaining = readParams.Count - readCount;

                    var nextParams = new ReadParams
                    {
                        OnlyIFrames = readParams.OnlyIFrames,
                        Count = remaining,
                        ReadForward = readParams.ReadForward,
                        SkipTimeMs = readParams.SkipTimeMs
                    };

                    cursor.Read(nextParams);

                    ChunkReading.AppendChunks(ref lastChunk, chunks, cursor.GetChunks(),
                        readParams, ref readCount);
                }
            }


            var elapsedSeconds = (Environment.TickCount - startTicks) / 1000.0;

            // Logs every read taking 0.3 seconds or more. For faster reads the counter is tested
            // before it is incremented, so the first fast read logs and then every thousandth.
            // Through short-circuit evaluation, slow reads never advance the counter.
            if (elapsedSeconds >= 0.3 || readCounter++ % 1000 == 0)
            {
                var message = $"Readed {readParams.Count} frames " +
                              $"by {elapsedSeconds:0.000} seconds.\n" +
                              $"Params: Only I-frames = {readParams.OnlyIFrames}, read forward = {readParams.ReadForward}, " +
                              $"skip time between independent = {readParams.SkipTimeMs} milliseconds";

                logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Walks the navigator forward or backward from current and returns the first file that is
        /// not skipped, or null when the navigator runs out. A file is skipped when both its start
        /// and its end lie within SkipTimeMs of the last chunk. For example, with SkipTimeMs 5000,
        /// a file starting 1 s and ending 3 s after that chunk gives distances of 1000 and 3000 ms,
        /// so it is skipped.
        /// </summary>
        private ArchiveTarget FindNextTarget(ArchiveTarget current, ReadParams readParams,
            NewArchive.MediaChunkWithDependencies[] readChunks, int readCount)
        {
            while (true)
            {
                var next = readParams.ReadForward ? targetNavigator.GetNext(current) : targetNavigator.GetPrevious(current);

                if (next is null)
                {
                    return default;
                }

                var accept = true;
                // With nothing read yet in this call there is no reference time, so the first file
                // found is taken. A SkipTimeMs of 0 never skips anything, because a distance is
                // never negative.
                if (readCount > 0)
                {
                    var lastTime = readChunks[readCount - 1].Chunk.Frame.FrameInfo.Time;
                    var startDistance = System.Math.Abs(lastTime.Subtract(next.File.FileHeader.StartTime.ToDateTime())
                        .TotalMilliseconds);
                    var endDistance = System.Math.Abs(lastTime.Subtract(next.File.FileHeader.EndTime.ToDateTime())
                        .TotalMilliseconds);

                    if (System.Math.Max(startDistance, endDistance) < readParams.SkipTimeMs)
                    {
                        accept = false;
                    }
                }

                if (accept)
                {
                    return next;
                }

                current = next;
            }
        }

        /// <summary>
        /// Disposes and clears both fields, so each TryOpen pass starts from nothing and later null
        /// checks see the fields as empty.
        /// </summary>
        private void CloseCurrent()
        {
            if (cursor is not null)
            {
                cursor.Dispose();
                cursor = default;
            }

            if (reader is not null)
            {
                reader.Dispose();
                reader = default;
            }
        }
    }
}
