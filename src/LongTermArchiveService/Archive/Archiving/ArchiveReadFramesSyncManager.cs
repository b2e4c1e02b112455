/*
 * Reads a channel's archived video, and sound when conditions allow, from an IArchiveReader and
 * pushes the frames into a Dataflow target block in time order. Start launches the work on a
 * background task, and TryReadFromArchiveAsync creates one read stream per frame type.
 * ReadFirstFrames loads the first portions and lines sound up with the first video frame;
 * ReadFramesLoopAsync then keeps sending the earlier of the two current frames and refills
 * portions as they run out. Each stream's status (Initializing, Downloading, Finished) decides
 * whether it still takes part, and an EndOfArchiveFrame is sent at the end unless cancellation
 * stops that send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using LongTermArchiveService.Archive.Gardalor.Common.RawFrames;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace LongTermArchiveService.Archive.Archiving
{
    public class ArchiveReadFramesSyncManager
    {
        private readonly IArchiveReader _archiveReader;
        private readonly ArchiveTypes _archiveType;
        private readonly ArchiveFramesReceiverParams _receiverParams;
        private readonly ITargetBlock<RawFrameWrapper> _resultQueue;
        /// <summary>
        /// Portion size passed to every ReadNextFramesPortion call, except that video uses 1 in
        /// single-frame mode.
        /// </summary>
        private readonly int _bufferedReadPortion;
        /// <summary>
        /// Built in Start and used only as the prefix of the log message when reading fails.
        /// </summary>
        private string _logHeaderStr;

        #region constructor

        public ArchiveReadFramesSyncManager(IArchiveReader archiveReader, ArchiveFramesReceiverParams receiverParams,
            ITargetBlock<RawFrameWrapper> resultQueue, int bufferedReadPortion, ArchiveTypes archiveType = ArchiveTypes.Main)
        {
            if (receiverParams == null) throw new ArgumentNullException(nameof(receiverParams));
            if (resultQueue == null) throw new ArgumentNullException(nameof(resultQueue));

            _archiveReader = archiveReader;
            _archiveType = archiveType;
            _receiverParams = receiverParams;
            _resultQueue = resultQueue;
            _bufferedReadPortion = bufferedReadPortion;
        }

        #endregion

        /// <summary>
        /// Returns at once while the reading runs on another task. The Task wraps an async lambda,
        /// so it completes at the lambda's first await and not when reading ends; the consumer
        /// learns of the end only from EndOfArchiveFrame.
        /// </summary>
        public void Start(CancellationToken archiveReadingCancellationToken)
        {
            new Task(async () => { await TryReadFromArchiveAsync(archiveReadingCancellationToken); }).Start();
            _logHeaderStr = $"ArchiveReadFramesSyncManager. sessionId={_receiverParams.SessionId}, " +
                            $"groupId={_receiverParams.GroupId}, " +
                            $"channelId={_receiverParams.ChannelId}, " +
                            $"searchTimeUtc={_receiverParams.VideoStartTimeUtc:o}";
        }

        private async Task TryReadFromArchiveAsync(CancellationToken archiveReadingCancellationToken)
        {
            try
            {
                // Video starts at VideoStartTimeUtc and sound at SoundStartTimeUtc; both streams
                // are disposed however reading stops.
                using (var videoStream = ReadFramesStreamFactory.CreateReadFramesStream(
                    FrameTypes.Picture,
                    _receiverParams.ChannelId,
                    _receiverParams.VideoStartTimeUtc,
                    _archiveType,
                    _receiverParams.SearchType))
                using (var soundStream = ReadFramesStreamFactory.CreateReadFramesStream(
                    FrameTypes.Sound,
                    _receiverParams.ChannelId,
                    _receiverParams.SoundStartTimeUtc,
                    _archiveType,
                    _receiverParams.SearchType))
                {
                    ReadFirstFrames(_archiveReader, videoStream, soundStream, archiveReadingCancellationToken);
                    await ReadFramesLoopAsync(_archiveReader, videoStream, soundStream,
                        archiveReadingCancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation surfacing from SendAsync, is logged here and
                // goes no further.
                CynobexLogMgr.LogException(ex, $"{_logHeaderStr}:{Environment.NewLine} dwegerfidfgkfgkdfdfl");
            }
            finally
            {
                // The end marker follows success, error or an early return alike. If the token is
                // already cancelled, SendAsync ends in cancellation, which is swallowed, so the
                // marker may not arrive.
                try
                {
                    await _resultQueue.SendAsync(new EndOfArchiveFrame(), archiveReadingCancellationToken);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private void ReadFirstFrames(IArchiveReader archiveReader,
            IReadFramesStream videoStream,
            IReadFramesStream soundStream,
            CancellationToken archiveReadingCancellationToken)
        {
            videoStream.Status = ArchiveReadFramesStatus.Initializing;
            // Sound is read only when a sound start time was given, the speed is within 0.01 of 1
            // (1.005 qualifies, 1.5 does not), reading goes forward and single-frame mode is off;
            // otherwise the sound stream starts Finished and never takes part.
            var isDownloadSoundInit =
                _receiverParams.SoundStartTimeUtc != DateTime.MinValue &&
                Math.Abs(_receiverParams.Speed - 1.0) < 0.01 &&
                _receiverParams.IsForward &&
                !_receiverParams.OneVideoFrameOnly;
            soundStream.Status = isDownloadSoundInit
                ? ArchiveReadFramesStatus.Initializing
                : ArchiveReadFramesStatus.Finished;
            var readPortion = _bufferedReadPortion;
            if (_receiverParams.OneVideoFrameOnly)
            {
                readPortion = 1;
            }

            videoStream.FramesPortion = videoStream.ReadNextFramesPortion(archiveReader,
                _receiverParams.IsForward,
                _receiverParams.Speed,
                _receiverParams.CanSkipFrames,
                _receiverParams.ForceOnlyI,
                readPortion);
            // Without a first video portion nothing is sent, and sound is not started on its own
            // either.
            if (videoStream.FramesPortion == null)
            {
                videoStream.Status = ArchiveReadFramesStatus.Finished;
                if (soundStream.Status == ArchiveReadFramesStatus.Initializing)
                {
                    soundStream.Status = ArchiveReadFramesStatus.Finished;
                }
            }
            else
            {
                videoStream.Status = ArchiveReadFramesStatus.Downloading;
            }

            if (soundStream.Status == ArchiveReadFramesStatus.Initializing)
            {
                // First sound portion, read with the full buffered portion size; null means no
                // sound data from that point.
                soundStream.FramesPortion = soundStream.ReadNextFramesPortion(archiveReader,
                    _receiverParams.IsForward,
                    _receiverParams.Speed,
                    _receiverParams.CanSkipFrames,
                    _receiverParams.ForceOnlyI,
                    _bufferedReadPortion);
                if (soundStream.FramesPortion == null)
                {
                    soundStream.Status = ArchiveReadFramesStatus.Finished;
                }
                else
                {
                    soundStream.Status = ArchiveReadFramesStatus.Downloading;
                }

                // Skips sound frames older than the first video frame, moving inside the portion
                // and reading a new one when it runs out. Example: video starts at 12:00:00.000
                // and sound at 11:59:59.500, so sound frames are passed over until one at or after
                // 12:00:00.000 is current. The counter caps this at 200 steps, each one frame
                // move, so a long gap cannot stall the start.
                int cancel = 0;
                while (soundStream.FramesPortion != null &&
                       videoStream.FramesPortion != null &&
                       soundStream.Status == ArchiveReadFramesStatus.Downloading &&
                       !archiveReadingCancellationToken.IsCancellationRequested &&
                       soundStream.FramesPortion.FrameTime < videoStream.FramesPortion.FrameTime &&
                       cancel < 200)
                {
                    cancel++;
                    if (!soundStream.FramesPortion.GoToNextBufferFrame())
                    {
                        soundStream.FramesPortion = soundStream.ReadNextFramesPortion(
                            archiveReader,
                            _receiverParams.IsForward, _receiverParams.Speed,
                            _receiverParams.CanSkipFrames,
                            _receiverParams.ForceOnlyI, _bufferedReadPortion);
                        if (soundStream.FramesPortion == null)
                        {
                            break;
                        }
                    }
                }

                // Running out of sound or reaching the cap drops sound for this reading; reaching
                // the cap finishes sound even when the 200th step caught up with video.
                if (soundStream.FramesPortion == null || cancel >= 200)
                {
                    soundStream.Status = ArchiveReadFramesStatus.Finished;
                }
            }
        }

        private async Task ReadFramesLoopAsync(IArchiveReader archiveReader,
            IReadFramesStream videoStream,
            IReadFramesStream soundStream,
            CancellationToken archiveReadingCancellationToken)
        {
            // Same portion-size rule as for the first video read.
            var readPortion = _receiverParams.OneVideoFrameOnly ? 1 : _bufferedReadPortion;

            // Each pass sends from one stream; the loop ends on cancellation, when neither stream
            // is Downloading, or after the first send in single-frame mode.
            while (!archiveReadingCancellationToken.IsCancellationRequested)
            {
                IReadFramesStream activeStream;
                if (soundStream.Status == ArchiveReadFramesStatus.Downloading &&
                    videoStream.Status == ArchiveReadFramesStatus.Downloading)
                {
                    // Ties go to video: with equal FrameTime values the video frame is sent first.
                    activeStream = videoStream.FramesPortion.FrameTime <= soundStream.FramesPortion.FrameTime
                        ? videoStream
                        : soundStream;
                }
                else if (soundStream.Status == ArchiveReadFramesStatus.Downloading)
                {
                    // Video reached its end first: a Finished stream keeps its last portion, so it
                    // must not be compared again, or its last frame would be sent over and over.
                    // The sound left after it goes out until it ends too.
                    activeStream = soundStream;
                }
                else
                {
                    // Neither stream is Downloading, so everything has been sent; leaving the loop
                    // lets the caller's finally block send the end marker.
                    if (videoStream.Status != ArchiveReadFramesStatus.Downloading)
                    {
                        break;
                    }

                    activeStream = videoStream;
                }

                var activeFramesPortion = activeStream.FramesPortion;
                var isNeedReadNewBuffer = false;

                // A portion flagged IsSingleFrameWithDepends is sent whole, current frame first,
                // with no frames of the other stream in between, and a new portion is always
                // requested afterwards.
                if (activeFramesPortion.IsSingleFrameWithDepends)
                {
                    do
                    {
                        // SendAsync waits until the target block accepts or declines the frame, so
                        // a bounded target holds the reader to the consumer's pace.
                        await _resultQueue.SendAsync(activeFramesPortion.CurrentFrame, archiveReadingCancellationToken);
                    } while (activeFramesPortion.GoToNextBufferFrame());

                    // In single-frame mode the whole group counts as the one frame; returning
                    // still lets the caller's finally block send the end marker.
                    if (_receiverParams.OneVideoFrameOnly)
                    {
                        return;
                    }

                    isNeedReadNewBuffer = true;
                }
                else
                {
                    await _resultQueue.SendAsync(activeFramesPortion.CurrentFrame, archiveReadingCancellationToken);
                    if (_receiverParams.OneVideoFrameOnly)
                    {
                        return;
                    }

                    // Moves within the current portion; a new portion is read only when it has no
                    // next frame.
                    if (!activeFramesPortion.GoToNextBufferFrame())
                    {
                        isNeedReadNewBuffer = true;
                    }
                }

                if (isNeedReadNewBuffer)
                {
                    var newPortion = activeStream.ReadNextFramesPortion(
                        archiveReader,
                        _receiverParams.IsForward,
                        _receiverParams.Speed,
                        _receiverParams.CanSkipFrames,
                        _receiverParams.ForceOnlyI,
                        readPortion);
                    // A null portion finishes this stream; its old portion stays assigned, but the
                    // status checks above keep it from being chosen again.
                    if (newPortion == null)
                    {
                        activeStream.Status = ArchiveReadFramesStatus.Finished;
                    }
                    else
                    {
                        activeStream.FramesPortion = newPortion;
                    }
                }
            }
        }
    }
}
