/*
 * Serves consecutive media chunks from an archive index, starting at the time and search mode
 * given to the constructor and continuing across archive files. The constructor seeks once: it
 * opens a cursor and seeks inside the file, and when the found chunk needs dependencies from later
 * files it tries to borrow them before falling back to an I-frame seek. ReadChunks returns that
 * seeked chunk first on the first successful call, then fills the rest through FillChunks, which
 * reads the current file and moves to a neighbouring file via the navigator when one ends. The
 * cursor, read result, chunk buffer and stream status are shared state guarded by syncRoot, and
 * Dispose notifies registered handlers before closing the cursor and read result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveCatalog
{
    /// <summary>
    /// Constructor, Dispose and ReadChunks run under syncRoot; only the handler add and remove
    /// methods work without it.
    /// </summary>
    [ClassMarker]
    internal class MediaContinuousReader : IReaderHost, IChunkReader<LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies>, System.IDisposable
    {
        /// <summary>
        /// Handlers run from Dispose, changed lock-free by AddDisposed and RemoveDisposed.
        /// </summary>
        private System.Action<IReaderHost> disposedHandlers;

        private readonly ILog log = LogFactory.GetLogger("ArchiveServerSelects");

        /// <summary>
        /// Starts empty, is replaced by LoadChunks after a seek and by FillChunks on each read, and
        /// is set to null on Dispose.
        /// </summary>
        private LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[] chunks = new LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[0];

        /// <summary>
        /// Cursor on the file being read; TryOpenFrom and FillChunks replace it, together with
        /// readResult, when moving between files.
        /// </summary>
        private ArchiveCursor cursor;

        private ReadResult readResult;

        private readonly ArchiveIndex2 archive;

        private readonly IFrameNavigator navigator;
        /// <summary>
        /// Returned by ReadChunks; set to ReachEndOfArchive when no file or entry is left, and
        /// reset to Success at the start of each FillChunks.
        /// </summary>
        private LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses streamStatus;

        private readonly object syncRoot = new object();

        private bool isDisposed;

        /// <summary>
        /// Set to the first chunk a read returns and passed by reference to ChunkHelper.CopyChunks
        /// on every copy.
        /// </summary>
        private LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies lastChunk;

        /// <summary>
        /// Cleared by the first ReadChunks that gets past the end-of-archive check, so the seeked
        /// chunk is sent only on that call.
        /// </summary>
        private bool isFirstRead = true;

        /// <summary>
        /// Counts fast FillChunks calls so only some of them are logged.
        /// </summary>
        private int readCounter;

        /// <summary>
        /// The combined delegate is stored only if the field still holds the value it was built
        /// from; otherwise the loop rebuilds from the newer value, so concurrent adds are not lost.
        /// </summary>
        public void AddDisposed(System.Action<IReaderHost> value)
        {
            System.Action<IReaderHost> action = this.disposedHandlers;
            System.Action<IReaderHost> action2;
            do
            {
                action2 = action;
                System.Action<IReaderHost> value2 = (System.Action<IReaderHost>)System.Delegate.Combine(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref this.disposedHandlers, value2, action2);
            }
            while ((object)action != action2);
        }

        /// <summary>
        /// Same retry loop as AddDisposed; removing a handler that was never added leaves the list
        /// unchanged.
        /// </summary>
        public void RemoveDisposed(System.Action<IReaderHost> value)
        {
            System.Action<IReaderHost> action = this.disposedHandlers;
            System.Action<IReaderHost> action2;
            do
            {
                action2 = action;
                System.Action<IReaderHost> value2 = (System.Action<IReaderHost>)System.Delegate.Remove(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref this.disposedHandlers, value2, action2);
            }
            while ((object)action != action2);
        }

        /// <summary>
        /// Seeks at once; if nothing opens, the reader is still created with ReachEndOfArchive, and
        /// ReadChunks then returns without reading.
        /// </summary>
        public MediaContinuousReader(System.DateTime pos, LongTermArchiveService.Archive.NewArchive.SearchTypes searchType, ArchiveIndex2 archive, IFrameNavigator regServer)
        {
            lock (this.syncRoot)
            {
                this.archive = archive;
                this.navigator = regServer;
                this.SeekTo(pos, searchType);
            }
        }

        /// <summary>
        /// Later calls return at once. Handlers run before the cursor and read result are disposed,
        /// and using on a possibly null field disposes it only when set.
        /// </summary>
        public void Dispose()
        {
            lock (this.syncRoot)
            {
                if (this.isDisposed)
                {
                    return;
                }
                this.RaiseDisposed();
                using (this.cursor)
                {
                }
                using (this.readResult)
                {
                }
                this.chunks = null;
                this.isDisposed = true;
            }
        }

        public LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[] ReadChunks(ReadParams readParams, out LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses status)
        {
            lock (this.syncRoot)
            {
                if (this.isDisposed)
                {
                    throw new System.ObjectDisposedException("MediaContiniusReader");
                }
                if (readParams.Count < 0)
                {
                    throw new System.ArgumentOutOfRangeException("readParams");
                }
                if (readParams.Count == 0)
                {
                    status = this.streamStatus;
                    return new LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[0];
                }
                // Unfilled slots stay null and are left to ChunkHelper.TrimNulls before the array
                // is returned.
                LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[] result = new LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[readParams.Count];
                int count = 0;
                // The count sent to FillChunks is lowered for the seeked chunk without touching
                // the caller's readParams.
                ReadParams readParams2 = new ReadParams
                {
                    OnlyIFrames = readParams.OnlyIFrames,
                    Count = readParams.Count,
                    Forward = readParams.Forward,
                    SkipTimeMs = readParams.SkipTimeMs
                };
                // The seeked chunk goes out first. Example: Count 5 puts the seeked chunk in
                // result[0] and asks FillChunks for 4, copied to result[1] through result[4].
                if (this.isFirstRead && this.streamStatus == LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.Success)
                {
                    LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies mediaChunkWithDependencies;
                    // With OnlyIFrames, a seeked chunk of frame type 0 is sent as is; otherwise
                    // its first dependency is sent alone with no dependencies, and a one-chunk
                    // backward I-frame read runs on the current reader before the main fill.
                    if (readParams.OnlyIFrames)
                    {
                        if (this.chunks[0].Chunk.Info.Header.FrameType == 0)
                        {
                            mediaChunkWithDependencies = this.chunks[0];
                        }
                        else
                        {
                            mediaChunkWithDependencies = new LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies
                            {
                                Chunk = this.chunks[0].Dependencies[0],
                                Dependencies = new ChunkDependency[0]
                            };
                            this.FillChunks(new ReadParams
                            {
                                OnlyIFrames = true,
                                Count = 1,
                                Forward = false,
                                SkipTimeMs = 0
                            });
                        }
                    }
                    else
                    {
                        mediaChunkWithDependencies = this.chunks[0];
                    }
                    this.lastChunk = mediaChunkWithDependencies;
                    result[count++] = mediaChunkWithDependencies;
                    readParams2.Count--;
                }
                // At end of archive nothing more is read; the result may still hold the seeked
                // chunk.
                if (this.streamStatus == LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.ReachEndOfArchive)
                {
                    status = this.streamStatus;
                    return ChunkHelper.TrimNulls(result);
                }
                this.isFirstRead = false;
                this.FillChunks(readParams2);
                // FillChunks allocated exactly readParams2.Count slots, so this copy stays in
                // range even when it stopped early.
                for (int i = 0; i < readParams2.Count; i++)
                {
                    result[count++] = this.chunks[i];
                }
                status = this.streamStatus;
                return ChunkHelper.TrimNulls(result);
            }
        }

        private void RaiseDisposed()
        {
            // The field is read once, so a concurrent RemoveDisposed cannot null it between the
            // check and the call.
            System.Action<IReaderHost> handlers = this.disposedHandlers;
            if (handlers != null)
            {
                handlers(this);
            }
        }

        private void SeekTo(System.DateTime pos, LongTermArchiveService.Archive.NewArchive.SearchTypes searchType)
        {
            // Cleared first, so the CloseCurrent at the start of TryOpenFrom finds nothing to
            // dispose.
            this.cursor = null;
            this.readResult = null;
            ArchiveCursor found = this.archive.OpenCursor(pos, searchType);
            if (found == null)
            {
                this.SetEndOfArchive();
                return;
            }
            // Nearest searches first try the found file and the files GetNextCursor yields from it
            // with previous: true. If none opens, they reopen a cursor at pos, step once with
            // previous: false, and try from there in that direction.
            if (SearchTypeHelper.IsNearestSearch(searchType))
            {
                if (this.TryOpenFrom(pos, searchType, found, startFromCurrent: true))
                {
                    return;
                }
                found = this.archive.OpenCursor(pos, searchType);
                if (found == null)
                {
                    this.SetEndOfArchive();
                    return;
                }
                found = ChunkHelper.GetNextCursor(previous: false, found, this.archive);
                if (found == null)
                {
                    this.SetEndOfArchive();
                }
                else if (this.TryOpenFrom(pos, searchType, found, startFromCurrent: false))
                {
                    return;
                }
                this.SetEndOfArchive();
            }
            else if (!this.TryOpenFrom(pos, searchType, found, searchType == LongTermArchiveService.Archive.NewArchive.SearchTypes.Greater || searchType == LongTermArchiveService.Archive.NewArchive.SearchTypes.GreaterOrEqual))
            {
                this.SetEndOfArchive();
            }
        }

        /// <summary>
        /// Walks files from fs until one gives a usable seek, loading its chunks into the buffer;
        /// returns false when GetNextCursor runs out of files.
        /// </summary>
        private bool TryOpenFrom(System.DateTime pos, LongTermArchiveService.Archive.NewArchive.SearchTypes searchType, ArchiveCursor fs, bool startFromCurrent)
        {
            while (true)
            {
                // Each pass closes the previous cursor and read result before taking fs; the next
                // cursor is obtained below from the still-open current one, before this close.
                this.CloseCurrent();
                this.cursor = fs;
                this.readResult = this.cursor.Seek(pos, searchType, firstIndependent: true);
                LongTermArchiveService.Archive.NewArchive.FileReadingStatuses fileReadingStatuses = this.readResult.GetStatus();
                if (fileReadingStatuses == LongTermArchiveService.Archive.NewArchive.FileReadingStatuses.Success)
                {
                    break;
                }
                // First try to pull the missing dependencies from the following files. If that
                // fails, reseek to the nearest I-frame without requiring an independent first
                // frame and, on success, pass the first entry to ChunkUtils.ClearDependencies
                // before loading it.
                if (fileReadingStatuses == LongTermArchiveService.Archive.NewArchive.FileReadingStatuses.NeedDependens)
                {
                    if (this.TryResolveDependencies())
                    {
                        break;
                    }
                    this.readResult?.Dispose();
                    this.readResult = this.cursor.Seek(pos, LongTermArchiveService.Archive.NewArchive.SearchTypes.NearestIFrame, firstIndependent: false);
                    if (this.readResult.GetStatus() == LongTermArchiveService.Archive.NewArchive.FileReadingStatuses.Success)
                    {
                        ChunkUtils.ClearDependencies(ref this.readResult.GetEntries()[0]);
                        this.LoadChunks();
                        return true;
                    }
                }
                // Any other status, or a failed fallback, moves to another file in the direction
                // given by startFromCurrent.
                fs = ChunkHelper.GetNextCursor(startFromCurrent, this.cursor, this.archive);
                if (fs == null)
                {
                    return false;
                }
            }
            this.LoadChunks();
            return true;
        }

        /// <summary>
        /// Fills the missing dependency slots of the first seeked entry from the first entries of
        /// the files after the current one, writing from the highest missing slot downward. Returns
        /// true once nothing is missing and false when files run out or a candidate does not fit.
        /// Needs readResult to hold at least one entry.
        /// </summary>
        private bool TryResolveDependencies()
        {
            MediaChunkEntry entry = this.readResult.GetEntries()[0];
            // Example: 6 required and 2 available leaves 4 slots to fill.
            int missing = entry.GetRequiredCount() - entry.GetAvailableCount();
            ArchiveCursor nextFile = this.archive.OpenNextCursor(this.cursor.GetEntry());
            bool result;
            while (true)
            {
                if (missing == 0)
                {
                    nextFile?.Dispose();
                    return true;
                }
                if (nextFile == null)
                {
                    return false;
                }
                ArchiveCursor current = nextFile;
                FrameTimestamp fileNext = nextFile.GetEntry().Metadata.FileHeader.StartFrame;
                // Each following file is sought at its own start frame; its first entry is the
                // candidate whose chunk and dependencies are copied in.
                ReadResult target = current.Seek(fileNext.ToDateTime(), LongTermArchiveService.Archive.NewArchive.SearchTypes.Nearest, firstIndependent: true);
                try
                {
                    DependencyFilterState state = new DependencyFilterState();
                    state.candidate = target.GetEntries()[0];
                    // A candidate from another sequence is accepted only for a repairable entry
                    // that already holds a dependency with the candidate's sequence id.
                    if (state.candidate.Chunk.Header.GetSequenceId() != entry.Chunk.Header.GetSequenceId())
                    {
                        if (!ChunkUtils.IsRepairable(entry))
                        {
                            result = false;
                            break;
                        }
                        if (!entry.Dependencies.Any(state.MatchesDependency))
                        {
                            result = false;
                            break;
                        }
                    }
                    // Fewer missing slots than the candidate needs is tolerated only for a
                    // repairable entry with exactly four null slots. If that entry is frame 0 with
                    // every slot null, or holds a frame-0 dependency, its array is rebuilt and
                    // missing is recomputed. Example: a candidate needing 5 and 2 present
                    // dependencies give 7 slots, the first 5 null.
                    if (missing < state.candidate.GetRequiredCount())
                    {
                        if (!ChunkUtils.IsRepairable(entry))
                        {
                            result = false;
                            break;
                        }
                        int emptySlots = entry.Dependencies.Count((MediaChunkInfo chunk) => chunk == null);
                        if (emptySlots != 4)
                        {
                            result = false;
                            break;
                        }
                        System.Collections.Generic.List<MediaChunkInfo> present = entry.Dependencies.Where((MediaChunkInfo chunk) => chunk != null).ToList();
                        if ((entry.Chunk.Header.GetFrameNumber() == 0 && entry.Dependencies.Length == emptySlots) || entry.Dependencies.Any((MediaChunkInfo ch) => ch != null && ch.Header.GetFrameNumber() == 0))
                        {
                            System.Collections.Generic.List<MediaChunkInfo> rebuilt = (from chunk in new MediaChunkInfo[state.candidate.GetRequiredCount()]
                                select chunk).ToList();
                            rebuilt.AddRange(present);
                            entry.Dependencies = rebuilt.ToArray();
                            missing = entry.GetRequiredCount() - entry.GetAvailableCount();
                        }
                        if (missing < state.candidate.GetRequiredCount())
                        {
                            result = false;
                            break;
                        }
                    }
                    // Example: missing 4, available 3 and stored 5 put candidate.Chunk in slot 3,
                    // then Dependencies[4] and [3] in slots 2 and 1, leaving missing at 1.
                    entry.Dependencies[--missing] = state.candidate.Chunk;
                    int sourceIndex = state.candidate.GetStoredCount() - 1;
                    for (int remaining = state.candidate.GetAvailableCount() - 1; remaining > 0; remaining--)
                    {
                        entry.Dependencies[--missing] = state.candidate.Dependencies[sourceIndex--];
                    }
                }
                finally
                {
                    // Runs on every break as well, so the candidate's read result is disposed
                    // before the loop exits.
                    target?.Dispose();
                }
                // Move to the file after this one and keep filling the remaining slots.
                nextFile = ChunkHelper.GetNextCursor(previous: false, nextFile, this.archive);
            }
            nextFile?.Dispose();
            return result;
        }

        private void LoadChunks()
        {
            // The buffer and status are taken together from the same read result.
            ReadOutcome outcome = ChunkHelper.BuildResult(this.readResult.GetEntries());
            this.streamStatus = outcome.Status;
            this.chunks = outcome.Chunks;
        }

        private void SetEndOfArchive()
        {
            this.streamStatus = LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.ReachEndOfArchive;
        }

        /// <summary>
        /// Refills the buffer with Count chunks, reading on from the current read result and
        /// crossing into neighbouring files when a file ends. When files run out it stops early
        /// with ReachEndOfArchive, leaving trailing null slots. The loop advances only through
        /// CopyChunks, which moves i by reference.
        /// </summary>
        private void FillChunks(ReadParams readParams)
        {
            long tickCount = System.Environment.TickCount;
            this.chunks = new LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[readParams.Count];
            this.streamStatus = LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.Success;
            int i = 0;
            while (i < readParams.Count)
            {
                // At the end of a file, choose the next file in the read direction, dispose the
                // finished cursor and open a reader on the new file; chunks are copied only when
                // that read succeeds.
                if (ChunkHelper.IsEndOfFile(this.readResult))
                {
                    ArchiveEntry nextEntry = this.FindNextEntry(this.cursor.GetEntry(), readParams, this.chunks, i);
                    this.cursor.Dispose();
                    if (nextEntry == null)
                    {
                        this.streamStatus = LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }
                    this.cursor = this.archive.OpenCursor(nextEntry);
                    if (this.cursor == null)
                    {
                        this.streamStatus = LongTermArchiveService.Archive.NewArchive.MediaStreamStatuses.ReachEndOfArchive;
                        return;
                    }
                    this.readResult.Dispose();
                    this.readResult = ChunkHelper.OpenReader(readParams, this.cursor);
                    if (ChunkHelper.IsReadSuccessful(this.readResult))
                    {
                        ChunkHelper.CopyChunks(ref this.lastChunk, this.chunks, this.readResult.GetEntries(), readParams, ref i);
                    }
                }
                else
                {
                    // Otherwise ask the current reader only for the chunks still needed.
                    int remaining = readParams.Count - i;
                    ReadParams readParams2 = new ReadParams
                    {
                        OnlyIFrames = readParams.OnlyIFrames,
                        Count = remaining,
                        Forward = readParams.Forward,
                        SkipTimeMs = readParams.SkipTimeMs
                    };
                    this.readResult.ReadNext(readParams2);
                    ChunkHelper.CopyChunks(ref this.lastChunk, this.chunks, this.readResult.GetEntries(), readParams, ref i);
                }
            }
            // Elapsed time from Environment.TickCount milliseconds. A read of 0.3 s or more is
            // always logged. A faster read increments the counter and is logged only when the
            // value before the increment was a multiple of 1000: the first fast read and every
            // thousandth after it. The early end-of-archive returns skip logging.
            double elapsed = (double)(System.Environment.TickCount - tickCount) / 1000.0;
            if (elapsed < 0.3 && this.readCounter++ % 1000 != 0)
            {
                return;
            }
            string text = string.Format("Readed {0} frames by {1:0.000} seconds.\n", readParams.Count, elapsed) + string.Format("Params: Only I-frames = {0}, read forward = {1}, ", readParams.OnlyIFrames, readParams.Forward) + string.Format("skip time between independent = {0} milliseconds", readParams.SkipTimeMs);
            this.log.Info(text);
        }

        /// <summary>
        /// Walks the navigator forward or backward from fs and returns the first file worth
        /// reading, or null when none is left. With nothing copied yet (chunkIndex 0), the first
        /// neighbour is returned.
        /// </summary>
        private ArchiveEntry FindNextEntry(ArchiveEntry fs, ReadParams readParams, LongTermArchiveService.Archive.NewArchive.MediaChunkWithDependencies[] chunks, int chunkIndex)
        {
            while (true)
            {
                ArchiveEntry candidate = readParams.Forward ? this.navigator.GetNext(fs) : this.navigator.GetPrevious(fs);
                if (candidate == null)
                {
                    break;
                }
                bool flag = true;
                if (chunkIndex > 0)
                {
                    System.DateTime lastTime = chunks[chunkIndex - 1].Chunk.Info.Header.Time;
                    double val = System.Math.Abs(lastTime.Subtract(candidate.Metadata.FileHeader.EndFrame.ToDateTime()).TotalMilliseconds);
                    double val2 = System.Math.Abs(lastTime.Subtract(candidate.Metadata.FileHeader.StartFrame.ToDateTime()).TotalMilliseconds);
                    // A file is skipped when both its start and end lie within SkipTimeMs of the
                    // last copied chunk, so SkipTimeMs 0 skips nothing. Example: SkipTimeMs 2000
                    // and a last chunk at 12:00:00 skip a file spanning 12:00:00.5 to 12:00:01.5
                    // (farthest end 1500 ms), but return one ending at 12:00:04.
                    if (System.Math.Max(val, val2) < (double)readParams.SkipTimeMs)
                    {
                        flag = false;
                    }
                }
                if (flag)
                {
                    return candidate;
                }
                fs = candidate;
            }
            return null;
        }

        /// <summary>
        /// Disposes the read result before the cursor it was opened on, nulling each so a second
        /// call does nothing.
        /// </summary>
        private void CloseCurrent()
        {
            if (this.readResult != null)
            {
                this.readResult.Dispose();
                this.readResult = null;
            }
            if (this.cursor != null)
            {
                this.cursor.Dispose();
                this.cursor = null;
            }
        }

        /// <summary>
        /// Carries the candidate entry into the Any predicate in TryResolveDependencies; null
        /// dependency slots never match.
        /// </summary>
        private sealed class DependencyFilterState
        {
            public MediaChunkEntry candidate;

            internal bool MatchesDependency(MediaChunkInfo chunk)
            {
                return chunk != null && chunk.Header.GetSequenceId() == this.candidate.Chunk.Header.GetSequenceId();
            }
        }
    }
}
