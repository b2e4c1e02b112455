/*
 * Ramps a limit on buffered video frames linearly from near zero up to its configured maximum over
 * a smoothing window. The window starts at the first query. GetSmoothedMaxBufferedFrames records
 * that start time and passes the elapsed milliseconds to CalculateMaxBufferedFrames. That method
 * scales the maximum by elapsed time and clamps the result to at least one.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving.ArchiveFrameReceiving
{
  internal class MaxBufferedFramesSmoother
  {
    private readonly int _maxBufferedVideoFrames;
    private readonly int _smoothTimeMs;
    private DateTime? _startProcessingUtc;

    public MaxBufferedFramesSmoother(int maxBufferedVideoFrames, int smoothTimeMs)
    {
      _maxBufferedVideoFrames = maxBufferedVideoFrames;
      _smoothTimeMs = smoothTimeMs;
    }

    public int GetSmoothedMaxBufferedFrames()
    {
      var currentDateTimeUtc = DateTime.UtcNow;
      // A clock that has moved back before the recorded start restarts the window instead of
      // giving a negative duration.
      if (_startProcessingUtc == null || _startProcessingUtc > currentDateTimeUtc)
        _startProcessingUtc = currentDateTimeUtc;

      var totalProcessingDurationMs = (currentDateTimeUtc - _startProcessingUtc.Value).TotalMilliseconds;

      var smoothedMaxBufferedFrames = CalculateMaxBufferedFrames(totalProcessingDurationMs);

      return smoothedMaxBufferedFrames;
    }

    private int CalculateMaxBufferedFrames(double totalProcessingDurationMs)
    {
      var smoothedMaxBufferedFrames = _maxBufferedVideoFrames;

      if (totalProcessingDurationMs < _smoothTimeMs)
      {
        // With a maximum of 100 and a window of 10000 ms, after 2500 ms the coefficient is 1 -
        // 7500/10000 = 0.25, giving 25 frames.
        var smoothCoefficient = 1.0 - (_smoothTimeMs - totalProcessingDurationMs) / _smoothTimeMs;
        smoothedMaxBufferedFrames = (int) (_maxBufferedVideoFrames * smoothCoefficient);
      }

      // At the first call the elapsed time is zero and the scaled value is 0, so this clamp
      // guarantees callers at least one frame.
      if (smoothedMaxBufferedFrames < 1)
        smoothedMaxBufferedFrames = 1;

      return smoothedMaxBufferedFrames;
    }
  }
}
