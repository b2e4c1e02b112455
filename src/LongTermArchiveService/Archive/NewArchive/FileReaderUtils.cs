/*
 * Static search over the chain of chunk headers in one file. Each header holds the positions of
 * its neighbours, and the file's IndependentLinks (time and position pairs) act as a jump index;
 * the loops here treat that list as ordered by ascending position. TryFindNearestMediaHeader finds
 * a starting header for a time and search type, and TryGetNextHeader steps one chunk along the
 * chain or, for large skip intervals, jumps between independent links. Header reads go through the
 * readHeader delegate, failures increment a caller-owned wasReadErrors counter shared across
 * calls, and loops stop at MaxReadErrors. A position of -1 or one beyond the last saved header
 * marks the end of the file.
 */
using System;
using System.Linq;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FileReaderUtils
    {
        public delegate FileMediaChunkHeader ReadHeaderDelegate(long filePosition);
        public delegate FileMediaReadChunk ReadDataDelegate(long filePosition);

        public const int MaxReadErrors = 10;

        /// <summary>
        /// Chooses the next or previous position from the last header, according to the read
        /// direction.
        /// </summary>
        public static FileMediaChunkHeader TryGetNextHeader(FileMediaChunkHeader lastReadedHeader, MediaReadParams mediaReadParams, ReadHeaderDelegate readHeader, IFileReader fileReader, IFilesKeeper filesKeeper, DateTime? lastReadResult, ref int wasReadErrors)
        {
            var forward = mediaReadParams.ReadForward;
            var nextFilePosition = forward ? lastReadedHeader.NextFilePosition : lastReadedHeader.PrevFilePosition;
            return TryGetNextHeader(lastReadedHeader.CurFilePosition, nextFilePosition, forward,
                mediaReadParams.SkipTimeBetweenIndependentMs, readHeader, fileReader, lastReadResult, ref wasReadErrors);
        }

        public static bool TryFindNearestMediaHeader(DateTime searchTimeUtc, SearchTypes searchType, ReadHeaderDelegate readHeader, out FileMediaChunkHeader nearestChunkHeader, ref int wasReadErrors, IFileReader fileReader, IFilesKeeper filesKeeper)
        {
            nearestChunkHeader = null;
            var fileWithPtr = fileReader.FileWithPtr;
            // Greater, GreaterOrEqual and the nearest search types scan forward; the other types
            // scan backward.
            var isSearchForward = searchType == SearchTypes.Greater || searchType == SearchTypes.GreaterOrEqual || FindFileUtils.IsNearestSearchType(searchType);
            if (IsFileSuitable(fileWithPtr, searchTimeUtc, searchType) == false)
            {
                return false;
            }

            var fileHeader = File.GetFile(fileWithPtr.IntPtr).FileHeader;
            // Default starting point: the first saved chunk when scanning forward, the last when
            // scanning backward.
            var tpp = isSearchForward ? fileHeader.FirstSaved : fileHeader.LastSaved;
            // Forward, the list is reversed so that the first link at or before the search time is
            // the latest one; backward, the first link at or after it. For example, with links at
            // 10:00, 10:05 and 10:10 and a forward search for 10:07, the reversed order is 10:10,
            // 10:05, 10:00, so 10:05 becomes the start.
            var independentLinks = isSearchForward ? fileReader.GetFileLinks().IndependentLinks.Reverse().ToList() : fileReader.GetFileLinks().IndependentLinks.ToList();
            foreach (var independentLink in independentLinks)
            {
                if ((isSearchForward && independentLink.TimeUtc <= searchTimeUtc) || (!isSearchForward && independentLink.TimeUtc >= searchTimeUtc))
                {
                    if (searchType == SearchTypes.NearestIFrame)
                    {
                        nearestChunkHeader = TryGetNextHeaderWithoutLinks(independentLink.FilePosition, isSearchForward, readHeader, ref wasReadErrors, fileReader);
                        return nearestChunkHeader != null;
                    }
                    
                    tpp = independentLink;
                    break;
                }    
            }
          
            // For NearestIFrame with no link on the near side of the search time, the last list
            // entry is used; that is the link closest to the search time on the far side.
            if (searchType == SearchTypes.NearestIFrame)
            {
                if (independentLinks.Any())
                {
                    var link = independentLinks.Last();
                    nearestChunkHeader = TryGetNextHeaderWithoutLinks(link.FilePosition, isSearchForward, readHeader, ref wasReadErrors, fileReader);
                    return nearestChunkHeader != null;
                }

                return false;
            }

            // Ordered search types walk the chain from the start point until a header passes the
            // search time in the scan direction, or equals it for the OrEqual types. Searching
            // GreaterOrEqual for 10:07 over 10:05, 10:06, 10:07 returns 10:07, while Greater would
            // return the next chunk.
            if (FindFileUtils.IsNearestSearchType(searchType) == false)
            {
                var newPosition = tpp.FilePosition;
                while (wasReadErrors < MaxReadErrors && IsEndFilePosition(fileWithPtr, newPosition) == false)
                {
                    var header = TryGetNextHeaderWithoutLinks(newPosition, isSearchForward, readHeader, ref wasReadErrors, fileReader);
                    if (header == null)
                        break;

                    if (header.PayloadTimeUtc == searchTimeUtc && (searchType == SearchTypes.GreaterOrEqual || searchType == SearchTypes.LessOrEqual)
                        || (header.PayloadTimeUtc > searchTimeUtc && isSearchForward) || (header.PayloadTimeUtc < searchTimeUtc && !isSearchForward))
                    {
                        nearestChunkHeader = header;
                        break;
                    }
                    newPosition = isSearchForward ? header.NextFilePosition : header.PrevFilePosition;
                }
            }
            else
            {
                // Nearest search keeps the header with the smallest absolute gap and stops once it
                // is past the target and the gap grows. For a target of 10:07 over 10:05, 10:06,
                // 10:08, 10:09, it keeps 10:06. The 1 s gap at 10:08 is not smaller, and 10:09 (2
                // s, past the target) ends the walk.
                var minDifference = TimeSpan.MaxValue;

                var newPosition = tpp.FilePosition;
                while (wasReadErrors < MaxReadErrors && IsEndFilePosition(fileWithPtr, newPosition) == false)
                {
                    var header = TryGetNextHeaderWithoutLinks(newPosition, isSearchForward, readHeader, ref wasReadErrors, fileReader);
                    if (header == null)
                        break;

                    var deltaTime = header.PayloadTimeUtc.Subtract(searchTimeUtc);
                    if (nearestChunkHeader == null || deltaTime.Duration() < minDifference)
                    {
                        nearestChunkHeader = header;
                        minDifference = deltaTime.Duration();
                    }

                    var deltaTimeIsBigger = (isSearchForward && deltaTime.TotalMilliseconds > 0) || (!isSearchForward && deltaTime.TotalMilliseconds < 0);
                    if (deltaTime.Duration() > minDifference && deltaTimeIsBigger)
                        break;

                    newPosition = isSearchForward ? header.NextFilePosition : header.PrevFilePosition;
                }
            }

            return nearestChunkHeader != null;
        }

        /// <summary>
        /// With a skip interval over 400 ms, speed search ignores nextReadPosition and jumps from
        /// link to link, returning only headers without dependencies. Otherwise it returns the
        /// header at nextReadPosition. In both modes a failed read moves on to the next independent
        /// link.
        /// </summary>
        static FileMediaChunkHeader TryGetNextHeader(long lastReadPosition, long nextReadPosition, bool isForwardSearch, int skipTimeBetweenIndependentMs, ReadHeaderDelegate readHeader, IFileReader fileReader, DateTime? lastReadResult, ref int wasReadErrors)
        {
            var speedSearch = skipTimeBetweenIndependentMs > 400;
            TimePositionPair nextPosition;
            if (speedSearch)
            {
                TimePositionPair newPosition;
                if (TryGetNextLink(lastReadPosition, isForwardSearch, fileReader, out newPosition) == false)
                {
                    return null;
                }
                nextPosition = newPosition;
            }
            else
                nextPosition = new TimePositionPair(DateTime.MinValue, nextReadPosition);

            while (wasReadErrors < MaxReadErrors)
            {
                if (FileReaderUtils.IsEndFilePosition(fileReader.FileWithPtr, nextPosition.FilePosition))
                    return null;

                if (speedSearch)
                {
                    if (lastReadResult != null)
                    {
                        // A link closer in time to the last accepted result than the skip interval
                        // is passed over without a read. With the last at 10:00:00.000, a link at
                        // 10:00:00.300 and a skip of 500, the next link is tried.
                        if (Math.Abs(lastReadResult.Value.Subtract(nextPosition.TimeUtc).TotalMilliseconds) < skipTimeBetweenIndependentMs)
                        {
                            TimePositionPair tt;
                            if (TryGetNextLink(nextPosition.FilePosition, isForwardSearch, fileReader, out tt) == false)
                            {
                                return null;
                            }
                            nextPosition = tt;
                            continue;
                        }
                    }
                }

                try
                {
                    var header = readHeader(nextPosition.FilePosition);
                    if (!speedSearch) return header;
                    if (header.PayloadDependenciesCount == 0)
                        return header;
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not read the data header.");
                    wasReadErrors++;
                }

                // Reached after a failed read, or in speed search after a header with
                // dependencies.
                TimePositionPair newPosition;
                if (TryGetNextLink(nextPosition.FilePosition, isForwardSearch, fileReader, out newPosition) == false)
                {
                    return null;
                }
                nextPosition = newPosition;
            }

            return null;
        }

        static FileMediaChunkHeader TryGetNextHeaderWithoutLinks(long nextReadPosition, bool isForwardSearch, ReadHeaderDelegate readHeader, ref int wasReadErrors, IFileReader fileReader)
        {
            // Skip 0 disables speed search, so the -1 last position and the null time are never
            // used.
            return TryGetNextHeader(-1, nextReadPosition, isForwardSearch, 0, readHeader, fileReader, null, ref wasReadErrors);
        }
        /// <summary>
        /// Finds the first link strictly beyond the position in the given direction; the position
        /// need not itself be a link.
        /// </summary>
        static bool TryGetNextLink(long nextPosition, bool isForwardSearch, IFileReader fileReader, out TimePositionPair result)
        {
            result = new TimePositionPair();
            foreach (var link in isForwardSearch ? fileReader.GetFileLinks().IndependentLinks : fileReader.GetFileLinks().IndependentLinks.Reverse())
            {
                if ((isForwardSearch && link.FilePosition > nextPosition) || (!isForwardSearch && link.FilePosition < nextPosition))
                {
                    result = link;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects a file that cannot hold a match. A forward search is rejected after the last
        /// saved time, and a backward search before the first saved time. A strict search type is
        /// rejected exactly at that boundary. Nearest types pass every check.
        /// </summary>
        static bool IsFileSuitable(FileWithPtr fileWithPtr, DateTime searchTimeUtc, SearchTypes searchType)
        {
            var isSearchForward = searchType == SearchTypes.Greater || searchType == SearchTypes.GreaterOrEqual || FindFileUtils.IsNearestSearchType(searchType);
            var fileHeader = File.GetFile(fileWithPtr.IntPtr).FileHeader;
            if (searchTimeUtc > fileHeader.LastSaved.TimeUtc && isSearchForward == true && FindFileUtils.IsNearestSearchType(searchType) == false)
            {
                return false;
            }
            if (searchTimeUtc == fileHeader.LastSaved.TimeUtc && isSearchForward == true)
            {
                if (searchType == SearchTypes.Greater || searchType == SearchTypes.Less)
                    return false;
            }

            if (searchTimeUtc < fileHeader.FirstSaved.TimeUtc && isSearchForward == false && FindFileUtils.IsNearestSearchType(searchType) == false)
            {
                return false;
            }
            if (searchTimeUtc == fileHeader.FirstSaved.TimeUtc && isSearchForward == false)
            {
                if (searchType == SearchTypes.Greater || searchType == SearchTypes.Less)
                    return false;
            }

            return true;
        }

        static bool IsEndFilePosition(FileWithPtr fileWithPtr, long nextPosition)
        {
            var fileHeader = File.GetFile(fileWithPtr.IntPtr).FileHeader;
            // -1 is treated as no further position; positions past the last saved header have not
            // been written.
            return nextPosition == -1 || nextPosition > fileHeader.LastSaved.FilePosition;
        }
    }
}
