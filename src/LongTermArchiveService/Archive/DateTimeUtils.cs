/*
 * Time helpers: absolute millisecond intervals, timeout checks on Environment.TickCount and on
 * DateTime, nullable min and max, and Unix seconds. The tick checks use unchecked subtraction, so
 * elapsed time stays correct across the int wrap of TickCount. The "Ref" variants move the stored
 * start time forward each time they report a timeout, so repeated calls fire periodically.
 */
using System;

namespace LongTermArchiveService.Archive {
    public static class DateTimeUtils {
        /// <summary>
        /// These are one day inside the DateTime range.
        /// </summary>
        public static DateTime MinDateTime = DateTime.MinValue.AddDays(1);
        public static DateTime MaxDateTime = DateTime.MaxValue.AddDays(-1);
        public static DateTime UnixStartTime = new DateTime(1970, 1, 1);

        public static double GetAbsIntervalMs(this DateTime startTime, DateTime finishTime) {
            // Math.Abs makes the order of the two times irrelevant.
            return Math.Abs((finishTime - startTime).TotalMilliseconds);
        }

        public static double GetAbsIntervalMsFromUtcNow(this DateTime startTime) {
            return GetAbsIntervalMs(startTime, DateTime.UtcNow);
        }

        /// <summary>
        /// Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs
        /// </summary>
        [Obsolete("Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs")]
        public static bool IsTimeOver(int lastTicks, double msDuration) {
            // Example: lastTicks = int.MaxValue - 10 and TickCount has wrapped to int.MinValue +
            // 5, so result is 16. A negative result also counts as over.
            int result = unchecked(Environment.TickCount - lastTicks);
            return ((result > msDuration) || (result < 0));
        }

        public static bool IsTimeOverRef(ref int lastTicks, double msDuration) {
            int currentTickCount = Environment.TickCount;
            int result = unchecked(currentTickCount - lastTicks);
            bool isTimeOver = ((result > msDuration) || (result < 0));
            if (isTimeOver) {
                // The baseline moves only on a timeout. The next call then measures from this
                // moment.
                lastTicks = currentTickCount;
            }
            return isTimeOver;
        }

        public static bool IsTimeOverRef(ref int? lastTicks, double msDuration, bool defaultResult = false) {
            if (!lastTicks.HasValue) {
                // The first call only seeds the baseline and returns defaultResult without
                // measuring.
                lastTicks = Environment.TickCount;
                return defaultResult;
            }
            int currentTickCount = Environment.TickCount;
            int result = unchecked(currentTickCount - lastTicks.Value);
            bool isTimeOver = ((result > msDuration) || (result < 0));
            if (isTimeOver) {
                lastTicks = currentTickCount;
            }
            return isTimeOver;
        }

        /// <summary>
        /// Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs
        /// </summary>
        [Obsolete("Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs")]
        public static bool IsTimeOverOrEqualRef(ref int lastTicks, double msDuration) {
            var currentTickCount = Environment.TickCount;
            int result = unchecked(currentTickCount - lastTicks);
            // Unlike IsTimeOverRef, reaching exactly msDuration already counts as over.
            bool isTimeOver = ((result >= msDuration) || (result < 0));
            if (isTimeOver) {
                lastTicks = currentTickCount;
            }
            return isTimeOver;
        }

        public static bool IsTimeSmaller(int lastTicks, double msDuration) {
            int result = unchecked(Environment.TickCount - lastTicks);
            // This is not the exact opposite of IsTimeOver. At result == msDuration both return
            // false.
            return ((result < msDuration) && (result >= 0));
        }

        /// <summary>
        /// Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs
        /// </summary>
        [Obsolete("Устарело от июня 2020. Использовать метод из CommonTools, DateTimeUtils.cs")]
        public static bool IsTimeOver(DateTime currentTimeUtc, DateTime initialTimeUtc, double msDuration, bool correctIfNegative = true) {
            try {
                double result = (currentTimeUtc - initialTimeUtc).TotalMilliseconds;
                // A current time earlier than the initial time counts as over only when
                // correctIfNegative is set.
                return ((result > msDuration) || (correctIfNegative && (result < 0)));
            } catch (Exception ex) {
                CynobexLogMgr.LogException(ex, "IsTimeOver for DateTime");
            }
            return true; //При ошибке совершаем действия (возвращаем true - время вышло), чтобы не заклинило при отказе
        }

        public static bool IsTimeOverRef(DateTime currentTimeUtc, ref DateTime initialTimeUtc, double msDuration) {
            // Starting at true makes an exception count as over, which also resets initialTimeUtc.
            bool isTimeOver = true;
            try {
                double result = (currentTimeUtc - initialTimeUtc).TotalMilliseconds;
                isTimeOver = ((result > msDuration) || (result < 0));
            } catch (Exception ex) {
                CynobexLogMgr.LogException(ex, "IsTimeOver for DateTime");
            }
            if (isTimeOver) {
                initialTimeUtc = currentTimeUtc;
            }
            return isTimeOver;
        }

        /// <summary>
        /// Returns the earlier date, or the one that has a value.
        /// </summary>
        public static DateTime? GetMinDateTime(DateTime? val1, DateTime? val2) {
            // If both values are null, the result is null.
            if (!val2.HasValue)
                return val1;
            if (!val1.HasValue)
                return val2;
            if (val1.Value < val2.Value)
                return val1;
            // When the two values are equal, val2 is returned.
            return val2;
        }

        public static DateTime? GetMaxDateTime(DateTime? val1, DateTime? val2) {
            if (!val2.HasValue)
                return val1;
            if (!val1.HasValue)
                return val2;
            // When the two values are equal, val2 is returned.
            if (val1.Value > val2.Value)
                return val1;
            return val2;
        }

        /// <summary>
        /// Unix time в стандартном представлении (кол-во секунд с 01.01.1970г)
        /// </summary>
        public static Int64 ConvertToUnixTime(DateTime dateTime) {
            // Kind is not considered. Convert.ToInt64 rounds fractional seconds to the nearest
            // integer, with halves going to the even number, so 2.5 s gives 2.
            return Convert.ToInt64((dateTime - new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
