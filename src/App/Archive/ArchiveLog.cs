/*
 * Formats diagnostic lines about archive caches and their files and passes them to one LogWriter
 * fetched once from LogWriterFactory. Each public method first checks IsEnabled and returns at
 * once when it is false. The two cache-summary methods walk each cache's files in
 * FilesSortedByTime order while holding that cache's ObjLocker lock. They report the first file
 * that passes their filters and gather every cache's line into one message, so each report goes
 * out in a single LogInfo call.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Archive
{
    internal static class ArchiveLog
    {
        static readonly bool IsEnabled;

        /// <summary>
        /// Created during type initialization under the "ArchiveErase" key and shared by every
        /// method here.
        /// </summary>
        public static readonly LogWriter Writer = LogWriterFactory.GetLogger("ArchiveErase");

        public static void LogFileState(ArchiveFile file, string state)
        {
            if (!IsEnabled)
            {
                return;
            }

            // Fields are tab-separated and the state text is bracketed at the end; N prints a Guid
            // as 32 hex digits without hyphens, and G prints a time as the current culture's
            // general date and long time.
            var header = file.File.FileHeader;
            var fileId = file.File.FileInitializer.FileId;

            var message = $"SrcId:{file.File.FileInitializer.Description.MediaDescription.SrcId:N}\t" +
                $"N:({file.File.FileInitializer.Description.ThinningLayer})\t" +
                $"FID {fileId:N}\t" +
                $"FFS [{header.FirstSaved.TimeUtc():G}]\t" +
                $"FLS [{header.LastSaved.TimeUtc():G}]\t" +
                $"[{state}]";

            Writer.LogInfo(message);
        }

        public static void LogDescription(DescriptionCache src, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            // The N triple is the thinning layer, then media type and archive type cast to their
            // numeric enum values.
            var index = src.Description().ThinningLayer;
            var firstKind = (int)src.Description().MediaDescription.MediaType;
            var secondKind = (int)src.Description().MediaDescription.ArchiveType;

            Writer.LogInfo($"N: ({index}/{firstKind}/{secondKind}) " +
                $"ID: ({src.Description().MediaDescription.SrcId:N}) " +
                $"[{message}]");
        }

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
                // These defaults are printed when the cache is empty or no file passes the filter:
                // an empty Guid, DateTime.MaxValue for both times and zeros for the three numbers.
                int fileCount = 0;
                Guid start = Guid.Empty;

                DateTime lengthAsTimeSpan = DateTime.MaxValue;
                DateTime beginTimespan = DateTime.MaxValue;

                double delta1 = 0;
                double deltaMax = 0;
                double deltaMin = 0;

                var index = cache.Description().ThinningLayer;
                var firstKind = (int)cache.Description().MediaDescription.MediaType;
                var secondKind = (int)cache.Description().MediaDescription.ArchiveType;

                // Count and the file scan share one hold of the cache's lock, so both come from
                // the same locked section.
                lock (cache.ObjLocker())
                {
                    fileCount = cache.Count();

                    if (fileCount != 0)
                    {
                        foreach (var file in cache.FilesSortedByTime())
                        {
                            // Only the earliest file in this order that is neither being written
                            // nor waiting for deletion is reported; break ends the scan there.
                            if (!FileFilters.IsFileWritingOrWaitingDeletion(file))
                            {
                                beginTimespan = file.File.FileHeader.FirstSaved.TimeUtc();
                                lengthAsTimeSpan = file.File.FileHeader.LastSaved.TimeUtc();
                                start = file.File.FileInitializer.FileId;
                                // Age in days since that file was last saved: a file last saved 36
                                // hours before now gives 1.5, printed as 1.5000 by F4.
                                delta1 = (now - lengthAsTimeSpan).TotalDays;

                                // deltaMax takes MinArchiveDeepnessInDays and deltaMin takes
                                // MaxArchiveDeepnessInDays, so the Deep group prints min deepness,
                                // age, max deepness in that order.
                                deltaMax = cache.DeepnessInfo().MinArchiveDeepnessInDays;
                                deltaMin = cache.DeepnessInfo().MaxArchiveDeepnessInDays;

                                break;
                            }
                        }
                    }
                }

                // D5 pads the file count to five digits, so 42 prints as 00042; MT repeats the
                // last-saved time shown again at the end of FFT.
                sb.AppendLine($"N: ({index}/{firstKind}/{secondKind}/{fileCount:D5}) MT({lengthAsTimeSpan:G}) " +
                    $"Deep: ({deltaMax:F4} {delta1:F4} {deltaMin:F4}) " +
                    $"ID: ({cache.Description().MediaDescription.SrcId:N}) " +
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

                var index = cache.Description().ThinningLayer;
                var firstKind = (int)cache.Description().MediaDescription.MediaType;
                var secondKind = (int)cache.Description().MediaDescription.ArchiveType;

                lock (cache.ObjLocker())
                {
                    fileCount = cache.Count();

                    if (fileCount != 0)
                    {
                        foreach (var file in cache.FilesSortedByTime())
                        {
                            // Unlike LogCacheEntries, a file must also pass IsFileFromStorageDrive
                            // for the given layers to be reported.
                            if (!FileFilters.IsFileWritingOrWaitingDeletion(file) && FileFilters.IsFileFromStorageDrive(file, layers))
                            {
                                beginTimespan = file.File.FileHeader.FirstSaved.TimeUtc();
                                lengthAsTimeSpan = file.File.FileHeader.LastSaved.TimeUtc();
                                start = file.File.FileInitializer.FileId;
                                delta1 = (now - lengthAsTimeSpan).TotalDays;

                                deltaMax = cache.DeepnessInfo().MinArchiveDeepnessInDays;
                                deltaMin = cache.DeepnessInfo().MaxArchiveDeepnessInDays;

                                break;
                            }
                        }
                    }
                }


                // CUR > MIN compares the age with MinArchiveDeepnessInDays: age 1.5 against 1.0
                // prints True, and it prints False when no file matched, since both values are
                // then 0.
                sb.AppendLine($"N: ({index}/{firstKind}/{secondKind}/{fileCount:D5}) MT({lengthAsTimeSpan:G}) " +
                    $"Deep: ({deltaMax:F4} {delta1:F4} {deltaMin:F4}) " +
                    $"CUR > MIN ({delta1 > deltaMax}) " +
                    $"ID: ({cache.Description().MediaDescription.SrcId:N}) " +
                    $"FFT: ([{beginTimespan:G} -- {lengthAsTimeSpan:G}]) FFID {start:N} ");
            }

            Writer.LogInfo(sb.ToString());
        }
    }
}
