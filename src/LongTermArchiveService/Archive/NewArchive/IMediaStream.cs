namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Stream of media chunks with their dependencies. It adds no members.
    /// </summary>
    public interface IMediaStream : IMediaStreamBase<MediaChunkWithDependencies>
    {
    }
}
