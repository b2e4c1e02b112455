/*
 * Runs one background writer thread per drive that moves queued media chunks into archive files.
 * Each pass picks, among the descriptions bound to the drive, the non-empty queue whose head chunk
 * is oldest (or far in the future). It writes up to SequentialWriteFramesCount chunks from that
 * queue while the description is unbound, then binds it to the drive the data went to. Each chunk
 * is written in full for the highest thinning layer that passes the filter. Lower layers get a
 * small chunk holding a HardLink to that write. UndefinedError and DiskError lead to creating a
 * new file and one retry. Terminate and FlushPendingWriteChunks wait on events that the worker
 * thread sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using LongTermArchiveService.Domain.Logging;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.NewArchive
{
    [KostilBigFileTestIgnore]
    class ChunksWriter : IChunksWriter
    {
        /// <summary>
        /// Limit on how many queue loop iterations run after Terminate before the worker stops even
        /// with data left. The counter increases per iteration, not per successful write.
        /// </summary>
        private const int MaxChunksWriteAfterTerminate = 2000;
        private const int LoggingIntervalMs = 10000;
        private readonly object _objLocker = new object();
        /// <summary>
        /// Raised for thread-level failures, chunk-group failures, and failed file creation; wired
        /// to the context callbacks in the constructor.
        /// </summary>
        private event Action? FrameWriteError;
        private event Action<Guid, MediaTypes, int>? FrameSuccessSaved;
        private volatile bool _terminated;
        private readonly ManualResetEvent _terminatedWh = new(false);
        private readonly ManualResetEvent _flushPendingChunksWh = new(false);
        private readonly ChunkWriterContext _chunkWriterContext;
        /// <summary>
        /// Counts loop iterations after Terminate. It is touched only by the worker thread.
        /// </summary>
        private int _chunksWrotedAfterTerminate;
        private bool _workFuncFinished;
        private long _totalWritedBytes;
        private int _lastLoggingTicks;
        public Guid DriveId => _chunkWriterContext.DriveId;

        /// <summary>
        /// Reports that the worker loop has exited, not just that Terminate was requested.
        /// </summary>
        public bool IsTerminated
        {
            get
            {
                lock (_objLocker)
                {
                    return _workFuncFinished;
                }
            }
        }

        private void RaiseFrameWriteError()
        {
            FrameWriteError?.Invoke();
        }

        private void RaiseFrameSuccessSaved(Guid channelId, MediaTypes mediaTypes, int bytesWroted)
        {
            FrameSuccessSaved?.Invoke(channelId, mediaTypes, bytesWroted);
        }

        /// <summary>
        /// The worker thread starts at once, so the context must be fully built before this call.
        /// </summary>
        public ChunksWriter(ChunkWriterContext chunkWriterContext)
        {
            if (chunkWriterContext == null)
            {
                throw new ArgumentNullException(nameof(chunkWriterContext));
            }

            _chunkWriterContext = chunkWriterContext;

            FrameWriteError += chunkWriterContext.WritingResultCallbacks.FrameWriteError;
            FrameSuccessSaved += chunkWriterContext.WritingResultCallbacks.FrameSuccessSaved;

            ThreadWrapper.Run((threadArgs) => WorkFunc(threadArgs), (new StringBuilder()).Append($"ChunksWriter driveId = {_chunkWriterContext.DriveId}").ToString());
        }

        /// <summary>
        /// Sums queue lengths over the descriptions currently bound to this drive.
        /// </summary>
        public int GetPendingWriteCount()
        {
            lock (_objLocker)
            {
                int pendingWriteCount = 0;
                var mediaDescriptions = _chunkWriterContext.GetMediaDescriptions();

                foreach (var mediaDescription in mediaDescriptions)
                {
                    var queue = _chunkWriterContext.QueuesStorage.GetQueue(mediaDescription);
                    pendingWriteCount += queue.Queue.Count;
                }

                return pendingWriteCount;
            }
        }

        /// <summary>
        /// The flag stays set even if the wait times out, so the worker still stops later.
        /// </summary>
        public bool Terminate(int timeout)
        {
            _terminated = true;
            return _terminatedWh.WaitOne(timeout);
        }

        /// <summary>
        /// The event is reset and then awaited. Only a later pass that finds all queues empty
        /// (DoWork sets it then) returns true, so a signal from before the call doesn't count.
        /// </summary>
        public bool FlushPendingWriteChunks(int timeout)
        {
            _flushPendingChunksWh.Reset();
            return _flushPendingChunksWh.WaitOne(timeout);
        }

        /// <summary>
        /// Loops until DoWork reports termination is done or the thread is canceled. An exception
        /// is reported, logged, and followed by a 1 s pause, and the loop goes on.
        /// </summary>
        private void WorkFunc(ThreadArgs threadArgs)
        {
            bool isQueue;
            do
            {
                try
                {
                    var delayLog = new DelayLog(1500);
                    delayLog.Start("");
                    isQueue = DoWork();
                    delayLog.Stop($"ChunksWriter.DoWork");
                }
                catch (Exception ex)
                {
                    // Treated as "not finished" so a failing pass never stops the worker.
                    isQueue = false;
                    RaiseFrameWriteError();
                    ArchiveLogger.ErrorLog.LogException(ex, "Error writing frames on disk");
                    ThreadUtils.SleepSmart(1000);
                }
            } while (threadArgs.IsNotCanceled && !isQueue);
            lock (_objLocker)
            {
                // Read by IsTerminated under the same lock.
                _workFuncFinished = true;
            }
        }

        /// <summary>
        /// Returns true only when termination is complete; every other pass returns false.
        /// </summary>
        private bool DoWork()
        {
            var delayLog1 = new DelayLog(1500);
            delayLog1.Start("");
            ChunksQueue? queue = null;
            lock (_objLocker)
            {
                // Folds all bound queues pairwise. The running pick is passed first and each new
                // queue second.
                var mediaDescriptions = _chunkWriterContext.GetMediaDescriptions();
                foreach (var mediaDescription in mediaDescriptions)
                {
                    var newMediaDescriptionQueue = _chunkWriterContext.QueuesStorage.GetQueue(mediaDescription);
                    queue = ChunksWriterHelper.GetNonEmptyQueueWithMinTime(queue, newMediaDescriptionQueue);
                }
            }
            
            delayLog1.Stop($"ChunksWriter.GetQueue");

            // After Terminate, the worker stops once no queue has data, or once more than 2000
            // iterations have run. It then wakes the thread blocked in Terminate.
            if (_terminated && (queue == null || _chunksWrotedAfterTerminate > MaxChunksWriteAfterTerminate))
            {
                _terminatedWh.Set();
                return true;
            }
            if (queue == null)
            {
                // Nothing to write: flush waiters are released, and the thread sleeps 100 ms
                // before polling again.
                _flushPendingChunksWh.Set();
                Thread.Sleep(100);
                return false;
            }

            var delayLog = new DelayLog(1500);
            delayLog.Start("");
            WriteChunksFromQueue(queue);
            delayLog.Stop($"ChunksWriter.WriteChunksFromQueue");

            return false;
        }

        /// <summary>
        /// The description is unbound from this drive while its chunks are written. The finally
        /// block binds it again even after an exception, to the drive where the last main write
        /// landed, or to this drive if nothing was written.
        /// </summary>
        private void WriteChunksFromQueue(ChunksQueue chunksQueue)
        {
            _chunkWriterContext.DescriptionBindings.Unbind(_chunkWriterContext.DriveId, chunksQueue.MediaDescription);
            Guid driveIdToBind = _chunkWriterContext.DriveId;
            try
            {
                driveIdToBind = WriteFewChunksFromQueue(chunksQueue);
            }
            catch (Exception ex)
            {
                RaiseFrameWriteError();
                ArchiveLogger.ErrorLog.LogException(ex, "Error writing camera frames to archive.");
            }
            finally
            {
                _chunkWriterContext.DescriptionBindings.Bind(driveIdToBind, chunksQueue.MediaDescription);
            }
        }

        private Guid WriteFewChunksFromQueue(ChunksQueue chunksQueue)
        {
            Guid driveIdToBind = _chunkWriterContext.DriveId;
            // Writes at most SequentialWriteFramesCount chunks from one queue per pass. It stops
            // early on an empty queue or on any status other than Success.
            for (int i = 0; i < _chunkWriterContext.SequentialWriteFramesCount; i++)
            {
                var delayLog = new DelayLog(1500);
                delayLog.Start("");
                if (_terminated)
                {
                    _chunksWrotedAfterTerminate++;
                }

                // The head chunk is only peeked here. It stays queued during the write and is
                // removed in ProcessAndDequeChunk.
                if (!chunksQueue.Queue.TryPeek(out var peekChunk))
                {
                    break;
                }

                var writeChunkAccordingThinningRule = WriteChunkAccordingThinningRule(peekChunk);
                driveIdToBind = writeChunkAccordingThinningRule.NewDriveIdBinding;
                // The chunk is dequeued and disposed whatever the status, so a failed chunk is not
                // retried on a later pass.
                ProcessAndDequeChunk(chunksQueue, writeChunkAccordingThinningRule.WriteStatus);
                delayLog.Stop($"ChunksWriter.WriteOneChunk");
                if (writeChunkAccordingThinningRule.WriteStatus != WriteStatus.Success)
                {
                    break;
                }
            }

            return driveIdToBind;
        }

        /// <summary>
        /// Rules that pass the filter are sorted by ThinningLayer, highest first. Example: layers
        /// 0, 1 and 2 pass, giving [2, 1, 0]; the payload goes to layer 2, and layers 1 and 0 get
        /// link chunks. If no rule passes, First throws, and WriteChunksFromQueue catches and
        /// reports it.
        /// </summary>
        private ChunksWriteResultAccordingToThinningRule WriteChunkAccordingThinningRule(MediaChunk peekChunk)
        {
            var sortedThinningRules = ChunksWriterHelper.GetFilterPassedRulesSortedByDesc(_chunkWriterContext.ThinningFilter, peekChunk, _chunkWriterContext.MediaDescriptionsInfo);
            var firstThinningRule = sortedThinningRules.First();

            var mainChunkWriteResult = WriteChunkAndCreateNewFileIfNeed(peekChunk, firstThinningRule);
            // If the main write fails, the lower layers are skipped and the binding stays with
            // this drive.
            if (mainChunkWriteResult.WriteStatus != WriteStatus.Success)
            {
                return new ChunksWriteResultAccordingToThinningRule(mainChunkWriteResult.WriteStatus, _chunkWriterContext.DriveId);
            }
            
            Guid driveId = mainChunkWriteResult.HardLink!.File.DriveId;

            // Statuses of the link-chunk writes never change the returned status.
            foreach (var thinningRule in sortedThinningRules.Skip(1))
            {
                // The link chunk keeps the original description and frame info. Its payload is the
                // serialized HardLink, and it is disposed after each layer's write.
                using var fakeChunk = ChunksWriterHelper.CreateFakeChunk(mainChunkWriteResult, peekChunk);
                var fakeChunkWriteResult = WriteChunkAndCreateNewFileIfNeed(fakeChunk, thinningRule);
                if (fakeChunkWriteResult.WriteStatus == WriteStatus.Success)
                {
                    driveId = mainChunkWriteResult.HardLink.File.DriveId;
                }
            }

            return new ChunksWriteResultAccordingToThinningRule(mainChunkWriteResult.WriteStatus, driveId);
        }

        /// <summary>
        /// Exactly one retry after trying to create a new file, and only for UndefinedError or
        /// DiskError. The retry result is returned even if file creation failed. DependencesError
        /// and Success are returned directly.
        /// </summary>
        private WriteChunkResult WriteChunkAndCreateNewFileIfNeed(MediaChunk peekChunk, ThinningRule chunkThinningRule)
        {
            var mediaDescriptionInternal = new MediaDescriptionInternal(peekChunk.Description, chunkThinningRule.ThinningLayer);
            var chunkWriteResult = WriteChunk(peekChunk, mediaDescriptionInternal);
            
            if (ChunksWriterHelper.ShouldCreateNewFile(chunkWriteResult))
            {
                // The new file starts at this chunk's payload time.
                TryCreateNewFile(new FileCreationInfo(mediaDescriptionInternal, peekChunk.FrameInfo.PayloadTimeUtc));
                chunkWriteResult = WriteChunk(peekChunk, mediaDescriptionInternal);
            }
            return chunkWriteResult;
        }

        /// <summary>
        /// Removes the head chunk, the one that was peeked, provided this thread is the only
        /// consumer. Only successful writes count towards byte statistics and success callbacks.
        /// The pending-write counter entry is removed and the chunk disposed in every case.
        /// </summary>
        private void ProcessAndDequeChunk(ChunksQueue chunksQueue, WriteStatus result)
        {
            chunksQueue.Queue.TryDequeue(out var peekChunk);
            if (peekChunk != null)
            {
                if (result == WriteStatus.Success)
                {
                    _totalWritedBytes += peekChunk.Payload.Length;
                    // Bytes are summed across chunks and logged, then reset, about every 10 s.
                    // Example: 10485760 bytes logs as "wrstat 10485760 10".
                    if (DateTimeUtils.IsTimeOverRef(ref _lastLoggingTicks, LoggingIntervalMs))
                    {
                        ArchiveLogger.WorkLog.LogInfo($"wrstat {_totalWritedBytes} {_totalWritedBytes / 1024.0 / 1024.0}");
                        _totalWritedBytes = 0;
                    }
                    RaiseFrameSuccessSaved(peekChunk.Description.SrcId, peekChunk.Description.MediaType, peekChunk.Payload.Length);
                    _chunkWriterContext.WriteStatisticUpdater.ProcessChunk(DriveId, peekChunk);
                }

                _chunkWriterContext.ArchivePendingWriteCountersHolder.Remove(peekChunk);
            }
            peekChunk?.Dispose();
        }

        /// <summary>
        /// A failed creation is only reported here. The caller still retries the write, which then
        /// fails again.
        /// </summary>
        private void TryCreateNewFile(FileCreationInfo fileCreationInfo)
        {
            var result = _chunkWriterContext.FileCreator.CreateFileOrNull(fileCreationInfo);
            if (result == null)
            {
                RaiseFrameWriteError();
                ArchiveLogger.ErrorLog.LogError("Could not create an archive file.");
            }
        }

        /// <summary>
        /// Everything runs under the per-description synchronizer lock, so writers for the same
        /// description and layer are serialized. Any exception gives UndefinedError, which makes
        /// the caller create a new file.
        /// </summary>
        private WriteChunkResult WriteChunk(MediaChunk mediaChunk, MediaDescriptionInternal mediaDescriptionInternal)
        {
            try
            {
                FrameInfo frameInfo = mediaChunk.FrameInfo;
                var delayLog = new DelayLog(1500);
                delayLog.Start("");
                var writerSynchronizer = _chunkWriterContext.SyncHolder.GetSynchronizer(mediaDescriptionInternal);
                delayLog.Stop($"SyncHolder.GetSynchronizer");

                delayLog.Start("");
                lock (writerSynchronizer.ObjLocker)
                {
                    delayLog.Stop($"Lock on writeSynchronizer.ObjLocker");
                    
                    // After the archive routine for this description ended, every write gets
                    // UndefinedError.
                    if (writerSynchronizer.ArchiveRoutineWasTerminated)
                    {
                        return new WriteChunkResult(WriteStatus.UndefinedError);
                    }

                    // The sequence number advances only on independent frames, so dependent frames
                    // share the number of their key frame. It advances before the write, so a key
                    // frame retried after creating a new file increases it twice.
                    if (frameInfo.DependenciesCount == 0)
                    {
                        writerSynchronizer.WriteSequenceNumber++;
                    }

                    var mediaChunkInternal = new MediaChunkInternal(mediaChunk)
                    {
                        SequenceNumber = writerSynchronizer.WriteSequenceNumber
                    };
                    
                    delayLog.Start("");
                    FileWithPtr? fileWithPtr = _chunkWriterContext.FilesCache.TryGetLastFile(mediaDescriptionInternal);
                    delayLog.Stop($"Lock FilesCache.TryGetLastFile");
                    // Writing is attempted only into the cached last file, and only if that file
                    // is still WritingAndReading and a file writer exists. Any other case falls
                    // through to UndefinedError, which asks for a new file.
                    if (fileWithPtr != null && File.GetFile(fileWithPtr.IntPtr).FileStatus == FileStatuses.WritingAndReading && writerSynchronizer.FileWriter != null)
                    {
                        bool writerWasException = false;
                        var writingResult = new WritingResult();
                        try
                        {
                            delayLog.Start("");
                            writingResult = writerSynchronizer.FileWriter.Write(mediaChunkInternal);
                            delayLog.Stop($"writerSynchronizer.FileWriter.WriteChunk");

                        }
                        catch (Exception ex)
                        {
                            writerWasException = true;
                            ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not add a frame in the previous file.");
                        }

                        if (!writerWasException && writingResult.WritingStatus == WritingStatuses.Success)
                        {
                            // Set only after a successful write.
                            writerSynchronizer.LastWroteDependencesCount = frameInfo.DependenciesCount;
                            return new WriteChunkResult(WriteStatus.Success, writingResult.HardLink);
                        }

                        if (writerWasException)
                        {
                            // An exception from the writer ends the attempt. A dependent frame
                            // gets DependencesError, which never starts a new file. A key frame
                            // gets DiskError, which starts a new file and a retry.
                            return frameInfo.DependenciesCount > 0 ? new WriteChunkResult(WriteStatus.DependencesError) : new WriteChunkResult(WriteStatus.DiskError);
                        }
                        // A time jump closes the file as the file closer does (shrunk, moved to
                        // Reading and so indexed and deletable), so the next independent frame
                        // opens a fresh file.
                        if (writingResult.WritingStatus == WritingStatuses.AbnormalTimeOffset)
                        {
                            _chunkWriterContext.FileCreator.TryShrinkAndCloseFile(mediaDescriptionInternal);
                            return frameInfo.DependenciesCount > 0 ? new WriteChunkResult(WriteStatus.DependencesError) : new WriteChunkResult(WriteStatus.UndefinedError);
                        }
                    }
                    
                    // Also reached for FileAlreadyClosedForWriting: a full file makes the caller
                    // create a new one and retry.
                    return new WriteChunkResult(WriteStatus.UndefinedError);
                }
            }
            catch (Exception ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not burn the frame.");
                return new WriteChunkResult(WriteStatus.UndefinedError);
            }
        }
    }

    /// <summary>
    /// Carries the main write's status and the drive the description should be bound to next.
    /// </summary>
    class ChunksWriteResultAccordingToThinningRule
    {
        public readonly WriteStatus WriteStatus;
        public readonly Guid NewDriveIdBinding;

        public ChunksWriteResultAccordingToThinningRule(WriteStatus writeStatus, Guid newDriveIdBinding)
        {
            WriteStatus = writeStatus;
            NewDriveIdBinding = newDriveIdBinding;
        }
    }

    static class ChunksWriterHelper
    {
        /// <summary>
        /// Returns whichever queue has a head chunk, treating a null queue and an empty queue
        /// alike. If both have one, a head more than 5 minutes in the future wins at once, checked
        /// on the first queue before the second. Otherwise the earlier payload time wins, and equal
        /// times go to the second queue. Example: heads at 10:00:01 and 10:00:00 pick the second
        /// queue.
        /// </summary>
        public static ChunksQueue? GetNonEmptyQueueWithMinTime(ChunksQueue? first, ChunksQueue? second)
        {
            MediaChunk? frame1 = null;
            MediaChunk? frame2 = null;

            first?.Queue.TryPeek(out frame1);
            second?.Queue.TryPeek(out frame2);

            if (first == null)
            {
                return second == null || frame2 == null ? null : second;
            }

            if (second == null)
            {
                return frame1 == null ? null : first;
            }
            
            if (frame2 == null && frame1 == null)
            {
                return null;
            }
            if (frame2 == null)
            {
                return first;
            }
            if (frame1 == null)
            {
                return second;
            }
            if (WasTransferTime(frame1.FrameInfo.PayloadTimeUtc))
            {
                return first;
            }
            if (WasTransferTime(frame2.FrameInfo.PayloadTimeUtc))
            {
                return second;
            }
            if (frame1.FrameInfo.PayloadTimeUtc < frame2.FrameInfo.PayloadTimeUtc)
            {
                return first;
            }
            return second;
        }

        public static MediaChunk CreateFakeChunk(WriteChunkResult writeOriginalChunkResult, MediaChunk originalChunk)
        {
            var frameLinkBytes = CreateFrameLinkBytes(writeOriginalChunkResult).AsReferencedBytes();
            return MediaChunk.CreateReferencedMediaChunk(originalChunk.Description, originalChunk.FrameInfo, null, frameLinkBytes);
        }

        public static byte[] CreateFrameLinkBytes(WriteChunkResult writeOriginalChunkResult)
        {
            // Assumes the main write succeeded, since only then a HardLink is present.
            HardLink hardLink = writeOriginalChunkResult.HardLink!;
            // The buffer is exactly HardLink.ToBytesLength bytes, the length that
            // HardLink.IsBytesStartsWithHardLinkHeader accepts.
            var frameLinkBytes = new byte[HardLink.ToBytesLength];
            BytesConvertingUtils.ToBytes(hardLink, frameLinkBytes, 0);
            return frameLinkBytes;
        }

        /// <summary>
        /// True only when the chunk time is more than 5 minutes ahead of current UTC time.
        /// </summary>
        public static bool WasTransferTime(DateTime chunkTime) => chunkTime > DateTime.UtcNow.AddMinutes(5);

        public static bool ShouldCreateNewFile(WriteChunkResult writeChunkResult) =>
            (writeChunkResult.WriteStatus == WriteStatus.UndefinedError || writeChunkResult.WriteStatus == WriteStatus.DiskError);

        /// <summary>
        /// Builds a new list of this description's rules whose description, layer, dependency flag
        /// and payload time pass the filter, sorted by layer in descending order.
        /// </summary>
        public static List<ThinningRule> GetFilterPassedRulesSortedByDesc(ThinningFilter thinningFilter, MediaChunk peekChunk,
            IMediaDescriptionsInfo mediaDescriptionsInfo)
        {
            var thinningRules = mediaDescriptionsInfo.GetThinningRules(peekChunk.Description);
            var filterPassedRules = GetFilterPassedRules(thinningFilter, thinningRules, peekChunk);
            return GetSortedRulesByDesc(filterPassedRules);
        }

        private static List<ThinningRule> GetSortedRulesByDesc(List<ThinningRule> thinningRules)
        {
            var sortedRules = new List<ThinningRule>();
            sortedRules.AddRange(thinningRules);
            sortedRules.Sort(CompareByThinningLayerByDesc);
            return sortedRules;
        }

        private static List<ThinningRule> GetFilterPassedRules(ThinningFilter thinningFilter, List<ThinningRule> thinningRules, MediaChunk peekChunk)
        {
            var filterPassedRules = new List<ThinningRule>();
            foreach (var thinningRule in thinningRules)
            {
                var mediaDescriptionInternalForThinningRule = new MediaDescriptionInternal(peekChunk.Description, thinningRule.ThinningLayer);
                var chunkSoftInfo = new ChunkSoftInfo(mediaDescriptionInternalForThinningRule, peekChunk.IsDependent, peekChunk.FrameInfo.PayloadTimeUtc);
                if (thinningFilter.IsChunkPassedFilter(chunkSoftInfo))
                {
                    filterPassedRules.Add(thinningRule);
                }
            }
            return filterPassedRules;
        }

        /// <summary>
        /// Negating the ascending comparison gives descending order by ThinningLayer.
        /// </summary>
        public static int CompareByThinningLayerByDesc(ThinningRule first, ThinningRule second) => -first.ThinningLayer.CompareTo(second.ThinningLayer);
    }

    /// <summary>
    /// Dependencies and settings for one drive's writer. Every property is set once in the
    /// constructor.
    /// </summary>
    class ChunkWriterContext
    {
        public Guid DriveId { get; private set; }
        public IFilesCache FilesCache { get; private set; }
        public StorageWriteSynchronizerHolder SyncHolder { get; private set; }
        public IQueuesStorage QueuesStorage { get; private set; }
        public IDescriptionBindings DescriptionBindings { get; private set; }
        public IWriteStatisticUpdater WriteStatisticUpdater { get; private set; }
        public IFileCreator FileCreator { get; private set; }
        public ArchivePendingWriteCountersHolder ArchivePendingWriteCountersHolder { get; private set; }
        public IFilesKeeper FilesKeeper { get; private set; }
        public IMediaDescriptionsInfo MediaDescriptionsInfo { get; private set; }
        public ThinningFilter ThinningFilter { get; private set; }
        public int SequentialWriteFramesCount { get; private set; }
        public WritingResultCallbacks WritingResultCallbacks { get; private set; }

        public ChunkWriterContext(Guid driveId, IFilesCache filesCache, StorageWriteSynchronizerHolder syncHolder, IQueuesStorage queuesStorage, IDescriptionBindings descriptionBindings, IWriteStatisticUpdater writeStatisticUpdater, IFileCreator fileCreator, ArchivePendingWriteCountersHolder archivePendingWriteCountersHolder, IFilesKeeper filesKeeper, IMediaDescriptionsInfo mediaDescriptionsInfo, WritingResultCallbacks writingResultCallbacks, int sequentialWriteFramesCount, ThinningFilter thinningFilter)
        {
            DriveId = driveId;
            FilesCache = filesCache;
            SyncHolder = syncHolder;
            QueuesStorage = queuesStorage;
            DescriptionBindings = descriptionBindings;
            WriteStatisticUpdater = writeStatisticUpdater;
            FileCreator = fileCreator;
            ArchivePendingWriteCountersHolder = archivePendingWriteCountersHolder;
            FilesKeeper = filesKeeper;
            MediaDescriptionsInfo = mediaDescriptionsInfo;
            ThinningFilter = thinningFilter;
            SequentialWriteFramesCount = sequentialWriteFramesCount;
            WritingResultCallbacks = writingResultCallbacks;
        }

        /// <summary>
        /// Only descriptions currently bound to this drive. A description unbound during a write is
        /// not seen until it is bound again.
        /// </summary>
        public ReadOnlyCollection<MediaDescription> GetMediaDescriptions()
        {
            return DescriptionBindings.GetMediaDescriptions(DriveId);
        }
    }
}
