/*
 * Disposable writer for one file that writes chunks, reports when it should close, and shrinks the
 * file, returning the bytes shrunk.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileWriter : IDisposable
  {
    FileWithPtr FileWithPtr { get; }
    bool FinishedWriting { get; }

    WritingResult Write(MediaChunkInternal mediaChunk);

    bool ShouldClose();

    void ShrinkFile(out long shrinkedBytes);
  }
}
