/*
 * Writes raw frames for one source into a LocalArchive, turning each frame into a media chunk with
 * a video or sound converter picked per frame. It counts frames handed to the archive. A callback
 * registered under the source id in the archive's FrameSaveEventSubscribers counts frames the
 * archive reports as saved. WaitWritingLastFrameAsync polls until the two counts match.
 * CloseStream shrinks and closes the source's file and removes the callback.
 */
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using System;
using System.Threading;
using System.Threading.Tasks;

  namespace LongTermArchiveService.Archive.Archiving
{
  class LocalArchiveFramesWriterStream : IArchiveFramesWriterStream
  {
    private readonly LocalArchive _localArchive;
    private readonly RawFrameToMediaChunkConverter _videoConverter;
    private readonly RawFrameToMediaChunkConverter _soundConverter;
    private readonly Guid _srcId;
    /// <summary>
    /// Increased only after TryWriteFrame accepts a chunk; compared with _savedFrameCount to tell
    /// when every handed-over frame has been stored.
    /// </summary>
    private long _frameToSaveCount;

    /// <summary>
    /// Increased only by the archive through IncrementCountOfSavedFrame.
    /// </summary>
    private long _savedFrameCount;

    public LocalArchiveFramesWriterStream(ArchiveTypes archiveType, Guid srcId, LocalArchive localArchive, IFrameDecodingService frameDecodingService)
    {
      if (localArchive == null)
        throw new ArgumentNullException("localArchive");
      if (frameDecodingService == null)
        throw new ArgumentNullException("frameDecodingService");

      this._localArchive = localArchive;
      this._srcId = srcId;

      // The callback is keyed by source id; CloseStream removes the same key.
      this._localArchive.FrameSaveEventSubscribers.Add(this._srcId, new Action(this.IncrementCountOfSavedFrame));

      this._videoConverter = new RawFrameToMediaChunkConverter(frameDecodingService, new MediaDescription(archiveType, MediaTypes.Video, srcId));
      this._soundConverter = new RawFrameToMediaChunkConverter(frameDecodingService, new MediaDescription(archiveType, MediaTypes.Sound, srcId));
    }

    public ArchvieFrameWriteStatus TryWriteAsync(RawFrameWrapper frame)
    {
      int bytesForWriting;
      return TryWriteAsync(frame, out bytesForWriting);
    }

    public ArchvieFrameWriteStatus TryWriteAsync(RawFrameWrapper frame, out int bytesForWriting)
    {
      bytesForWriting = 0;
      MediaChunk mediaChunk;
      // A failed conversion returns DependenciesError without touching the archive.
      if ((frame.IsVideoFrame() ? _videoConverter : _soundConverter).TryConvert(frame, out mediaChunk))
      {
        // The chunk is disposed after the write attempt, whether the archive accepted it or not.
        using (mediaChunk)
        {
          bytesForWriting = mediaChunk.TotalBytesLength;
          // A refused write is reported as NotEnoughSpace and is not added to the pending count.
          if (!_localArchive.TryWriteFrame(mediaChunk))
            return ArchvieFrameWriteStatus.NotEnoughSpace;

          ++this._frameToSaveCount;
          return ArchvieFrameWriteStatus.Ok;
        }
      }
      return ArchvieFrameWriteStatus.DependenciesError;
    }

    public bool TryPrepareChainAsync(RawFrameWrapper frame)
    {
      // Runs the frame through the converter without writing it; a produced chunk is disposed at
      // once.
      bool converted = (frame.IsVideoFrame() ? this._videoConverter : this._soundConverter).TryConvert(frame, out MediaChunk chunk);
      if (converted)
        chunk.Dispose();
      return converted;
    }

    public async Task WaitWritingLastFrameAsync(CancellationToken cancellationToken)
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        // Stops once every counted write has been reported saved, for example 10 written and 10
        // saved.
        if (this._frameToSaveCount == this._savedFrameCount)
          break;
        // Polls every 100 ms; cancelling during the delay makes Task.Delay throw
        // TaskCanceledException out of this method.
        await Task.Delay(100, cancellationToken);
      }
    }

    public void CloseStream()
    {
      this._localArchive.ShrinkAndCloseFileForCamera(this._srcId);
      this._localArchive.FrameSaveEventSubscribers.Remove(this._srcId);
    }

    private void IncrementCountOfSavedFrame()
    {
      ++this._savedFrameCount;
    }
  }

  }
