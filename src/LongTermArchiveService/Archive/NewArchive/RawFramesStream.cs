/*
 * Reads archive media chunks from an underlying media stream and hands them out as raw frames with
 * their dependencies. Read keeps pulling batches until it has the requested count, the media
 * stream returns nothing, or the 60000 ms check in the loop condition trips; chunks that fail
 * conversion are dropped. Disposing this stream also disposes the media stream it wraps.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class RawFramesStream : IRawFramesStream
    {
        private readonly IMediaStream _mediaStream;
        private readonly MediaDescription _description;
        private readonly MediaChunkCreator _mediaChunkCreator;

        private bool _disposed;

        public RawFramesStream(IFrameDecodingService frameDecodingService, IMediaStream mediaStream, MediaDescription description)
        {
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException(nameof(frameDecodingService));
            }

            _mediaStream = mediaStream;
            _description = description;
            _mediaChunkCreator = new MediaChunkCreator(frameDecodingService);
        }

        public RawFrameWithDependencies[] Read(MediaReadParams readParams, out MediaStreamStatuses status)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RawFramesStream));
            }

            // Sized for the full request and trimmed to the number of frames actually produced
            // before returning.
            var result = new RawFrameWithDependencies[readParams.ReadCount];
            var readCount = 0;
            var lastTicks = Environment.TickCount;
            do
            {
                // Each pass asks only for what is still missing. With ReadCount 10 and a first
                // batch of 6 chunks, one of which fails, readCount is 5 and the next request is
                // for 5.
                var readMediaStreamParams = new MediaReadParams()
                {
                    OnlyIndependent = readParams.OnlyIndependent,
                    ReadCount = readParams.ReadCount - readCount,
                    ReadForward = readParams.ReadForward,
                    SkipTimeBetweenIndependentMs = readParams.SkipTimeBetweenIndependentMs
                };

                var mediaChunks = _mediaStream.Read(readMediaStreamParams, out status);

                // An empty batch ends the loop at once and keeps the status that the media stream
                // reported.
                if (mediaChunks.Length == 0)
                {
                    break;
                }

                foreach (var mediaChunk in mediaChunks)
                {
                    if (TryConvertMediaChunkToRawFrame(mediaChunk, out var rawFrame))
                    {
                        result[readCount++] = rawFrame;

                        // lastTicks is refreshed on every converted frame, and the loop condition
                        // checks it against 60000 ms.
                        lastTicks = Environment.TickCount;
                    }
                }
                
            } while (readCount < readParams.ReadCount && !DateTimeUtils.IsTimeOverRef(ref lastTicks, 60000d));
            

            // When nothing was produced, the status is forced to ReachEndOfArchive, whatever the
            // last media stream read reported.
            if (readCount == 0)
            {
                status = MediaStreamStatuses.ReachEndOfArchive;
            }

            Array.Resize(ref result, readCount);

            return result;
        }

        /// <summary>
        /// Dependencies are converted first, in order, and then the main chunk, so the creator's
        /// reading validator sees them in that sequence. Conversion stops at the first failed
        /// dependency, but the main chunk is still converted. Any failure makes the result false,
        /// and Read then drops the frame.
        /// </summary>
        private bool TryConvertMediaChunkToRawFrame(MediaChunkWithDependencies chunk, out RawFrameWithDependencies curFrame)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(RawFramesStream));
            }

            var result = true;
            curFrame = new RawFrameWithDependencies();
            var dependenciesCount = chunk.Dependencies.Length;
            if (dependenciesCount > 0)
            {
                curFrame.Dependencies = new RawFrameWrapper[dependenciesCount];

                var counter = 0;
                foreach (var mediaReadChunk in chunk.Dependencies)
                {
                    if (_mediaChunkCreator.TryCreateRawFrame(mediaReadChunk.MediaChunk, _description, out var dependentFrame))
                    {
                        curFrame.Dependencies[counter] = dependentFrame;
                        counter++;
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }

            if (_mediaChunkCreator.TryCreateRawFrame(chunk.Chunk.MediaChunk, _description, out var frame))
            {
                curFrame.Chunk = frame;
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Calls after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _mediaStream?.Dispose();
        }
    }
}
