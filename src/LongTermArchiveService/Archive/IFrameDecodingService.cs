/*
 * Creates a RawFrameWrapper from a frame type, an encoding format and undecoded bytes held in a
 * ReusableArray.
 */
using LongTermArchiveService.Archive;
using System.Runtime.CompilerServices;

namespace LongTermArchiveService.Archive
{
  public interface IFrameDecodingService
  {
    RealTimeFrameProviding.RawFrameWrapper CreateRawFrame(FrameTypes ft, FrameEncodingFormats ef, ReusableArray<byte> undecData);
  }
}
