/*
 * Turns a caller-supplied callback into a reader object. ReadNext passes its read parameters to
 * that callback, while Results and FileReadingStatus hold values assigned from outside through
 * their setters. After Dispose, the getters and ReadNext throw ObjectDisposedException, but the
 * setters still store values.
 */
using System;
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving
{
    internal class FileContiniusReader : IFileContiniusReader
    {
        private FileReadingStatuses _fileReadingStatus;
        private readonly Action<MediaReadParams> _continueReading;
        /// <summary>
        /// Starts as an empty array, so Results is not null before Dispose unless someone assigns
        /// null.
        /// </summary>
        private FileMediaChunkWithDependencies[] _results = new FileMediaChunkWithDependencies[0];
        
        /// <summary>
        /// Volatile, so a Dispose on one thread is seen by the getters and ReadNext on another
        /// thread without locking.
        /// </summary>
        private volatile bool _disposed;

        public FileMediaChunkWithDependencies[] Results
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(FileContiniusReader));
                }
                return _results;
            }
            set => _results = value;
        }
        
        public FileReadingStatuses FileReadingStatus
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(FileContiniusReader));
                }
                return _fileReadingStatus;
            }
            set => _fileReadingStatus = value;
        }
 
        /// <summary>
        /// The callback is required. A null callback is rejected here, not at the first ReadNext.
        /// </summary>
        public FileContiniusReader(Action<MediaReadParams> continueReading)
        {
            if (continueReading == null)
            {
                throw new ArgumentNullException(nameof(continueReading));
            }
                
            _continueReading = continueReading;  
        }

        public void ReadNext(MediaReadParams readingContinueParams)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FileContiniusReader));
            }
            _continueReading(readingContinueParams);
        }

        /// <summary>
        /// Drops the results reference and marks the reader disposed, while the callback reference
        /// is kept. Calling it again repeats the same two assignments.
        /// </summary>
        public void Dispose()
        {
            _results = null;
            _disposed = true;
        }
    }
}
