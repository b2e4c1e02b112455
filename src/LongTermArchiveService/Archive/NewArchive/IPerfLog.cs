/*
 * Takes paired Start and Stop calls, each with a message, around an operation.
 */
using Serilog;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal interface IPerfLog
    {
        void Start(string message);
        void Stop(string message);
    }
}
