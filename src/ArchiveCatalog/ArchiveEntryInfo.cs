/*
 * Holds an immutable record of one entry: whether it is compressed and its size.
 */
namespace ArchiveCatalog
{
  internal class ArchiveEntryInfo
  {
    public readonly bool IsCompressed;
    public readonly long Size;

    public ArchiveEntryInfo(bool isCompressed , long size) {
        this.IsCompressed = isCompressed;
        this.Size = size;
    }
  }
}
