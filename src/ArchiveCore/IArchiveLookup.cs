/*
 * Declares a query that returns a search result along with handle and recovery outputs.
 */
using System;
using System.Collections.Generic;

namespace ArchiveCore
{
  internal interface IArchiveLookup
  {
    /// <summary>
    /// Implementations must assign both out parameters before they return.
    /// </summary>
    ArchiveSearchResult Lookup(ArchiveSearchQuery query, out List<IntPtr> handles, out IndexlessRecoveryService recovery);
  }
}
