/*
 * Reads archived video and sound frames for one channel, merges them in timestamp order, and
 * pushes them into a dataflow target block, and it also writes frames to and reads them from a
 * byte stream. ArchiveReadFramesSyncManager runs on a background task: it locates one frame reader
 * per media type, loads first portions, and moves sound forward to the video's position. It then
 * repeatedly sends the earlier of the two current nodes and requests more portions, finishing with
 * an end-of-stream frame. ArchiveFrameSerializer keeps one header and one frame in fields that
 * LoadHeader, WriteFrame and ReadFrame share, so its calls must not overlap.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Frames.Video;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.Util;

namespace ArchiveCatalog
{
    public class ArchiveReadFramesSyncManager
    {
        readonly ArchiveSession _indexProvider;

        readonly ArchiveTypes _archivingType;
        readonly ArchiveFramesReceiverParams _receiverParams;
        readonly ITargetBlock<RawFrameWrapper> _resultQueue;
        /// <summary>
        /// Number of frames asked for in each portion request; single-frame mode replaces it with 1
        /// for video.
        /// </summary>
        readonly int _requestCount;

        /// <summary>
        /// Prefix for error log entries, built from the session, group, channel and search time in
        /// StartReading.
        /// </summary>
        private string _loggingString;

        /// <summary>
        /// Throws for a null receiverParams or resultQueue; archivingType defaults to Main when
        /// omitted.
        /// </summary>
        public ArchiveReadFramesSyncManager(ArchiveSession indexProvider, ArchiveFramesReceiverParams receiverParams, ITargetBlock<RawFrameWrapper> resultQueue, int requestCount, ArchiveTypes archivingType = ArchiveTypes.Main)
        {
            if (receiverParams == null)
                throw new ArgumentNullException(nameof(receiverParams));

            if (resultQueue == null)
                throw new ArgumentNullException(nameof(resultQueue));

            this._indexProvider = indexProvider;
            this._archivingType = archivingType;
            this._receiverParams = receiverParams;
            this._resultQueue = resultQueue;
            this._requestCount = requestCount;
        }

        /// <summary>
        /// Returns at once without handing back a task, so callers learn that reading has ended
        /// only when the end-of-stream frame arrives in the queue.
        /// </summary>
        public void StartReading(CancellationToken cancellationToken)
        {
            // Wrapping an async lambda in new Task makes the task complete at the lambda's first
            // await, not when reading finishes.
            var task = new Task(
                  async () => await WorkSync(cancellationToken)
                );
            task.Start();

            // The "o" format writes the search time in round-trip ISO 8601 form.
            _loggingString =
                $"ArchiveReadFramesSyncManager. sessionId={_receiverParams.SessionId}, groupId={_receiverParams.GroupId}, channelId={_receiverParams.ChannelId}, searchTimeUtc={_receiverParams.VideoStartTimeUtc:o}";
        }


        /// <summary>
        /// Locates both readers, primes them, drains them in timestamp order, and then signals the
        /// end of the stream whatever the outcome.
        /// </summary>
        private async Task WorkSync(CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    // The video reader is located from VideoStartTimeUtc and the sound reader from
                    // SoundStartTimeUtc; both are disposed when the block exits, including on an
                    // exception.
                    using (var videoBucket = ArchiveFrameLocator.GetFrameIndexNodesLinkedList(
                        FrameTypes.Picture, _receiverParams.ChannelId,
                        _receiverParams.VideoStartTimeUtc, _archivingType, _receiverParams.SearchType))
                    using (var soundBucket = ArchiveFrameLocator.GetFrameIndexNodesLinkedList(
                        FrameTypes.Sound, _receiverParams.ChannelId,
                        _receiverParams.SoundStartTimeUtc, _archivingType, _receiverParams.SearchType))
                    {
                        // Priming must run first, because the drain loop picks a reader only by
                        // Downloading status and compares the CurrNode timestamps that priming
                        // sets.
                        ProceedRawFramesDataWritingIntoQueue(_indexProvider, videoBucket, soundBucket, cancellationToken);
                        await ProceedLateSeekFramesBackward(_indexProvider, videoBucket, soundBucket, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the finally block still sends the end
                    // marker.
                    LogFactory.LogError(ex, $"{_loggingString}:{Environment.NewLine} dwegerfidfgkfgkdfdfl");
                }
            }
            finally
            {
                try
                {
                    // Sent after success or failure so the consumer can stop waiting; if
                    // cancellation makes SendAsync throw TaskCanceledException, it is swallowed
                    // and no marker is sent.
                    RawFrameWrapper doneFrame = new EndOfStreamFrame();
                    await _resultQueue.SendAsync(doneFrame, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Sets the starting status of each reader, loads the first video portion, and then loads
        /// sound portions until sound catches up with video.
        /// </summary>
        private void ProceedRawFramesDataWritingIntoQueue(ArchiveSession indexProvider, FrameReader videoBucket, FrameReader soundBucket, CancellationToken cancellationToken)
        {
            videoBucket.Status = ArchiveReadFramesStatus.Initializing;
            // Sound is read only when a sound start time is set, speed is within 0.01 of 1 (1.005
            // passes, 1.02 fails), playback is forward and single-frame mode is off; otherwise
            // sound is Finished from the start and only video is served.
            var soundSyncAbility =
                _receiverParams.SoundStartTimeUtc != DateTime.MinValue &&
                Math.Abs(_receiverParams.Speed - 1) < 0.01 &&
                _receiverParams.IsForward &&
                _receiverParams.OneVideoFrameOnly == false;
            soundBucket.Status = soundSyncAbility ? ArchiveReadFramesStatus.Initializing : ArchiveReadFramesStatus.Finished;
            // Only video uses this count; in single-frame mode sound is already Finished, so the
            // sound requests below use _requestCount.
            int rightReqCount = _requestCount;
            if (_receiverParams.OneVideoFrameOnly)
            {
                rightReqCount = 1;
            }
            videoBucket.AppendNextPortion(videoBucket.CreateNextPortion(indexProvider, _receiverParams.IsForward, _receiverParams.Speed,
                _receiverParams.CanSkipFrames, _receiverParams.ForceOnlyI, rightReqCount));

            // An empty first video portion ends both readers, so the drain loop breaks at once and
            // only the end marker is sent.
            if (videoBucket.CurrNode == null)
            {
                videoBucket.Status = ArchiveReadFramesStatus.Finished;
                if (soundBucket.Status == ArchiveReadFramesStatus.Initializing)
                {
                    soundBucket.Status = ArchiveReadFramesStatus.Finished;
                }
            }
            else
            {
                videoBucket.Status = ArchiveReadFramesStatus.Downloading;
            }


            if (soundBucket.Status == ArchiveReadFramesStatus.Initializing)
            {
                soundBucket.AppendNextPortion(soundBucket.CreateNextPortion(indexProvider, _receiverParams.IsForward,
                    _receiverParams.Speed, _receiverParams.CanSkipFrames, _receiverParams.ForceOnlyI, _requestCount));
                if (soundBucket.CurrNode == null)
                {
                    soundBucket.Status = ArchiveReadFramesStatus.Finished;
                }
                else
                {
                    soundBucket.Status = ArchiveReadFramesStatus.Downloading;
                }

                var iteration = 0;
                // Keeps loading sound portions while the current sound node is earlier than the
                // current video node, for example sound at 10:00:00 against video at 10:00:05, up
                // to 200 passes. When the sound node is the last one, the body only counts passes.
                while (soundBucket.CurrNode != null && videoBucket.CurrNode != null && soundBucket.Status == ArchiveReadFramesStatus.Downloading && !cancellationToken.IsCancellationRequested &&
                       soundBucket.CurrNode.TimeStamp < videoBucket.CurrNode.TimeStamp && iteration < 200)
                {
                    iteration++;
                    if (!soundBucket.CurrNode.IsLast())
                    {
                        soundBucket.AppendNextPortion(
                            soundBucket.CreateNextPortion(indexProvider, _receiverParams.IsForward, _receiverParams.Speed, 
                                _receiverParams.CanSkipFrames, _receiverParams.ForceOnlyI, _requestCount));

                        if (soundBucket.CurrNode == null)
                            break;
                    }
                }
                // Hitting the cap or running out of sound nodes stops sound, and video then
                // continues alone.
                if (soundBucket.CurrNode == null || iteration >= 200)
                    soundBucket.Status = ArchiveReadFramesStatus.Finished;
            }
        }

        /// <summary>
        /// Gets next portion of frames till end, puts in into buffer
        /// </summary>
        private async Task ProceedLateSeekFramesBackward(ArchiveSession indexProvider, FrameReader videoBucket, FrameReader soundBucket, CancellationToken cancellationToken)
        {
            // Same single-frame rule as in priming: one frame per request, otherwise
            // _requestCount.
            int rightReqCount = _receiverParams.OneVideoFrameOnly ? 1 : _requestCount;
            while (cancellationToken.IsCancellationRequested == false)
            {
                FrameReader bucket;
                // we work only with downloaded frames 
                if (soundBucket.Status == ArchiveReadFramesStatus.Downloading)
                {
                    bucket = videoBucket.Status == ArchiveReadFramesStatus.Downloading &&
                             videoBucket.CurrNode.TimeStamp <= soundBucket.CurrNode.TimeStamp
                        ? videoBucket
                        : soundBucket;
                }
                else if (videoBucket.Status == ArchiveReadFramesStatus.Downloading)
                {
                    bucket = videoBucket;
                }
                else
                {
                    // Both readers are finished, so the method returns and WorkSync sends the end
                    // marker.
                    break;
                }

                var node = bucket.CurrNode;
                var hasMotionHint = false;
                // This branch always sends at least one frame and repeats while IsLast returns
                // true after a send.
                if (node.HasNextFrame())
                {
                    do
                    {
                        // A cancelled token makes SendAsync throw out of this loop into WorkSync's
                        // catch, which logs it.
                        await _resultQueue.SendAsync(node.GetNextRawFrameWrapper(), cancellationToken);
                    } while (node.IsLast());

                    // Single-frame mode stops after the first send of either branch, before any
                    // further portion is requested.
                    if (_receiverParams.OneVideoFrameOnly) 
                        break;
                    hasMotionHint = true;
                }
                else
                {
                    // Sends one frame; a further portion is requested only when this node is not
                    // the last.
                    await _resultQueue.SendAsync(node.GetNextRawFrameWrapper(), cancellationToken);

                    if (_receiverParams.OneVideoFrameOnly) 
                        break;

                    if (!node.IsLast())
                    {
                        hasMotionHint = true;
                    }
                }

                if (hasMotionHint)
                {
                    // need to append new frames in bucket;
                    var portion = bucket.CreateNextPortion(indexProvider, _receiverParams.IsForward,
                       _receiverParams.Speed, _receiverParams.CanSkipFrames, _receiverParams.ForceOnlyI, rightReqCount);
                    
                    // A null portion marks the reader Finished, so the next pass picks the other
                    // reader or exits.
                    if (portion == null)
                        bucket.Status = ArchiveReadFramesStatus.Finished;
                    else
                        bucket.AppendNextPortion(portion);
                }
            }
        }    
    }

    /// <summary>
    /// Frame layout on the stream is the header hints block, then the raw payload, then optional
    /// additional data; the shared header and frame fields carry state between calls.
    /// </summary>
    public class ArchiveFrameSerializer
    {
        private readonly IFrameDecodingService _decodingService;

        /// <summary>
        /// Mutable and reused: LoadHeader and WriteFrame fill it for writing, and ReadFrame
        /// overwrites it from the stream.
        /// </summary>
        public FrameHeader header;

        public RawFrameWrapper frame;

        /// <summary>
        /// Meaningful only after WriteFrame has set RawFrameLength; for example a 1000-byte payload
        /// with 24 additional bytes gives 1024 + HintsSize.
        /// </summary>
        public int GetTotalLength()
        {
            return header.RawFrameLength + FrameHeader.HintsSize;
        }

        public ArchiveFrameSerializer(IFrameDecodingService frameDecodingService)
        {
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException(nameof(frameDecodingService));
            }
            _decodingService = frameDecodingService;
            this.header = new FrameHeader();
        }

        /// <summary>
        /// Must precede WriteFrame, which writes the frame stored here; AdditionalLength stays 0
        /// when the frame has no additional data.
        /// </summary>
        public void LoadHeader(RawFrameWrapper rawFrame, Guid sessionId)
        {
            if (rawFrame == null)
            {
                throw new ArgumentNullException("Frame fr");
            }
            frame = rawFrame;
            header.ID = frame.Id;
            header.SessionId = sessionId;
            header.TimeStamp = frame.TimeStamp;
            header.FrameType = frame.FrameType;
            header.EncodingFormat = frame.EncodingFormat;
            header.AdditionalLength = 0;
            byte[] adata = frame.GetAdditionalData();
            if (adata != null)
            {
                header.AdditionalLength = adata.Length;
            }
        }

        /// <summary>
        /// Returns the byte count written, or 0 when the frame has no undecoded data, the header
        /// yields no hints, or writing fails; errors are logged and not thrown.
        /// </summary>
        public int WriteFrame(Stream writingStream)
        {
            try
            {
                if (frame.UndecodedRefData == null)
                {
                    return 0;
                }
                IByteBuffer ifSer = frame.UndecodedRefData;
                // RawFrameLength counts payload plus additional bytes, and it must be set before
                // GetHints so the hints carry it; ReadFrame subtracts AdditionalLength to recover
                // the payload size.
                header.RawFrameLength = header.AdditionalLength + ifSer.GetSourceDataLength();
                BufferSegment<byte> hintsArr = header.GetHints();
                if (hintsArr == null)
                {
                    return 0;
                }
                writingStream.Write(hintsArr.GetArr(), hintsArr.Offset, hintsArr.Length);
                writingStream.Write(ifSer.GetSourceData(), ifSer.GetSourceDataOffset(), ifSer.GetSourceDataLength());
                byte[] adata = frame.GetAdditionalData();
                if(adata!=null)
                {
                    writingStream.Write(adata, 0, adata.Length);
                }
                return GetTotalLength();
            }
            catch (ThreadAbortException ex)
            {
                LogFactory.LogCustomError("fdfgsdffdkgf,dl" + ex.Message);
                return 0;
            }
            catch (Exception e)
            {
                LogFactory.LogError(e, "Error writing archive data into stream.");
                return 0;
            }
        }

        // return 0 for stream end marker or errors
        public int ReadFrame(Stream readingStream)
        {
            // Accumulates bytes consumed: hints, payload and additional data, for example
            // HintsSize + 1000 + 24, matching what WriteFrame returned.
            int rv = 0;
            try
            {
                byte[] headerByteArr = new byte[FrameHeader.HintsSize];
                // Stream.Read may return fewer bytes than requested; any count other than
                // HintsSize is treated as the end of the data.
                int cnt = readingStream.Read(headerByteArr, 0, FrameHeader.HintsSize);
                if (cnt != FrameHeader.HintsSize)
                {
                    // no more data for read
                    return 0;
                }
                rv += cnt;
                // An all-zero hints block or one that fails to parse is treated as a damaged
                // header.
                if (EqualityHelper.IsBytesEmpty(headerByteArr) || !
                        header.InitFromHintsByteArray(headerByteArr, 0))
                {
                    LogFactory.LogMessage("Could not read a damaged frame from the disk.The title is damaged.");
                    return 0;
                }
                // Payload size is RawFrameLength minus AdditionalLength, so a frame with no
                // payload bytes is rejected as damaged.
                cnt = header.RawFrameLength - header.AdditionalLength;
                if (cnt <= 0)
                {
                    LogFactory.LogMessage("Could not read a damaged frame from the disk.Incorrect header length.");
                    return 0;
                }
                byte[] framePayloadByte = new byte[cnt];
                var _cnt = readingStream.Read(framePayloadByte, 0, cnt);
                if (_cnt < 0 || _cnt != cnt)
                {
                    LogFactory.LogMessage("Could not read a damaged frame from the disk.The size of the data does not match the title indicated.");
                    return 0;
                }

                var frBuf = framePayloadByte;
                // Payloads larger than 10 * 1048576 bytes (10 MiB) are rejected.
                if (frBuf.Length > 10 * 1048576)
                {
                    LogFactory.LogMessage("Could not read a damaged frame from the disk.The size of the data is too large.");
                    return 0;
                }
                rv += cnt;
                byte[] additionalByte = null;
                if (header.AdditionalLength > 0)
                {
                    // Additional data has the same 10 MiB cap, checked before its buffer is
                    // allocated.
                    if (header.AdditionalLength > 10 * 1048576)
                    {
                        LogFactory.LogMessage("Could not read a damaged frame from the disk.The title size is too big.");
                        return 0;
                    }

                    additionalByte = new byte[header.AdditionalLength];
                    cnt = readingStream.Read(additionalByte, 0, header.AdditionalLength);
                    if (cnt != header.AdditionalLength)
                    {
                        // A short read of the additional data returns 0 without logging.
                        return 0;
                    }
                    rv += cnt;
                }

                var frameData = new BufferSegment<byte>(frBuf);
                // The decoding service builds the frame from the payload alone; the id and
                // timestamp come from the header, and ReceivedTime records when the frame was
                // read.
                frame = _decodingService.CreateRawFrame(header.FrameType,
                    header.EncodingFormat, frameData);
                if (additionalByte != null)
                {
                    frame.SetAdditionalData(additionalByte);
                }
                
                // Runs after SetAdditionalData because it may replace frame.Frame, and it attaches
                // the additional data again when it does.
                UnpackNmJpegFrames(additionalByte);
                frame.Id = header.ID;
                frame.TimeStamp = header.TimeStamp;
                frame.ReceivedTime = DateTime.UtcNow;
                return rv;
            }
            catch (ThreadAbortException ex)
            {
                LogFactory.LogCustomError("fdfgsdffdkgf,dl" + ex.Message);
                return 0;
            }
            catch (Exception e)
            {
                LogFactory.LogError(e, "Error reading archive data from stream.");
                return 0;
            }
        }

        private void UnpackNmJpegFrames(byte[] additionalData)
        {
            // Only a RawNMJPEGFrame whose IsNMjpegFrame is set is replaced, by a new
            // RawNMJPEGFrame that shares the same UndecodedRefData; every other frame is left as
            // it is.
            if (frame.Frame is RawNMJPEGFrame nMJPEGFrame && nMJPEGFrame.IsNMjpegFrame)
            {
                frame.Frame = new RawNMJPEGFrame() {UndecodedRefData = nMJPEGFrame.UndecodedRefData};
                if (additionalData != null)
                    frame.SetAdditionalData(additionalData);
            }
        }
    }
}
