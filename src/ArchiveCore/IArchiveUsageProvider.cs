/*
 * Exposes a usage ratio, as a double, for each media Guid.
 */
using System;

namespace ArchiveCore
{
  public interface IArchiveUsageProvider
  {
    double GetUsageRatio(Guid mediaId);
  }
}
