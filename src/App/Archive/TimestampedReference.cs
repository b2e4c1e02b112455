/*
 * Pairs a timestamp with a reference-copyable target. Dispose disposes the target. A copy keeps
 * the same timestamp but holds a referenced copy of the target, so each copy disposes its own
 * target.
 */
using System;

namespace App.Archive
{
    public class TimestampedReference<TTarget> : ReferenceCopyableBase, IDisposable
        where TTarget : ReferenceCopyableBase
    {
        public readonly DateTime Timestamp;
        public readonly TTarget Target;

        public TimestampedReference(DateTime timestamp, TTarget target)
        {
            this.Target = target;
            this.Timestamp = timestamp;
        }

        public void Dispose()
        {
            Target.Dispose();
        }

        public ReferenceCopyableBase CreateReferencedCopy()
        {
            return new TimestampedReference<TTarget>(Timestamp, (TTarget)Target.CreateReferencedCopy());
        }
    }
}
