/*
 * Turns raw frames into media chunks for one fixed media description. It uses its own
 * MediaChunkCreator, so the validation state belongs to this converter alone.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Domain.Logging;
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class RawFrameToMediaChunkConverter : IRawFrameToMediaChunkConverter
    {
        private readonly MediaDescription _description;
        private readonly MediaChunkCreator _chunkCreator;

        /// <summary>
        /// Only the decoding service is null-checked; the description is stored as given.
        /// </summary>
        public RawFrameToMediaChunkConverter(IFrameDecodingService frameDecodingService, MediaDescription description)
        {
            if (frameDecodingService == null)
            {
                throw new ArgumentNullException(nameof(frameDecodingService));
            }

            _description = description;
            _chunkCreator = new MediaChunkCreator(frameDecodingService);
        }

        /// <summary>
        /// Any exception from creation or validation is logged and returns false, with chunk left
        /// null.
        /// </summary>
        public bool TryConvert(RawFrameWrapper frame, out MediaChunk chunk)
        {
            chunk = null;

            try
            {
                chunk = _chunkCreator.CreateMediaChunk(frame, _description);
                return true;
            }
            catch (Exception e)
            {
                ArchiveLogger.ErrorLog.LogInfoException(e, "Error in rawframetomediachhunkconverter.trycreate.");
            }

            return false;
        }
    }
}
