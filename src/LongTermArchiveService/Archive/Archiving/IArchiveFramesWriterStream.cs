using LongTermArchiveService.Archive.RealTimeFrameProviding;
using System.Threading;
using System.Threading.Tasks;

namespace LongTermArchiveService.Archive.Archiving
{
  /// <summary>
  /// Per-source frame writer. TryWriteAsync and TryPrepareChainAsync return their status directly
  /// rather than a task; only WaitWritingLastFrameAsync is awaitable. CloseStream ends the stream.
  /// </summary>
  public interface IArchiveFramesWriterStream
  {
    /// <summary>
    /// Asynchronous entry frame if set version decoding library you use asynchronous methods.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <returns> Record on the status</returns>
    ArchvieFrameWriteStatus TryWriteAsync(RawFrameWrapper frame);

    /// <summary>
    /// Asynchronous entry frame if set version decoding library you use asynchronous methods.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <param name="bytesForWriting">Bytes for writing.</param>
    /// <returns> Record on the status</returns>
    ArchvieFrameWriteStatus TryWriteAsync(RawFrameWrapper frame, out int bytesForWriting);

    /// <summary>
    /// Enters the current frame in the chain.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <returns>Whether added to the chain successfully frame</returns>
    bool TryPrepareChainAsync(RawFrameWrapper frame);

    /// <summary>
    /// Waits the writing last frame.
    /// </summary>
    /// <param name="cancellationToken">Flag interrupted.</param>
    /// <returns>Task</returns>
    Task WaitWritingLastFrameAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Closes stream. 
    /// </summary>
    void CloseStream();
  }
}
