using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveCore {

/// <summary>
///     Batch policy that triggers once a thousand file buffers are collected.
/// </summary>
internal class ManyFilesPolicy : BatchPolicy {
    protected override bool IsOverFileLimit(IEnumerable<IntPtr> fileBuffers) {
        // Count() walks the whole sequence when it is not a collection.
        return fileBuffers.Count() >= 1000;
    }
}
}
