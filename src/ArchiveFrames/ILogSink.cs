/*
 * Minimal logging contract with separate calls for information and error messages.
 */
using System.IO.Compression;
using Serilog;

namespace ArchiveFrames
{
    internal interface ILogSink
    {
        void LogInfo(string message);

        void LogError(string message);
    }
}
