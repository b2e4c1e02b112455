/*
 * Picks the later or the earlier of two DateTime values, and on a tie both methods return second.
 * DateTime comparison uses ticks only, so Kind is ignored.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving.Helpers
{
    internal static class DateTimeHelper
    {
        public static DateTime GetMaxTime(DateTime first, DateTime second)
        {
            if (first > second)
            {
                return first;
            }

            return second;
        }

        public static DateTime GetMinTime(DateTime first, DateTime second)
        {
            if (first < second)
            {
                return first;
            }

            return second;
        }
    }
}
