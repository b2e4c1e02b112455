using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Stubs;
using Serilog;
using System.Runtime.InteropServices;

namespace LongTermArchiveService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().CreateLogger();
            // The archive and its config live in the current directory.
            var host = ArchiveHost.Open(Directory.GetCurrentDirectory());
            foreach (var channel in host.Archive.GetChannelToNameMap())
                Log.Information("Channel {ChannelId} ({ChannelName}) found on disk.", channel.Key, channel.Value);

            // A fixed id, so every run records into the same channel.
            var camera = new CameraStandIn(new Guid("3F2A7C1E-5B8D-4E6F-9A0B-1C2D3E4F5A6B"));
            host.AddChannel(camera.Id, "Camera 1");
            var writerStream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            host.Archive.Start();

            using var stop = new CancellationTokenSource();
            // Setting Cancel keeps the runtime from ending the process, so Run returns and the
            // archive is closed below.
            Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stop.Cancel(); };
            using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
            using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
            Log.Information("Recording camera {CameraId} into {ArchiveFolder}; Ctrl+C stops.", camera.Id, host.ArchiveFolder);
            // Blocks until SIGINT or SIGTERM. Each write's status is discarded.
            camera.Run(frame => writerStream.TryWriteAsync(frame), true, stop.Token);

            writerStream.CloseStream();
            var stopped = host.Close();
            Log.Information("Archive stopped{Timeout}.", stopped ? "" : " (timed out)");
            Log.CloseAndFlush();
            // Exit code 1 when the worker did not stop in time.
            return stopped ? 0 : 1;
        }
    }
}
