/*
 * Minimal seekable write stream with a settable position and length, writing the part of a buffer
 * given by offset and count.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IWriteStream : IDisposable
    {
        long Position { get; set; }
        long Length { get; }
        void Write(byte[] buffer, int offset, int count);
        void SetLength(long length);
    }
}
