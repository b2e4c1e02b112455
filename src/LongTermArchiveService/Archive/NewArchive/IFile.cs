/*
 * Gives access to a file's initializer and its header.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  internal interface IFile
  {
    FileInitializer FileInitializer { get; }
    FileHeader FileHeader { get; }
  }
}
