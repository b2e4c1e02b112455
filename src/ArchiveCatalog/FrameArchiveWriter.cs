/*
 * Writes the raw frames of one record to a LocalArchive, encoding each with a video or sound
 * encoder keyed by archive type, media type and record id. Every successful write bumps a written
 * count; the archive calls back per record to bump a confirmed count, and WaitForFramesAsync polls
 * until the two match. The constructor registers that callback, and Close flushes the record and
 * unregisters it, so Close must follow the last write.
 */
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ArchiveCatalog
{
    class FrameArchiveWriter : FrameWriterBase
    {
        public FrameArchiveWriter(ArchiveTypes archiveType, Guid recordIdentifier, LocalArchive localArchive, IFrameDecodingService frameDecodingService)
        {
            if (localArchive == null)
            {
                throw new ArgumentNullException("localArchive");
            }
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException("frameDecodingService");
            }
            this.localArchive = localArchive;
            recordId = recordIdentifier;
            // The callback is registered under the record id, so confirmations for this record
            // reach only this writer.
            this.localArchive.FrameWrittenCallbacks.Add(recordId, OnFrameConfirmed);
            videoEncoder = new FrameEncoder(frameDecodingService,
                                                 new ArchiveKey2(archiveType, MediaTypes.Video,
                                                 recordIdentifier));
            soundEncoder = new FrameEncoder(frameDecodingService, new ArchiveKey2(archiveType, MediaTypes.Sound, recordIdentifier));
        }


        public ArchvieFrameWriteStatus WriteFrame(RawFrameWrapper frame)
        {
            int size;
            return WriteFrame(frame, out size);
        }

        /// <summary>
        /// Encode failure returns DependenciesError with size 0; a failed archive write returns
        /// NotEnoughSpace with size already set to the encoded length. The encoded handle is
        /// disposed in both write outcomes.
        /// </summary>
        public ArchvieFrameWriteStatus WriteFrame(RawFrameWrapper frame, out int size)
        {
            size = 0;
            FrameWriteHandle media;
            if (!(frame.IsVideoFrame() ? videoEncoder : soundEncoder).TryEncode(frame, out media))
            {
                return ArchvieFrameWriteStatus.DependenciesError;
            }
            using (media)
            {
                size = media.GetSize();
                if (!localArchive.TryWriteFrame(media))
                {
                    return ArchvieFrameWriteStatus.NotEnoughSpace;
                }
                // Counted only after the archive accepts the frame, so the wait compares accepted
                // frames with confirmed ones.
                writtenFrames = writtenFrames + 1;
                return ArchvieFrameWriteStatus.Ok;
            }
        }
        /// <summary>
        /// Answers by encoding the frame and disposing the result; nothing is written and no count
        /// changes.
        /// </summary>
        public bool CanWriteFrame(RawFrameWrapper frame)
        {
            FrameWriteHandle media;
            if (!(frame.IsVideoFrame() ? this.videoEncoder : this.soundEncoder).TryEncode(frame, out media))
            {
                return false;
            }
            using (media)
            {
                return true;
            }
        }

        /// <summary>
        /// Polls every 100 ms until every written frame is confirmed; cancellation during the delay
        /// throws TaskCanceledException, and a token already cancelled returns at once.
        /// </summary>
        public async Task WaitForFramesAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (writtenFrames == confirmedFrames)
                {
                    break;
                }
                await Task.Delay(100, cancellationToken);
            }
        }

        /// <summary>
        /// Flushes before unregistering so confirmations from the flush can still be counted.
        /// </summary>
        public void Close()
        {
            localArchive.FlushRecord(recordId);
            localArchive.FrameWrittenCallbacks.Remove(recordId);
        }

        private readonly LocalArchive localArchive;

        private readonly FrameEncoder videoEncoder;

        private readonly FrameEncoder soundEncoder;

        private readonly Guid recordId;

        private long writtenFrames = 0L;

        private long confirmedFrames = 0L;

        private void OnFrameConfirmed()
        {
            confirmedFrames++;
        }
    }
}
