/*
 * Pairs a timestamp with a reference-counted value. Disposing releases one reference to the value.
 * A copy keeps the same time and takes a new reference to the value.
 */
using System;

namespace LongTermArchiveService.Archive {
    public class ReferencedTimedData<T> : IReferencedData where T : IReferencedData {
        public readonly DateTime Time;
        public readonly T Value;

        public ReferencedTimedData(DateTime time, T value) {
            Value = value;
            Time = time;
        }

        public void Dispose() {
            Value.Dispose();
        }

        public IReferencedData CreateReferencedCopy() {
            // The copy's result is cast back to T.
            return new ReferencedTimedData<T>(Time, (T) Value.CreateReferencedCopy());
        }
    }
}
