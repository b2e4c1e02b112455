/*
 * Describes a hierarchical container of ArchiveItem entries with an owner, header, depth, payload
 * and content. It offers child and descendant enumeration, head and tail access, and attach,
 * detach, append, remove and clear operations. It also covers per-item timestamps and an age
 * calculation against a given date.
 */
using System;
using System.Collections.Generic;

namespace ArchiveCore
{
  internal interface IArchiveNodeCollection
  {
    ArchiveNode Owner { get; }

    ArchiveDescription Header { get; }

    int Depth { get; }

    ArchiveItem Payload { get; }

    object Content { get; }

    IEnumerable<ArchiveItem> Children { get; }

    IEnumerable<ArchiveItem> AllDescendants { get; }

    ArchiveItem Head { get; }

    ArchiveItem Tail { get; }

    ArchiveItem Attach(ArchiveItem p0);

    ArchiveItem Detach(ArchiveItem p0);

    long Size { get; }

    void AppendChild(ArchiveItem p0);

    void Clear();

    void RemoveChild(ArchiveItem p0);

    double GetAgeInDays(DateTime p0);

    void SetTimestamp(ArchiveItem p0, long p1);

    /// <summary>
    /// The bool result signals whether a timestamp exists for the Guid, and the DateTime comes back
    /// through the out parameter.
    /// </summary>
    bool TryGetTimestamp(Guid p0, out DateTime p1);
  }
}
