/*
 * Minimal seekable read stream with a settable position and a length, where Read takes a byte
 * count and returns a byte array.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IReadStream : IDisposable
    {
        long Position { get; set; }
        long Length { get; }
        byte[] Read(int count);
    }
}
