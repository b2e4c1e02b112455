using System;
using System.Collections.Generic;
using System.Text;

namespace App.Archive
{
    internal static class ArchiveLog
    {
        /// <summary>
        /// Never assigned, so it keeps the default false and every method below returns before
        /// doing any work.
        /// </summary>
        static readonly bool IsEnabled;

        /// <summary>
        /// Created when the class is first used, even though logging is switched off.
        /// </summary>
        public static readonly LogWriter Writer = LogWriterFactory.GetLogger("ArchiveErase");

        public static void LogFileState(ArchiveFile file, string state)
        {
            if (!IsEnabled)
            {
                return;
            }

            var header = file.dUh9tfCG21.FileHeader;
            var fileId = file.dUh9tfCG21.FileInitializer.FileId;

            // Fields are tab-separated. Guids use the "N" format (32 hex digits, no dashes) and
            // times use the "G" format of the current culture.
            var message = $"SrcId:{file.dUh9tfCG21.FileInitializer.Description.m6QLJ4WUKG.sLPCSy7HeY:N}\t" +
                $"N:({file.dUh9tfCG21.FileInitializer.Description.rftLq9GXPS})\t" +
                $"FID {fileId:N}\t" +
                $"FFS [{header.RGiJ1F2ZW6.vwnyfSILXS():G}]\t" +
                $"FLS [{header.t6QJcECubj.vwnyfSILXS():G}]\t" +
                $"[{state}]";

            Writer.LogInfo(message);
        }

        public static void LogDescription(DescriptionCache src, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            var index = src.Q5BmhZ0Onm().rftLq9GXPS;
            // Both kinds are cast to int so they print as numbers rather than names.
            var firstKind = (int)src.Q5BmhZ0Onm().m6QLJ4WUKG.b0lCLB5QJU;
            var secondKind = (int)src.Q5BmhZ0Onm().m6QLJ4WUKG.AMyC9tAuuB;

            Writer.LogInfo($"N: ({index}/{firstKind}/{secondKind}) " +
                $"ID: ({src.Q5BmhZ0Onm().m6QLJ4WUKG.sLPCSy7HeY:N}) " +
                $"[{message}]");
        }

        /// <summary>
        /// Builds a single multi-line entry with one line per cache and writes it with one call.
        /// </summary>
        public static void LogCacheEntries(List<DescriptionCache> caches, string title)
        {
            if (!IsEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine(title);
            var now = DateTime.UtcNow;

            foreach (var cache in caches)
            {
                int fileCount = 0;
                Guid start = Guid.Empty;

                // MaxValue stays in place when a cache has no files or no file passes the filter,
                // so such a line shows MaxValue rather than a real time.
                DateTime lengthAsTimeSpan = DateTime.MaxValue;
                DateTime beginTimespan = DateTime.MaxValue;

                double delta1 = 0;
                double deltaMax = 0;
                double deltaMin = 0;

                var index = cache.Q5BmhZ0Onm().rftLq9GXPS;
                var firstKind = (int)cache.Q5BmhZ0Onm().m6QLJ4WUKG.b0lCLB5QJU;
                var secondKind = (int)cache.Q5BmhZ0Onm().m6QLJ4WUKG.AMyC9tAuuB;

                // Reads the count and the files under the cache's own lock so they stay consistent
                // while other threads use the cache.
                lock (cache.USjIIP6XPf())
                {
                    fileCount = cache.hNwsDfPGjG();

                    if (fileCount != 0)
                    {
                        // Only the first file that passes the filter is reported, and the loop
                        // stops there.
                        foreach (var file in cache.qGwfGlFXuP())
                        {
                            if (!FileFilters.PSJgSKPULf(file))
                            {
                                beginTimespan = file.dUh9tfCG21.FileHeader.RGiJ1F2ZW6.vwnyfSILXS();
                                lengthAsTimeSpan = file.dUh9tfCG21.FileHeader.t6QJcECubj.vwnyfSILXS();
                                start = file.dUh9tfCG21.FileInitializer.FileId;
                                // How many days before now the file's end time lies. For example,
                                // an end time 2.5 days ago gives 2.5000.
                                delta1 = (now - lengthAsTimeSpan).TotalDays;

                                deltaMax = cache.r3PI4tflKO().rQRJSW72On;
                                deltaMin = cache.r3PI4tflKO().HrKJ6w6eYL;

                                break;
                            }
                        }
                    }
                }

                // D5 pads the file count to five digits, so 42 prints as 00042.
                sb.AppendLine($"N: ({index}/{firstKind}/{secondKind}/{fileCount:D5}) MT({lengthAsTimeSpan:G}) " +
                    $"Deep: ({deltaMax:F4} {delta1:F4} {deltaMin:F4}) " +
                    $"ID: ({cache.Q5BmhZ0Onm().m6QLJ4WUKG.sLPCSy7HeY:N}) " +
                    $"FFT: ([{beginTimespan:G} -- {lengthAsTimeSpan:G}]) FFID {start:N} ");
            }

            Writer.LogInfo(sb.ToString());
        }

        public static void LogMinDeepnessCheck(
            List<ArchiveLayer> layers, 
            bool exceedMinDeepness, 
            List<DescriptionCache> caches, 
            string title)
        {
            if (!IsEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"{title}, " +
                $"ExceedMinArhciveDeepness:({exceedMinDeepness})");
            var now = DateTime.UtcNow;

            foreach (var cache in caches)
            {
                int fileCount = 0;
                Guid start = Guid.Empty;

                DateTime lengthAsTimeSpan = DateTime.MaxValue;
                DateTime beginTimespan = DateTime.MaxValue;

                double delta1 = 0;
                double deltaMax = 0;
                double deltaMin = 0;

                var index = cache.Q5BmhZ0Onm().rftLq9GXPS;
                var firstKind = (int)cache.Q5BmhZ0Onm().m6QLJ4WUKG.b0lCLB5QJU;
                var secondKind = (int)cache.Q5BmhZ0Onm().m6QLJ4WUKG.AMyC9tAuuB;

                lock (cache.USjIIP6XPf())
                {
                    fileCount = cache.hNwsDfPGjG();

                    if (fileCount != 0)
                    {
                        foreach (var file in cache.qGwfGlFXuP())
                        {
                            // Unlike LogCacheEntries, a file must also pass the check against the
                            // given layers before it is reported.
                            if (!FileFilters.PSJgSKPULf(file) && FileFilters.No2g6IkOsq(file, layers))
                            {
                                beginTimespan = file.dUh9tfCG21.FileHeader.RGiJ1F2ZW6.vwnyfSILXS();
                                lengthAsTimeSpan = file.dUh9tfCG21.FileHeader.t6QJcECubj.vwnyfSILXS();
                                start = file.dUh9tfCG21.FileInitializer.FileId;
                                delta1 = (now - lengthAsTimeSpan).TotalDays;

                                deltaMax = cache.r3PI4tflKO().rQRJSW72On;
                                deltaMin = cache.r3PI4tflKO().HrKJ6w6eYL;

                                break;
                            }
                        }
                    }
                }


                sb.AppendLine($"N: ({index}/{firstKind}/{secondKind}/{fileCount:D5}) MT({lengthAsTimeSpan:G}) " +
                    $"Deep: ({deltaMax:F4} {delta1:F4} {deltaMin:F4}) " +
                    $"CUR > MIN ({delta1 > deltaMax}) " +
                    $"ID: ({cache.Q5BmhZ0Onm().m6QLJ4WUKG.sLPCSy7HeY:N}) " +
                    $"FFT: ([{beginTimespan:G} -- {lengthAsTimeSpan:G}]) FFID {start:N} ");
            }

            Writer.LogInfo(sb.ToString());
        }
    }
}
