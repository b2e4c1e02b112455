/*
 * Wraps a FileStream as either a read stream or a write stream, depending on which factory creates
 * it, and keeps its own position and length values. A write stream creates any missing directory,
 * then either creates a new file or opens an existing one in repair mode, and sets the file to the
 * requested length. A read stream opens an existing file with read-write sharing, so it can
 * coexist with a writer that allows reads. Every member takes _objLocker. Once Dispose has run,
 * every member except Dispose throws ObjectDisposedException.
 */
using System;
using System.IO;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class ReadWriteStreamHdd : IReadStream, IWriteStream
    {        
        private FileStream _fileStream;
        /// <summary>
        /// Advanced by Write and Read and set by the Position setter, instead of being queried from
        /// the FileStream.
        /// </summary>
        private long _position;
        private long _length;
        private bool _disposed;

        private const int DefaultFileStreamBufferSize = 4096;

        public static IReadStream CreateReadStream(string fileName, int streamBufferSize = DefaultFileStreamBufferSize)
        {
            return new ReadWriteStreamHdd(false, fileName, 0L, false, streamBufferSize);
        }

        /// <summary>
        /// With isRepairingFile set, FileMode.Open requires the file to exist. Otherwise
        /// FileMode.CreateNew throws IOException if the file already exists.
        /// </summary>
        public static IWriteStream CreateWriteStream(string fileName, long fileLength, bool isRepairingFile, int streamBufferSize)
        {
            return new ReadWriteStreamHdd(true, fileName, fileLength, isRepairingFile, streamBufferSize);
        }
        private readonly object _objLocker = new object();
        private ReadWriteStreamHdd(bool isCreateWriteStream, string fileName, long length, bool isRepairingFile, int streamBufferSize)
        {
            lock (_objLocker)
            {
                try
                {
                    if(isCreateWriteStream)
                    {
                        DelayLog t = new DelayLog(1500);
                        t.Start("");
                        // GetDirectoryName returns null or empty for a root path or a bare file
                        // name, so the directory step is skipped in those cases.
                        var tt = Path.GetDirectoryName(fileName);
                        if (!string.IsNullOrEmpty(tt) && !Directory.Exists(tt))
                        {
                            Directory.CreateDirectory(tt);
                        }
                        t.Stop("Path.GetDirectoryName+Directory.CreateDirectory");

                        t.Start("");
                        // FileShare.Read lets read streams open the same file while it is being
                        // written.
                        _fileStream = isRepairingFile ? new FileStream(fileName, FileMode.Open, FileAccess.Write, FileShare.Read, streamBufferSize)
                                  : new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, streamBufferSize);
                        t.Stop("new FileStream");
                        t.Start("");
                        // The file is extended or truncated to the requested length before any
                        // write, and writing starts at offset 0. In repair mode this resizes the
                        // existing file.
                        _fileStream.SetLength(length);
                        

                        _position               = 0L;
                        _length                 = length;
                        t.Stop("_fileStream.SetLength");
                    }
                    else
                    {
                        _fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, streamBufferSize);

                        _position    = 0L;
                        // Taken once at open. A read stream's Length does not follow later growth
                        // of the file by a writer.
                        _length      = _fileStream.Length;
                    }
                }
                catch (Exception ex)
                {
                    ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not open / create a stream along the way = {fileName}, " +
                                                                $"Length in bytes = {length}, " +
                                                                $"File recovery mode = {(isRepairingFile ? "Yes" : "No")}");
                    // In write mode the cleanup runs whatever the cause, so the file at fileName
                    // is deleted in repair mode too, and also when CreateNew failed because the
                    // file already existed.
                    if (isCreateWriteStream)
                    {
                        try
                        {
                            if (_fileStream != null)
                            {
                                _fileStream.Dispose();
                            }
                            System.IO.File.Delete(fileName);
                        }
                        catch (Exception ex1)
                        {
                            ArchiveLogger.ErrorLog.LogInfoException(ex1, string.Format("Could not remove unsuccessfully created flow along the way {0}", fileName));
                        }
                    }

                    // A bare throw rethrows the original exception with its stack trace after the
                    // cleanup.
                    throw;
                }
            }
        }

        public void Dispose()
        {
            DelayLog t = new DelayLog(1500);
            t.Start("");
            lock (_objLocker)
            {
                t.Stop("ReadWriteStreamHdd.Dispose Waiting Lock _objLocker");
                // Repeated calls return here, so disposing twice is harmless.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    if (_fileStream != null)
                    {
                        t.Start("");
                        _fileStream.Dispose();
                        _fileStream = null;
                        t.Stop("FileStream.Dispose();");
                    }
                }
                catch (Exception ex)
                {
                    // Errors from closing the FileStream are logged and not rethrown.
                    ArchiveLogger.ErrorLog.LogInfoException(ex, "Could not execute Dispose");
                }
            }
        }

        public long Position
        {
            get
            {
                lock (_objLocker)
                {
                    CheckDisposed();
                    return _position;
                }
            }

            set
            {
                lock (_objLocker)
                {
                    CheckDisposed();
                    // Seeks only when the value changes, since _position already mirrors the
                    // stream.
                    if (_position != value)
                    {
                        _fileStream.Position = value;
                        _position            = value;
                    }
                }
            }
        }

        public long Length
        {
            get
            {
                lock (_objLocker)
                {
                    CheckDisposed();
                    return _length;
                }
            }
        } // Length

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_objLocker)
            {
                CheckDisposed();
                _fileStream.Write(buffer, offset, count);
                // FileStream.Write either writes all count bytes or throws, so adding count keeps
                // _position in step.
                _position += count;
            }
        }

        public void SetLength(long length)
        {
            lock (_objLocker)
            {
                CheckDisposed();
                _fileStream.SetLength(length);
                // Only the length changes; _position is left as it is.
                _length = length;
            }
        }

        public byte[] Read(int count)
        {
            lock (_objLocker)
            {
                CheckDisposed();

                var buffer = new byte[count];

                int readCount = _fileStream.Read(buffer, 0, count);
                // A short read throws. Example: asking for 100 bytes with 40 left before the end
                // returns 40, and the call fails with IOException.
                if (readCount != count)
                {
                    throw new IOException(string.Format("The desired number of bytes could not count, you need to count byte = {0}" +
                                                        "considered byte = {1}", count, readCount));
                }
                _position += count;
                return buffer;
            }
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("ReadWriteStream");
            }
        }
    }
}
