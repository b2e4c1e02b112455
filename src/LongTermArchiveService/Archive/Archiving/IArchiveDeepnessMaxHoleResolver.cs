/*
 * Supplies a per-channel hole size in days used for deepness calculation.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving
{
  public interface IArchiveDeepnessMaxHoleResolver
  {
    double GetArchiveMaxHoleSizeForDeepnessCalculationInDays(Guid channelId);
  }
}
