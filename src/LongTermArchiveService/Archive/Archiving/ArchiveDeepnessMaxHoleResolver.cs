/*
 * Returns a fixed 30-day hole size for every channel; the channel id is ignored.
 */
using System;


namespace LongTermArchiveService.Archive.Archiving
{
  public class ArchiveDeepnessMaxHoleResolver : IArchiveDeepnessMaxHoleResolver
  {
    public double GetArchiveMaxHoleSizeForDeepnessCalculationInDays(Guid channelId)
    {
      return 30.0;
    }
  }
}
