/*
 * Helpers that classify raw frames and compare or measure sound frames.
 */
using LongTermArchiveService.Archive.Frames;
using LongTermArchiveService.Archive.Frames.Sound;
using LongTermArchiveService.Archive.Frames.Video;

namespace LongTermArchiveService.Archive.RealTimeFrameProviding
{
    public static class RawUndecodedFramesExtensions
    {
        public static bool IsDependentFrame(this RawFrame rawFrame)
        {
            // Only these P and B frame types count as dependent; every other frame type is treated
            // as standalone.
            return rawFrame is RawMPEG4PFrame || 
                    rawFrame is RawH264BFrame || 
                    rawFrame is RawH264PFrame || 
                    rawFrame is RawHevcBFrame || 
                    rawFrame is RawHevcPFrame ||
                    rawFrame is RawMxPegPFrame;
        }

        public static bool IsEqualSoundParameters(this RawSoundFrame v1, RawSoundFrame v2)
        {
            // Compares only these four format fields.
            return
                v1.Bitrate == v2.Bitrate &&
                v1.Channels == v2.Channels &&
                v1.BitsPerSample == v2.BitsPerSample &&
                v1.SamplesPerSecond == v2.SamplesPerSecond;
        }

        public static double GetDurationMs(this RawPCMFrame frame)
        {
            // Duration is bytes divided by channels, bytes per sample and sample rate, times 1000:
            // for example, 3200 bytes at 2 channels, 16 bits and 8000 Hz gives 3200000 / 2 / 2 /
            // 8000 = 100 ms.
            return frame.UndecodedRefData.Length * 1000.0 / frame.Channels/
                   (frame.BitsPerSample / 8) /
                   frame.SamplesPerSecond;
        }
    }
}
