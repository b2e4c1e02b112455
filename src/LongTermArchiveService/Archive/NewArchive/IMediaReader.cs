/*
 * Reads archived media for one description. It opens a stream positioned by a search time and
 * SearchTypes, and lists record fragments or archive date-time intervals within a time range or
 * around one query time. Readers are IDisposable.
 */
using System;
using System.Collections.Generic;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    public interface IMediaReader<out TDescription> : IDisposable where TDescription: struct
    {
        TDescription Description { get; }
        IMediaStream CreateStream(DateTime searchTimeUtc, SearchTypes searchType);
        List<RecordFragment> FindFragments(DateTime fromTimeUtc, DateTime toTimeUtc);
        List<RecordFragment> FindFragmentsRude(DateTime queryTimeUtc);
        List<ArchiveDateTimeInterval> FindArchiveDateTimeIntervals(DateTime fromtTimeUtc, DateTime toTimeUtc);
    }
}
