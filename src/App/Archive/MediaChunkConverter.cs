/*
 * Converts frames between the in-memory raw frame wrapper and the serialized chunk form kept in
 * the archive, and turns archive reads into batches of raw frames. MediaChunkConverter packs
 * frames with CreateMediaChunk and unpacks them with TryCreateRawFrame. Each direction is checked
 * by its own sequence validator, so each must be fed frames in order. ArchiveRawFramesStream pulls
 * groups of chunks from an archive reader and passes each group's dependencies and main frame
 * through one converter. It returns only the groups that converted; disposing it marks the stream
 * unusable and disposes the reader.
 */
using System;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Frames.Video;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace App.Archive
{
	internal class MediaChunkConverter
	{
		private readonly IFrameDecodingService _frameDecodingService;
		/// <summary>
		/// Each direction keeps its own validator, so the frame order seen by CreateMediaChunk and
		/// by TryCreateRawFrame is tracked independently.
		/// </summary>
		private readonly RawFramesFlowDependsValidator _createValidator = new RawFramesFlowDependsValidator("CreateMediaChunk");
		private readonly RawFramesFlowDependsValidator _readValidator = new RawFramesFlowDependsValidator("TryCreateRawFrame");

		public MediaChunkConverter(IFrameDecodingService frameDecodingService)
		{
			if (frameDecodingService == null) {
				throw new ArgumentNullException(nameof(frameDecodingService));
			}

			_frameDecodingService = frameDecodingService;
		}

		/// <summary>
		/// Convert the RAWFrame on disk into an in-memory representation.
		/// </summary>
		/// <remarks> CMD should be created and read strictly sequentially. </remarks>
		public SerializedFrame CreateMediaChunk(RawFrameWrapper frame, FrameSource description)
		{
			// The frame is checked against the previously created frame before anything is packed.
			_createValidator.ValidateNextFrame(frame);

			byte[] additionalData = frame.GetAdditionalData();
			// Only timestamp, id, dependency count, encoding format and the B-frame flag go into
			// the descriptor; the additional data and the undecoded payload travel beside it.
			var frameInfo = new FrameDescriptor(frame.TimeStamp, frame.Id, frame.DependenciesCount, frame.EncodingFormat, frame.IsSourceStreamHasBFrames);
			return SerializedFrame.Create(description, frameInfo, additionalData, frame.UndecodedRefData);
		}

		/// <summary>
		/// Recover data from the archive's CMD into an in-memory RAW frame.
		/// </summary>
		/// <returns>Attempting to extract the raw frame is considered successful or not.</returns>
		/// <remarks> CMD should be created and read strictly sequentially. </remarks>
		public bool TryCreateRawFrame(SerializedFrame chunk, FrameSource description, out RawFrameWrapper rawFrame)
		{
			// Assigned before the try because an out value must be set on every path; a failure
			// after the frame is created still leaves that frame here while false is returned.
			rawFrame = null;

			try {
				FrameTypes frameType = FrameTypes.Picture;
				// Only sound resources yield sound frames; every other media type is decoded as a
				// picture.
				if (description.MediaType == MediaTypes.Sound) {
					frameType = FrameTypes.Sound;
				}

				FrameDescriptor frameDescriptor = chunk.Descriptor;
				// The payload is handed over as a segment over the chunk's own array, with its
				// offset and length.
				rawFrame = _frameDecodingService.CreateRawFrame(frameType, frameDescriptor.EncodingFormat,
					new BufferSegment<byte>(chunk.Payload.GetArray(), chunk.Payload.GetOffset(), chunk.Payload.GetLength()));
				if (chunk.AuxData != null) {
					rawFrame.SetAdditionalData(chunk.AuxData);
				}

				// This runs after the additional data is attached and may swap in a new wrapper,
				// so the id, timestamp and flags below are set on whichever wrapper ends up in
				// rawFrame.
				ReplaceNmjpegFrame(chunk.AuxData, ref rawFrame);

				rawFrame.Id = frameDescriptor.Id;
				rawFrame.TimeStamp = frameDescriptor.TimeStamp;
				rawFrame.IsSourceStreamHasBFrames = frameDescriptor.HasBFrames();
				// The receive time is the moment of conversion in UTC, not a value stored in the
				// chunk.
				rawFrame.ReceivedTime = DateTime.UtcNow;

				if (rawFrame.DependenciesCount > 0) {
					// Dependent frames are linked to the frame id the read validator last
					// accepted, so chunks must come in stream order for this link to be right.
					rawFrame.PrevFrameId = _readValidator.PrevFrameId;
				}

				// Validation runs last, on the fully filled frame.
				_readValidator.ValidateNextFrame(rawFrame);

				return true;
			} catch (Exception ex) {
				// Any exception from decoding, replacement or validation is logged and turned into
				// false.
				AppLogs.Instance.LogException(ex, "Could not convert data from the archive format to the RAWFrame format.");
				return false;
			}
		}

		/// <summary>
		/// Only an MJPEG frame flagged as NMJPEG is replaced: a new NMJPEG wrapper takes the same
		/// undecoded data, and the extra data is attached to the new wrapper as well.
		/// </summary>
		private void ReplaceNmjpegFrame(byte[] extraData, ref RawFrameWrapper rawFrame)
		{
			var frame = rawFrame.Frame as RawMJPEGFrame;
			if (frame == null || !frame.IsNMjpegFrame) {
				return;
			}

			var raw = RawFrameWrapper.CreateFromRawFrame(new RawNMJPEGFrame { UndecodedRefData = frame.UndecodedRefData });
			if (extraData != null) {
				raw.SetAdditionalData(extraData);
			}
			rawFrame = raw;
		}
	}

	internal class ArchiveRawFramesStream : ArchiveDisposable, IRawFramesStream<RawFrameCollection>, IDisposable
	{
		private readonly IArchiveReader _archiveReader;
		private readonly FrameSource _frameSource;
		private readonly MediaChunkConverter _converter;
		private bool _disposed;

		public ArchiveRawFramesStream(IFrameDecodingService frameDecodingService, IArchiveReader archiveReader, FrameSource frameSource)
		{
			if (frameDecodingService == null) {
				throw new ArgumentNullException(nameof(frameDecodingService));
			}

			_archiveReader = archiveReader;
			_frameSource = frameSource;
			_converter = new MediaChunkConverter(frameDecodingService);
		}

		/// <summary>
		/// Get raw frames from the archive.
		/// </summary>
		public RawFrameCollection[] Read(EncoderOptions options, out MediaStreamStatuses status)
		{
			if (_disposed) {
				throw new ObjectDisposedException("RawFramesStream");
			}

			// Sized for the whole request and trimmed at the end to the number of groups that
			// converted.
			var result = new RawFrameCollection[options.FramesCount];
			int chunkCount = 0;
			// Reset after each converted group, so the 60000 ms limit checked at the end of the
			// loop applies to the gap between good frames, not to the whole call.
			int lastFrameTick = Environment.TickCount;
			do {
				// Each pass asks only for the frames still missing: with 10 requested and 4
				// converted, the next read asks for 6.
				var readOptions = new EncoderOptions {
					EnableCache = options.EnableCache,
					FramesCount = options.FramesCount - chunkCount,
					EnableSync = options.EnableSync,
					Level = options.Level
				};
				MediaChunkWithDependencies[] chunk = _archiveReader.Read(readOptions, out status);
				// An empty read ends the loop at once, even if the request is not yet filled.
				if (chunk.Length == 0) {
					break;
				}

				foreach (MediaChunkWithDependencies chunkDependencies in chunk) {
					RawFrameCollection rawFrames;
					// Groups that fail to convert are dropped, are not counted, and do not reset
					// the time of the last good frame.
					if (TryConvert(chunkDependencies, out rawFrames)) {
						result[chunkCount++] = rawFrames;
						lastFrameTick = Environment.TickCount;
					}
				}
			} while (chunkCount < options.FramesCount && !TickCountHelper.IsTimeoutExpired(ref lastFrameTick, 60000));
			// Cannot read more than X seconds between two frames.

			if (chunkCount == 0) {
				// Replaces whatever status the last reader call gave whenever nothing was
				// converted.
				status = MediaStreamStatuses.ReachEndOfArchive;
			}

			// Example: 10 requested and 7 converted gives an array of 7.
			Array.Resize(ref result, chunkCount);

			return result;
		}

		/// <summary>
		/// A group counts as converted only if every dependency and the main frame convert. The
		/// first failing dependency stops the dependency loop and leaves later slots null, but the
		/// main frame is still converted.
		/// </summary>
		private bool TryConvert(MediaChunkWithDependencies mediaChunk, out RawFrameCollection rawFramesCollection)
		{
			if (_disposed) {
				throw new ObjectDisposedException("RawFramesStream");
			}

			bool isConversionSucceed = true;
			rawFramesCollection = new RawFrameCollection();

			int framesCount = mediaChunk.Dependencies.Length;
			if (framesCount > 0) {
				rawFramesCollection.Dependencies = new RawFrameWrapper[framesCount];

				int i = 0;
				// Dependencies pass through the converter before the main frame, which keeps the
				// read validator's order; the main frame can take its previous frame id from the
				// last dependency.
				foreach (MediaChunkEntry rawFrame in mediaChunk.Dependencies) {
					RawFrameWrapper convertedFrame;
					if (_converter.TryCreateRawFrame(rawFrame.Chunk, _frameSource, out convertedFrame)) {
						rawFramesCollection.Dependencies[i] = convertedFrame;
						i++;
					} else {
						isConversionSucceed = false;
						break;
					}
				}
			}

			RawFrameWrapper frame;
			if (_converter.TryCreateRawFrame(mediaChunk.Frame.Chunk, _frameSource, out frame)) {
				rawFramesCollection.Frame = frame;
			} else {
				isConversionSucceed = false;
			}

			return isConversionSucceed;
		}

		public void Dispose()
		{
			// Repeated calls return early, so the reader is disposed at most once.
			if (_disposed) {
				return;
			}

			_disposed = true;
			IArchiveReader reader = _archiveReader;
			if (reader != null) {
				reader.Dispose();
			}
		}
	}
}
