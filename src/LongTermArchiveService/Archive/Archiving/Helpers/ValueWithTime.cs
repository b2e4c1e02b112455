/*
 * A mutable pair of a value and a time; both fields are public and writable.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal class ValueWithTime<T>
    {
        public T Value;
        public DateTime Time;

        public ValueWithTime(T value, DateTime time)
        {
            Value = value;
            Time = time;
        }
    }
}
