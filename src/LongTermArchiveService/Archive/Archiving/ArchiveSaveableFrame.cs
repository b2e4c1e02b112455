/*
 * Wraps a MediaChunk as an archive item, timed by its payload UTC time and keyed by its source id;
 * Dispose does nothing.
 */
using LongTermArchiveService.Archive.NewArchive;

namespace LongTermArchiveService.Archive.Archiving;

public class ArchiveSaveableFrame : ArchiveSaveableElement
{
    public readonly MediaChunk Chunk;

    public ArchiveSaveableFrame(MediaChunk chunk) : base(chunk.FrameInfo.PayloadTimeUtc, chunk.Description.SrcId)
    {
        Chunk = chunk;
    }

    public override void Dispose()
    {
    }
}
