using System;
using System.IO;

namespace App.Archive
{
    internal class WriteBufferSizer
    {
        private readonly int bufferSize;

        public WriteBufferSizer(int bufferSize)
        {
            this.bufferSize = bufferSize;
        }

        public int GetOptimalBufferSize(string path)
        {
            int buferSize;
            // A size of zero or less falls back to 1 byte for local drives and 2 MiB (2097152) for
            // network drives; a positive size is used for every drive type.
            var defaultSize = bufferSize <= 0 ? 1 : bufferSize;
            var defaultNodeSize = bufferSize <= 0 ? 2 * 1024 * 1024 : bufferSize;
            try
            {
                // UNC paths cannot be opened as a drive; they always point to a network share
                if (Uri.TryCreate(path, UriKind.Absolute, out var uncUri) && uncUri.IsUnc)
                {
                    AppLogs.InfoLog.LogInfo($"For drive {path} was determinated write buffer in {defaultNodeSize} bytes");
                    return defaultNodeSize;
                }

                var driveInfo = new DriveInfo(path);

                // Return default buffer size if the drive could not be checked
                if (!driveInfo.IsReady)
                {

                    AppLogs.InfoLog.LogError($"Can't determinate optimal write buffer size for drive {path}. Drive is not ready. Setup {defaultSize} bytes");
                    return defaultSize;
                }

                // Only network drives get the larger size; every other drive type gets the
                // default.
                switch (driveInfo.DriveType)
                {
                    // Return minimum buffer size if the drive type is not network
                    default:
                        buferSize = defaultSize;
                        break;

                    // Return maximum buffer size if the drive type is network
                    case DriveType.Network:
                        buferSize = defaultNodeSize;
                        break;
                }
            }
            catch (Exception)
            {
                AppLogs.InfoLog.LogError($"Error: can't determinate optimal write buffer size for drive {path}. Setup {defaultSize} bytes");
                buferSize = defaultSize;
            }
            AppLogs.InfoLog.LogInfo($"For drive {path} was determinated write buffer in {buferSize} bytes");
            return buferSize;
        }
    }
}
