namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileCreator
  {
    /// <summary>
    /// OrNull: the result may be null when creation fails.
    /// </summary>
    FileCreateResult CreateFileOrNull(FileCreationInfo fileCreationInfo);
  }
}
