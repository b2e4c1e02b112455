/*
 * Loads the whole archive and unloads it again.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
  public interface IArchiveLoading
  {
    void LoadArchive();

    void UnloadAchive();
  }
}
