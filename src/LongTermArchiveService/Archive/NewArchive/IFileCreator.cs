namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFileCreator
  {
    /// <summary>
    /// OrNull: the result may be null when creation fails.
    /// </summary>
    FileCreateResult CreateFileOrNull(FileCreationInfo fileCreationInfo);

    /// <summary>
    /// Shrinks the description's open file to what was written and closes it for writing.
    /// </summary>
    void TryShrinkAndCloseFile(MediaDescriptionInternal mediaDescription);
  }
}
