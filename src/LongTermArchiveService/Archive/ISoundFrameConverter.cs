/*
 * Disposable sound helper that returns a sound frame's bytes as reference-counted buffers, either
 * as is or converted to a given format. It also builds silent frames matching another frame's
 * format for a given length.
 */
using LongTermArchiveService.Archive.Frames.Sound;
using System;

namespace LongTermArchiveService.Archive
{
  public interface ISoundFrameConverter : IDisposable
  {
    IReferencedBytes GetSoundFragment(RealTimeFrameProviding.FrameRef soundFrameRef);

    IReferencedBytes ConvertSoundFragment(RealTimeFrameProviding.FrameRef soundFrameRef, FrameEncodingFormats soundFormat);
    IDecodedSoundFrame CreateSilentFrame(IDecodedSoundFrame formatFrame, double lenghtMs);
  }
}
