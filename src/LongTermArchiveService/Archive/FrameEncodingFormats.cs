/*
 * Codec identifiers for video and audio frames. Values are explicit and not in declaration order,
 * for example PCM is 8 after MxPegP at 37. Members must therefore be matched by value, not by
 * position.
 */
namespace LongTermArchiveService.Archive
{
  public enum FrameEncodingFormats
  {
      Undefined = 0,
      MJPEG = 1,
      MPEG4_I = 2,
      MPEG4_P = 3,
      AAC = 4,
      BMP = 5,
      H264_I = 6,
      H264_P = 7,
      H264_B = 19,
      HevcI = 26,
      HevcP = 27,
      HevcB = 28,
      MxPegI = 36,
      MxPegP = 37,
      PCM = 8,
      G711A = 9,
      G711U = 10,
      G7221 = 11,
      G726 = 12,
      G729A = 13,
      GSMAMR = 14,
      IMA = 15,
      MSADPCM = 16,
      RTPAAC = 17,
      MPEGAudio = 18,
  }
}
