/*
 * Reads a batch of T items per call and reports through status whether the archive has run out of
 * files.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    public interface IMediaStreamBase<out T> : IDisposable where T : class
    {
        T[] Read(MediaReadParams readParams, out MediaStreamStatuses status);
    }
}
