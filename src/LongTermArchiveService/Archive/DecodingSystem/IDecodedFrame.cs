/*
 * A reference-counted decoded frame carrying its source id, timestamp, dependency flag and
 * encoding.
 */
using System;

namespace LongTermArchiveService.Archive.DecodingSystem
{
  public interface IDecodedFrame: IReferencedData
  {
    Guid SrcId { get; }
    DateTime TimeStamp { get; }
    bool IsDependentFrame { get; }
    FrameEncodingFormats EncodingFormat { get; }

  }
}
