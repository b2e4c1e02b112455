/*
 * Declares an abstract base class that has no members of its own.
 */
namespace ArchiveCatalog
{
  public abstract class ArchiveBase
  {
  }
}
