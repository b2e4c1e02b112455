using System;

namespace LongTermArchiveService.Archive.Config
{
  /// <summary>
  /// Reads common config
  /// </summary>
  public interface ICommonConfigReader
  {
      /// <summary>
      /// Fires when std archive config was changed.
      /// </summary>      
      /// <remarks>
      /// Reloading http-server, continuous transmitter, etc required 
      /// </remarks>
      event Action ConfigOnServerChangedCritical;

      /// <summary>
      /// Fires when std archive config was changed
      /// </summary>
      /// <remarks>
      /// Signature Service reboot in need
      /// </remarks>
      event Action ConfigOnServerChanged;

      /// <summary>
      /// Whether the config exists.
      /// </summary>
      bool ConfigExists { get; }
  }
}
