/*
 * A decoded sound frame giving its sample size, rate, channel count, bitrate, decoded bytes and
 * length in milliseconds.
 */
using LongTermArchiveService.Archive.DecodingSystem;

namespace LongTermArchiveService.Archive
{
  public interface IDecodedSoundFrame : IDecodedFrame
  {
    int BitsPerSample { get; }

    int SamplesPerSecond { get; }

    int Channels { get; }

    int Bitrate { get; }

    byte[] DecodedBytes { get; }

    double LengthMs();
  }
}
