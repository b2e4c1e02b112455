/*
 * Separates undefined, picture and sound frames by a small numeric code.
 */
using System.Collections.Concurrent;

namespace LongTermArchiveService.Archive
{
  public enum FrameTypes
  {
    Undefined = 0x00,
    Picture = 0x01,
    Sound = 0x02
  }

}
