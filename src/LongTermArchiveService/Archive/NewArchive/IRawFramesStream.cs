namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Stream of raw frames with their dependencies. It adds no members.
    /// </summary>
    public interface IRawFramesStream : IMediaStreamBase<RawFrameWithDependencies>
    {
    }
}
