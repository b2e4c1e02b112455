/*
 * Converts between raw frames and archive media chunks in both directions. CreateMediaChunk copies
 * a live frame's metadata and undecoded data into a referenced chunk. TryCreateRawFrame rebuilds a
 * raw frame from a chunk's payload through the frame decoding service. Each direction has its own
 * flow validator, so frame order is checked separately for writing and for reading.
 */
using LongTermArchiveService.Archive.Frames;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Domain.Logging;
using System;
using RawMjpegFrame = LongTermArchiveService.Archive.Frames.Video.RawMJPEGFrame;
using RawNMjpegFrame = LongTermArchiveService.Archive.Frames.Video.RawNMJPEGFrame;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class MediaChunkCreator
    {
        private readonly IFrameDecodingService _frameDecodingService;
        private readonly RawFramesFlowDependsValidator _createMediaChunkValidator = new RawFramesFlowDependsValidator(nameof(CreateMediaChunk));
        private readonly RawFramesFlowDependsValidator _createRawFrameValidator = new RawFramesFlowDependsValidator(nameof(TryCreateRawFrame));

        public MediaChunkCreator(IFrameDecodingService frameDecodingService)
        {
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException(nameof(frameDecodingService));
            }

            _frameDecodingService = frameDecodingService;
        }

        public MediaChunk CreateMediaChunk(RawFrameWrapper frame, MediaDescription description)
        {
            // Validation runs first, and any exception from it or from the later steps reaches the
            // caller, because this method catches nothing.
            _createMediaChunkValidator.ValidateNextFrame(frame);

            var additionalData = frame.GetAdditionalData();

            var frameInfo = new FrameInfo(
                frame.TimeStamp,
                frame.Id,
                frame.DependenciesCount,
                frame.EncodingFormat,
                frame.IsSourceStreamHasBFrames);

            return MediaChunk.CreateReferencedMediaChunk(
                description,
                frameInfo,
                additionalData,
                frame.UndecodedRefData);
        }

        public bool TryCreateRawFrame(MediaChunk chunk, MediaDescription description, out RawFrameWrapper rawFrame)
        {
            rawFrame = null;

            try
            {
                // Any media type other than Sound is decoded as a picture frame.
                var frameType = FrameTypes.Picture;
                if (description.MediaType == MediaTypes.Sound)
                {
                    frameType = FrameTypes.Sound;
                }

                var frameInfo = chunk.FrameInfo;

                // From here on rawFrame is assigned, so if a later step throws, the out value may
                // hold a partly filled frame. Callers must go by the return value.
                rawFrame = _frameDecodingService.CreateRawFrame(
                    frameType,
                    frameInfo.FrameEncodingFormats,
                    new ReusableArray<byte>(chunk.Payload.Buffer, chunk.Payload.Offset, chunk.Payload.Length));

                if (chunk.AdditionalData != null)
                {
                    rawFrame.SetAdditionalData(chunk.AdditionalData);
                }

                // May replace rawFrame with a new wrapper, which is why the metadata below is set
                // after this call: it must land on the wrapper that is returned.
                NMJPEG_ConvertFrame_GOVNOFUNC(chunk.AdditionalData, ref rawFrame);

                rawFrame.Id = frameInfo.FrameId;
                rawFrame.TimeStamp = frameInfo.PayloadTimeUtc;
                rawFrame.IsSourceStreamHasBFrames = frameInfo.IsSourceStreamHasBFrames;

                rawFrame.ReceivedTime = DateTime.UtcNow;

                // Read before ValidateNextFrame runs for this frame, so PrevFrameId still names
                // the frame validated just before. Independent frames are left as created.
                if (rawFrame.DependenciesCount > 0)
                {
                    rawFrame.PrevFrameId = _createRawFrameValidator.PrevFrameId;
                }

                _createRawFrameValidator.ValidateNextFrame(rawFrame);

                return true;
            }
            catch (Exception e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Could not convert data from the archive format to the RAWFrame format.");
            }

            return false;
        }

        /// <summary>
        /// Changes only an MJPEG frame flagged as NMJPEG: it is rewrapped as an NMJPEG frame with
        /// the same undecoded data, and the additional data is set again on the new wrapper. Other
        /// frames pass through unchanged.
        /// </summary>
        private void NMJPEG_ConvertFrame_GOVNOFUNC(byte[] additionalData, ref RawFrameWrapper rawFrame)
        {
            if (rawFrame.Frame is RawMjpegFrame rawMjpegFrame)
            {
                if (rawMjpegFrame.IsNMjpegFrame)
                {
                    rawFrame = RawFrameWrapper.CreateFromRawFrame(new RawNMjpegFrame()
                    {
                        UndecodedRefData = rawMjpegFrame.UndecodedRefData
                    });

                    if (additionalData != null)
                    {
                        rawFrame.SetAdditionalData(additionalData);
                    }
                }
            }
        }
    }
}
