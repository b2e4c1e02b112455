/*
 * Defines a time and file position pair in two forms: a struct that exposes the time as a
 * DateTime, and a sequential struct of two longs for binary use, with conversions for single
 * values and for arrays. Both forms store the time as a DateTime.ToBinary value, so the DateTime
 * Kind survives the round trip.
 */
using System;
using System.Runtime.InteropServices;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct TimePositionPair
    {
        /// <summary>
        /// The time is kept as its ToBinary value, so the struct holds two 64-bit fields.
        /// </summary>
        private readonly long _timeUtc;
        public readonly long FilePosition;

        public DateTime TimeUtc => DateTime.FromBinary(_timeUtc);

        public TimePositionPair(DateTime timeUtc, long filePosition)
        {
            _timeUtc = timeUtc.ToBinary();
            FilePosition = filePosition;
        }

        /// <summary>
        /// Two 8-byte longs: the time and the position.
        /// </summary>
        public int ToBytesLength => 16; // bytes

        /// <summary>
        /// Compares by value, both time and position; an argument of any other type, or null, gives
        /// false.
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is TimePositionPair timePositionPair))
            {
                return false;
            }

            var result = TimeUtc.Equals(timePositionPair.TimeUtc) && FilePosition == timePositionPair.FilePosition;

            return result;
        }
    }

    /// <summary>
    /// Sequential layout keeps the declared order in memory, TimeUtc and then FilePosition, 16
    /// bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TimePositionPairUnmanaged
    {
        public long TimeUtc;
        public long FilePosition;

        public TimePositionPairUnmanaged(long timeUtc, long filePosition)
        {
            TimeUtc = timeUtc;
            FilePosition = filePosition;
        }

        public static TimePositionPairUnmanaged ConvertFrom(TimePositionPair timePositionPair)
        {
            return new TimePositionPairUnmanaged(timePositionPair.TimeUtc.ToBinary(), timePositionPair.FilePosition);
        }

        public static TimePositionPair ConvertFrom(TimePositionPairUnmanaged timePositionPair)
        {
            return new TimePositionPair(DateTime.FromBinary(timePositionPair.TimeUtc), timePositionPair.FilePosition);
        }

        /// <summary>
        /// Converts element by element into a new array of the same length; an empty array gives an
        /// empty array.
        /// </summary>
        public static TimePositionPair[] ConvertFrom(TimePositionPairUnmanaged[] timePositionPairsUnmanaged)
        {
            var result = new TimePositionPair[timePositionPairsUnmanaged.Length];
            for (int i = 0; i < timePositionPairsUnmanaged.Length; i++)
            {
                result[i] = ConvertFrom(timePositionPairsUnmanaged[i]);
            }

            return result;
        }

        public static TimePositionPairUnmanaged[] ConvertFrom(TimePositionPair[] timePositionPairs)
        {
            var result = new TimePositionPairUnmanaged[timePositionPairs.Length];
            for (int i = 0; i < timePositionPairs.Length; i++)
            {
                result[i] = ConvertFrom(timePositionPairs[i]);
            }

            return result;
        }
    }
}
