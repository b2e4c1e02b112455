/*
 * Declares the registration of an archive Guid together with an ArchiveStatus.
 */
using System;

namespace ArchiveCore
{
  internal interface IArchiveRegistrar
  {
    void Register(Guid archiveId, ArchiveStatus status);
  }
}
