/*
 * Identifies an archive by its type, media type and Guid, as a value that can be compared and used
 * as a dictionary key.
 */
using System;
using LongTermArchiveService.Archive.NewArchive;
namespace ArchiveCatalog
{
  public struct ArchiveKey2 : IEquatable<ArchiveKey2>
  {
        public readonly ArchiveTypes ArchiveType;
        public readonly MediaTypes MediaType;
    public readonly Guid Id;

    public ArchiveKey2(ArchiveTypes archiveType , MediaTypes mediaType , Guid id) {
        this.ArchiveType = archiveType;
        this.MediaType = mediaType;
        this.Id = id;
    }

    public bool Equals(ArchiveKey2 other) {
        // Two keys are equal only when all three fields match.
        if ( this.ArchiveType.Equals((object) other.ArchiveType) && this.MediaType.Equals((object) other.MediaType) )
        return this.Id.Equals(other.Id);
      return false;
    }

    public override bool Equals(object obj) {
      if ( !(obj is ArchiveKey2) )
        return false;
      return this.Equals((ArchiveKey2) obj);
    }

    /// <summary>
    /// Hashes only Id; keys that are equal always share Id, so they get equal hashes.
    /// </summary>
    public override int GetHashCode() {
      return this.Id.GetHashCode();
    }
  }
}
