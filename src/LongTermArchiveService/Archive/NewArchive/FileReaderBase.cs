/*
 * Reads one archive file as a sequence of media chunks. Initialize finds the first chunk for a
 * time and search type through FileReaderUtils.TryFindNearestMediaHeader, reads it with its
 * dependencies and returns an IFileContiniusReader. Later reads on that reader call back into
 * ContinueReading, which walks on from the last header read. That header is the cursor the two
 * methods share, and each Initialize disposes the previous continuous reader. Entry points lock
 * ObjLocker and throw once disposed, and failed reads are counted against
 * FileReaderUtils.MaxReadErrors to tell ReadErrorOccured from ReachEndOfFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    abstract class FileReaderBase : IFileReader
    {
        /// <summary>
        /// The current continuous reader; it is replaced by each Initialize and disposed on
        /// Dispose.
        /// </summary>
        FileContiniusReader _fileContiniusReader;
        /// <summary>
        /// Cursor for ContinueReading: the header of the last chunk reached, advanced even for
        /// chunks that are skipped.
        /// </summary>
        FileMediaChunkHeader _lastReadChunkHeader;
        
        protected readonly IFilesKeeper FilesKeeper;
        protected bool Disposed;
        protected Dictionary<Guid, DriveManager> DriveManagers;
        public abstract FileWithPtr FileWithPtr { get; }
        public abstract FileLinks GetFileLinks();
        protected abstract FileMediaChunkHeader ReadHeader(long filePosition);
        protected abstract FileMediaReadChunk ReadData(long filePosition);

        /// <summary>
        /// Lock shared with the derived reader so that property access, link loading, reading and
        /// disposal do not overlap.
        /// </summary>
        protected object ObjLocker = new object();

        protected FileReaderBase(IFilesKeeper filesKeeper, Dictionary<Guid, DriveManager> driveManagers)
        {
            FilesKeeper = filesKeeper;
            DriveManagers = driveManagers;
        }
       
        public IFileContiniusReader Initialize(DateTime searchTimeUtc, SearchTypes searchType, bool needDependencies)
        {
            lock (ObjLocker)
            {
                if (Disposed)
                    throw new ObjectDisposedException("FileReaderBase");

                if (_fileContiniusReader != null)
                {
                    _fileContiniusReader.Dispose();
                    _fileContiniusReader = null;
                }


                int wasReadErrors = 0;
                FileMediaChunkHeader firstChunkHeader;

                var file = File.GetFile(FileWithPtr.IntPtr);
                // A file marked for deletion yields an error reader without touching the stream.
                if (file.FileStatus == FileStatuses.WaitingDeletion)
                    return FileContiniusReaderError();
                
                if (FileReaderUtils.TryFindNearestMediaHeader(searchTimeUtc, searchType, ReadHeader, out firstChunkHeader, ref wasReadErrors, this, FilesKeeper) == false)
                {
                    // Not finding a header counts as end of file unless errors reached the limit:
                    // for example, 3 errors give ReachEndOfFile and 10 give ReadErrorOccured.
                    return wasReadErrors < FileReaderUtils.MaxReadErrors ? FileContiniusReaderReachEndOfFile() : FileContiniusReaderError();
                }

                try
                {
                    var fileReadingResult = MediaDataWithDependsReading.ReadMediaDataWithDepends(firstChunkHeader, ReadHeader, ReadData, needDependencies);
                    _fileContiniusReader = new FileContiniusReader(ContinueReading) { FileReadingStatus = fileReadingResult.FileReadingStatus, Results = fileReadingResult.Results };
                    // The cursor starts at the first result's header, so the result set is
                    // expected to hold at least one entry.
                    _lastReadChunkHeader = _fileContiniusReader.Results[0].Chunk.ChunkHeader;
                    return _fileContiniusReader;
                }
                catch (Exception ex)
                {
                    // Any failure while reading the chunk or its dependencies gives an error
                    // reader instead of an exception.
                    ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not read dependencies from the disk.");
                    return FileContiniusReaderError();
                }
            }
        }
        
        void ContinueReading(MediaReadParams mediaReadParams)
        {
            lock (ObjLocker)
            {
                if (Disposed)
                    throw new ObjectDisposedException("FileRaederBase");
                if (_lastReadChunkHeader == null)
                    throw new Exception("_lastReadChunkHeader");
                if (mediaReadParams == null)
                    throw new ArgumentNullException("mediaReadParams");
                
                var itemsCount = mediaReadParams.ReadCount;
                if (itemsCount < 1)
                    throw new ArgumentOutOfRangeException("mediaReadParams");

                // A fresh array of ReadCount slots replaces the previous results; slots left
                // unfilled stay null, and the conversion helpers skip nulls.
                var results = new FileMediaChunkWithDependencies[itemsCount];
                _fileContiniusReader.Results = results;

                int wasReadErrors = 0;    
                var alreadyReadCount = 0;
                while (alreadyReadCount < itemsCount && wasReadErrors < FileReaderUtils.MaxReadErrors)
                {
                    var file = File.GetFile(FileWithPtr.IntPtr);
                    // The deletion status is checked on every pass, so reading stops and keeps the
                    // entries filled so far.
                    if (file.FileStatus == FileStatuses.WaitingDeletion)
                    {
                        _fileContiniusReader.FileReadingStatus = FileReadingStatuses.ReadErrorOccured;
                        return;
                    }

                    // Time of the last accepted chunk, used by TryGetNextHeader to skip links that
                    // are too close in time during speed search.
                    DateTime? lastReadResult = null;
                    if (alreadyReadCount > 0)
                        lastReadResult = results[alreadyReadCount - 1].Chunk.MediaChunk.Chunk.FrameInfo.PayloadTimeUtc;

                    _lastReadChunkHeader = FileReaderUtils.TryGetNextHeader(_lastReadChunkHeader, mediaReadParams, ReadHeader,
                        this, FilesKeeper, lastReadResult, ref wasReadErrors);

                    // Null means the end of the file, no further link, or the error limit.
                    if (_lastReadChunkHeader == null)
                        break;

                    // Reading backward, or only independent chunks, drops chunks with
                    // dependencies. A chunk is also dropped if it is closer in time to the last
                    // accepted one than SkipTimeBetweenIndependentMs: with the last at
                    // 10:00:00.000, this at 10:00:00.300 and a skip of 500, 300 < 500, so it is
                    // skipped.
                    var skipByDependencies = !mediaReadParams.ReadForward || mediaReadParams.OnlyIndependent;
                    var equalResultsOnTime = false;
                    if (alreadyReadCount > 0)
                        equalResultsOnTime = Math.Abs(
                                                 results[alreadyReadCount - 1].Chunk.MediaChunk.Chunk.FrameInfo
                                                     .PayloadTimeUtc
                                                     .Subtract(_lastReadChunkHeader.PayloadTimeUtc)
                                                     .TotalSeconds) * 1000 < mediaReadParams.SkipTimeBetweenIndependentMs;

                    // Neither counter changes here, but the cursor has already moved, so the loop
                    // still progresses.
                    if ((skipByDependencies && _lastReadChunkHeader.PayloadDependenciesCount > 0) || equalResultsOnTime)
                        continue;

                    try
                    {
                        // A failed data read counts an error; the cursor is already past this
                        // chunk, so it is not retried.
                        results[alreadyReadCount] = new FileMediaChunkWithDependencies { Chunk = ReadData(_lastReadChunkHeader.CurFilePosition) };
                        alreadyReadCount++;
                    }
                    catch (Exception ex)
                    {
                        ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not read the data from the disk.");
                        wasReadErrors++;
                    }
                }

                //если реально прочитано, меньше чем запрашивалось и на то есть причины
                FileReadingStatuses fileReadingStatus;
                if (alreadyReadCount == itemsCount)
                    fileReadingStatus = FileReadingStatuses.Success;
                else if (wasReadErrors >= FileReaderUtils.MaxReadErrors)
                    fileReadingStatus = FileReadingStatuses.ReadErrorOccured;
                else
                    fileReadingStatus = FileReadingStatuses.ReachEndOfFile;

                _fileContiniusReader.FileReadingStatus = fileReadingStatus;
            }
        }

        IFileContiniusReader FileContiniusReaderReachEndOfFile()
        {
            _fileContiniusReader = new FileContiniusReader(ContinueReading) { FileReadingStatus = FileReadingStatuses.ReachEndOfFile };
            return _fileContiniusReader;
        }

        IFileContiniusReader FileContiniusReaderError()
        {
            _fileContiniusReader = new FileContiniusReader(ContinueReading) { FileReadingStatus = FileReadingStatuses.ReadErrorOccured };
            return _fileContiniusReader;
        }

        /// <summary>
        /// Idempotent; the derived Dispose calls this last, inside its own lock.
        /// </summary>
        public virtual void Dispose()
        {
            lock (ObjLocker)
            {
                if (Disposed)
                    return;

                if (_fileContiniusReader != null)
                {
                    _fileContiniusReader.Dispose();
                    _fileContiniusReader = null;
                }

                Disposed = true;
            }
        }
    }
}
