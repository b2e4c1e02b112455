using System.Security.Cryptography;
using System.Text;
using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Config;
using LongTermArchiveService.Archive.NewArchive;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// The archive's upkeep and service calls, each through LocalArchive as ArchiveHost builds it on
    /// a temporary working directory.
    /// </summary>
    public class ArchiveJobsTests
    {
        // Open the archive, repair it, inspect it read-only.
        [Fact]
        public async Task OpeningLoadsTheRecordingsRepairsAMissingIndexAndInspectsReadOnly()
        {
            using var folder = new TempFolder();
            var camera = new CameraStandIn(Guid.NewGuid());
            var host = ArchiveHost.Open(folder.Path);
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);
            var frames = await Recording.RecordVideo(host, camera, DateTime.UtcNow, 50);
            Assert.True(host.Close());
            var times = frames.Select(f => f.TimeStamp).ToList();

            // Read-only: the channel on disk is registered and readable, and nothing on disk changes.
            var before = Snapshot(folder.Path);
            var inspected = ArchiveHost.Open(folder.Path, readonlyMode: true);
            Assert.Contains(camera.Id, inspected.Archive.GetChannelToNameMap().Keys);
            Assert.Equal(times, ReadTimes(inspected, camera.Id, times[0]));
            // StopAndWaitThread rather than Close, because Close writes description and config
            // files that the snapshot would catch.
            Assert.True(inspected.Archive.StopAndWaitThread(ArchiveHost.StopTimeoutMs));
            Assert.Equal(before, Snapshot(folder.Path));

            // The archive indexes (.idx) are deleted: the load finds the data file without an index,
            // repairs it and saves a new index, and its frames read again.
            var indexes = Directory.GetFiles(MediaFolder(host), "*.idx", SearchOption.AllDirectories);
            Assert.NotEmpty(indexes);
            foreach (var index in indexes)
                File.Delete(index);

            var repaired = ArchiveHost.Open(folder.Path);
            Assert.Contains(camera.Id, repaired.Archive.GetChannelToNameMap().Keys);
            Assert.NotEmpty(Directory.GetFiles(MediaFolder(host), "*.idx", SearchOption.AllDirectories));
            repaired.Archive.Start();
            Assert.Equal(times, ReadTimes(repaired, camera.Id, times[0]));
            Assert.True(repaired.Close());
        }

        // Register a channel and its thinning plan.
        [Fact]
        public async Task ChannelsAreWrittenOnlyOnceRegisteredWithTheLayersOfTheirPlan()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            Recording.StartWriting(host);

            // Before the channel is registered the archive has no container for it: the write
            // fails (TrySaveFrameToArchive catches it), the stream reports NotEnoughSpace and no
            // reader is made.
            var camera = new CameraStandIn(Guid.NewGuid());
            var early = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            Assert.Equal(ArchvieFrameWriteStatus.NotEnoughSpace, early.TryWriteAsync(new CameraStandIn(camera.Id).NextVideoFrame(DateTime.UtcNow)));
            early.CloseStream();
            Assert.Null(host.Archive.TryCreateNewArchiveMediaReader(VideoOf(camera.Id)));

            // Layer 0 keeps every frame; layer 1 keeps one independent frame a second.
            var plan = new ThinningsPlan();
            plan.AddRule(new ThinningRuleWithDeepnessInfo(ThinningRule.Default, new DeepnessInfo(7, 365)));
            plan.AddRule(new ThinningRuleWithDeepnessInfo(new ThinningRule(true, 1, 1.0), new DeepnessInfo(30, 3650)));
            Assert.True(host.Archive.AddChannelToSave(camera.Id, "Gate", ArchiveChannelType.Main, plan));
            Assert.Equal("Gate", host.Archive.GetChannelToNameMap()[camera.Id]);
            Assert.NotNull(host.Archive.TryCreateNewArchiveMediaReader(VideoOf(camera.Id)));
            // Renames the channel and keeps the same plan.
            host.Archive.AddOrUpdateChannelThinningPlan(camera.Id, "Main gate", ArchiveChannelType.Main, plan);
            Assert.Equal("Main gate", host.Archive.GetChannelToNameMap()[camera.Id]);

            // Registered now, the channel is written, from the thread whose write failed too.
            var start = DateTime.UtcNow;
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            // 75 video frames 40 ms apart, with a sound frame beside each even one: 38 sound
            // frames.
            for (var i = 0; i < 75; i++)
            {
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(camera.NextVideoFrame(start.AddMilliseconds(40 * i))));
                if (i % 2 == 0)
                    Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(camera.NextSoundFrame(start.AddMilliseconds(40 * i))));
            }
            // Waits at most 30 s for the queued frames to be written.
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();

            var layers = host.Archive.GetArchiveInfo().GetArchiveDescriptionInfos()
                .Where(info => info.Description.SrcId == camera.Id)
                .Select(info => (info.Description.ArchiveType, info.Description.MediaType, info.ThinningLayer))
                .OrderBy(layer => layer.MediaType).ThenBy(layer => layer.ThinningLayer).ToList();
            // Both sides are sorted the same way, so the check does not depend on the order
            // GetArchiveDescriptionInfos returns.
            Assert.Equal(new[]
            {
                (ArchiveTypes.Main, MediaTypes.Video, 0),
                (ArchiveTypes.Main, MediaTypes.Video, 1),
                (ArchiveTypes.Main, MediaTypes.Sound, 0)
            }.OrderBy(layer => layer.Item2).ThenBy(layer => layer.Item3), layers);
            Assert.Equal(75, Recording.ReadVideo(host, camera.Id, start).Count);
            Assert.True(host.Close());
        }

        // Run and stop the service loop.
        [Fact]
        public async Task WritingStartsWithTheWorkerAndStoppingDrainsShrinksAndSavesTheDriveConfig()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var id = Guid.NewGuid();
            host.AddChannel(id, "Camera");

            // The channel is registered, but before StartWriting the write still fails.
            var early = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, id);
            Assert.Equal(ArchvieFrameWriteStatus.NotEnoughSpace, early.TryWriteAsync(new CameraStandIn(id).NextVideoFrame(DateTime.UtcNow)));
            early.CloseStream();

            Recording.StartWriting(host);
            var camera = new CameraStandIn(id);
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, id);
            var start = DateTime.UtcNow;
            var times = new List<DateTime>();
            for (var i = 0; i < 100; i++)
            {
                var frame = camera.NextVideoFrame(start.AddMilliseconds(40 * i));
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
                times.Add(frame.TimeStamp);
            }
            // Waits up to 10 s for a data file, so its length while open can be taken.
            await Recording.WaitFor(() => Recording.DataFiles(host, id).Any(), 10000);
            var openLength = Recording.DataFiles(host, id).Sum(f => new FileInfo(f).Length);
            var logicDriveConfig = Path.Combine(host.ArchiveFolder, SysPaths.ArchiveLogicDriveConfigFileName);
            // Deleted so the check below shows that stopping writes it again.
            File.Delete(logicDriveConfig);

            // No wait for the frames and no CloseStream: stopping itself drains and closes.
            host.Archive.Stop();
            Assert.True(host.Archive.StopAndWaitThread(ArchiveHost.StopTimeoutMs));

            Assert.Equal(0, host.Archive.GetCurrentPendingWriteCounters().WritePendingCount);
            Assert.True(File.Exists(logicDriveConfig));
            var closedLength = Recording.DataFiles(host, id).Sum(f => new FileInfo(f).Length);
            // The open file is longer than its data; stopping cuts it down.
            Assert.True(closedLength < openLength, $"closed {closedLength} < open {openLength}");
            // At least 100 frames × 4000 payload bytes = 400,000 bytes.
            Assert.True(closedLength >= 100 * 4000);

            var reopened = ArchiveHost.Open(folder.Path);
            reopened.Archive.Start();
            Assert.Equal(times, ReadTimes(reopened, id, start));
            Assert.True(reopened.Close());
        }

        // Sizes, rates and health.
        [Fact]
        public async Task SizesRatesAndHealthReportWhatWasRecorded()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid(), payloadLength: 40000);
            host.AddChannel(camera.Id, "Yard");
            Recording.StartWriting(host);

            // Frames at 10 a second for a little over the 5 s averaging window of the rates.
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            for (var i = 0; i < 65; i++)
            {
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(camera.NextVideoFrame(DateTime.UtcNow)));
                await Task.Delay(100);
            }
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);

            // Rates go back to 0 some seconds after the last write, so they are read first.
            Assert.InRange(host.Archive.WriteVideoFramesPerSecond(), 5, 15);
            // 10 frames a second of 40,000 bytes is 400,000 B/s. The range allows timing drift and
            // up to 1,000 extra bytes per frame.
            Assert.InRange(host.Archive.WriteBytesPerSecond(), 5 * 40000, 15 * 41000);
            Assert.Equal(0, host.Archive.WriteSoundFramesPerSecond());
            Assert.True(host.Archive.WriteStatisticProvider.GetWriteStatistic(camera.Id, MediaTypes.Video) > 0);
            Assert.Equal(0, host.Archive.WriteStatisticProvider.GetWriteStatistic(camera.Id, MediaTypes.Sound));
            Assert.Equal(ArchiveTypes.Main, host.Archive.GetArchiveWritingDriveTypes());
            Assert.False(host.Archive.IsErrorInFramesSaving);

            Assert.Equal(0, host.Archive.GetCurrentPendingWriteCounters().WritePendingCount);
            // Fixed limits, checked as they stand.
            Assert.Equal(3000, host.Archive.MaxArchivePendingWriteSize.WritePendingCount);
            Assert.Equal(300, host.Archive.MaxArchivePendingWriteSize.WritePendingInMbytes);
            Assert.False(host.Archive.GetCurrentPendingWriteCounters().Greater(host.Archive.MaxArchivePendingWriteSize));
            Assert.False(host.Archive.DuplicateRecordEnabled);
            Assert.Equal("Yard", host.Archive.GetChannelToNameMap()[camera.Id]);

            // Sizes, once the open file is shrunk to its data (65 frames of 40 kB: 2.6 MB).
            stream.CloseStream();
            var channelMb = host.Archive.GetArchiveSizeForChannelInMb(camera.Id);
            // 65 × 40,000 = 2,600,000 bytes, about 2.48 MiB, hence 2 to 3.
            Assert.InRange(channelMb, 2, 3);
            // One channel on one drive, so channel, total and drive sizes are the same.
            Assert.Equal(channelMb, host.Archive.GetTotalArchiveSizeInMb());
            var driveId = LogicDriveConfig(host).ArchiveLogicDriveId;
            Assert.Equal(channelMb, host.Archive.GetArchiveSizeOnDriveInMb(driveId));

            // The state file is read from the working directory of the process.
            var stateFile = SysPaths.ArchiveSystemStateFilePath;
            // Expects no state file in the process's working directory. The finally below removes
            // the one written here, so the next run starts clean too.
            Assert.False(File.Exists(stateFile));
            Assert.Equal(ArchiveSystemState.Undefined, host.Archive.GetArchiveSystemState());
            try
            {
                // The file holds the state as its integer value.
                File.WriteAllText(stateFile, ((int)ArchiveSystemState.Working).ToString());
                Assert.Equal(ArchiveSystemState.Working, host.Archive.GetArchiveSystemState());
            }
            finally
            {
                File.Delete(stateFile);
            }
            Assert.True(host.Close());
        }

        // Delete a camera's recordings.
        [Fact]
        public async Task DeletingACameraRemovesItsFilesIndexesAndCacheAndKeepsTheOthers()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var deleted = new CameraStandIn(Guid.NewGuid());
            var kept = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(deleted.Id, "Deleted");
            host.AddChannel(kept.Id, "Kept");
            Recording.StartWriting(host);
            var start = DateTime.UtcNow;
            var deletedFrames = await Recording.RecordVideo(host, deleted, start, 50);
            // Both cameras are recorded from the same start, so their frames share timestamps.
            var keptFrames = await Recording.RecordVideo(host, kept, start, 50);
            var keptTimes = keptFrames.Select(f => f.TimeStamp).ToList();
            // Checked before the delete, so the empty reads below come from the delete.
            Assert.Equal(50, Recording.ReadVideo(host, deleted.Id, start).Count);
            Assert.NotEmpty(Recording.DataFiles(host, deleted.Id));

            host.Archive.DeleteFilesForCameras(new[] { deleted.Id });

            // StorageContainer.Work empties its delete queue once a minute, deleting each file and
            // then the folders it leaves empty.
            await Recording.WaitFor(() => !Directory.Exists(Path.Combine(MediaFolder(host), deleted.Id.ToString("N"))), 75000);
            Assert.Empty(Recording.ReadVideo(host, deleted.Id, start));
            Assert.DoesNotContain(host.Archive.GetArchiveInfo().GetArchiveDescriptionInfos(), info => info.Description.SrcId == deleted.Id);
            Assert.Equal(0, host.Archive.GetArchiveSizeForChannelInMb(deleted.Id));
            Assert.Equal(keptTimes, ReadTimes(host, kept.Id, start));
            Assert.True(host.Close());

            // The next load finds nothing of the deleted camera in the indexes either.
            var reopened = ArchiveHost.Open(folder.Path);
            reopened.Archive.Start();
            Assert.DoesNotContain(reopened.Archive.GetArchiveInfo().GetArchiveDescriptionInfos(), info => info.Description.SrcId == deleted.Id);
            // ReadVideo can give null here, so null counts as empty.
            Assert.Empty(Recording.ReadVideo(reopened, deleted.Id, start) ?? new List<RawFrameWithDependencies>());
            Assert.Equal(keptTimes, ReadTimes(reopened, kept.Id, start));
            Assert.True(reopened.Close());
            Assert.Equal(50, deletedFrames.Count);
        }

        // Close a camera's open file.
        [Fact]
        public async Task ShrinkingACamerasFileCutsItToItsDataAndKeepsItsFramesReadable()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var camera = new CameraStandIn(Guid.NewGuid());
            host.AddChannel(camera.Id, "Camera");
            Recording.StartWriting(host);

            var start = DateTime.UtcNow;
            var stream = host.Archive.CreateFramesWriterStream(ArchiveTypes.Main, camera.Id);
            var times = new List<DateTime>();
            for (var i = 0; i < 50; i++)
            {
                var frame = camera.NextVideoFrame(start.AddMilliseconds(40 * i));
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
                times.Add(frame.TimeStamp);
            }
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            // All 50 frames are in one file, still open at full length.
            var openFile = Assert.Single(Recording.DataFiles(host, camera.Id));
            var openLength = new FileInfo(openFile).Length;

            host.Archive.ShrinkAndCloseFileForCamera(camera.Id);

            var shrunkLength = new FileInfo(openFile).Length;
            Assert.True(shrunkLength < openLength, $"shrunk {shrunkLength} < open {openLength}");
            // At least 50 frames × 4000 payload bytes = 200,000 bytes.
            Assert.True(shrunkLength >= 50 * 4000);
            Assert.Equal(times, ReadTimes(host, camera.Id, start));

            // The closed file is only read from now on: the next frames go to a new file.
            for (var i = 50; i < 75; i++)
            {
                var frame = camera.NextVideoFrame(start.AddMilliseconds(40 * i));
                Assert.Equal(ArchvieFrameWriteStatus.Ok, stream.TryWriteAsync(frame));
                times.Add(frame.TimeStamp);
            }
            await stream.WaitWritingLastFrameAsync(new CancellationTokenSource(30000).Token);
            stream.CloseStream();
            Assert.Equal(2, Recording.DataFiles(host, camera.Id).Count);
            // The shrunk file is not written again.
            Assert.Equal(shrunkLength, new FileInfo(openFile).Length);
            Assert.Equal(times, ReadTimes(host, camera.Id, start));
            Assert.True(host.Close());
        }

        // Save metadata.
        [Fact]
        public async Task DescriptionsAndConfigsAreSavedAndTheNextLoadReadsThem()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var recorded = new CameraStandIn(Guid.NewGuid());
            var described = Guid.NewGuid();
            var plan = ThinningsPlan.GetThinningsPlanForChannel(new SecChannel());
            // A second, thinned layer is added on top of the default plan.
            plan.AddRule(new ThinningRuleWithDeepnessInfo(new ThinningRule(true, 1, 1.0), new DeepnessInfo(30, 3650)));
            host.Archive.AddChannelToSave(recorded.Id, "Front door", ArchiveChannelType.Main, plan);
            host.AddChannel(described, "Back door");
            Recording.StartWriting(host);
            var start = DateTime.UtcNow;
            var frames = await Recording.RecordVideo(host, recorded, start, 50);

            host.Archive.UpdateDescriptionsFiles();
            var descriptions = Assert.Single(Directory.GetFiles(MediaFolder(host), "*.dsc"));
            var descriptionBytes = File.ReadAllBytes(descriptions);
            // Names are searched for as UTF-16 bytes (Encoding.Unicode).
            Assert.True(Contains(descriptionBytes, Encoding.Unicode.GetBytes("Front door")));
            Assert.True(Contains(descriptionBytes, Encoding.Unicode.GetBytes("Back door")));

            // Changed before saving, so the reload below must carry this value.
            host.Archive.ArchiveConfig.DelayLogTimeoutMs = 4321;
            Assert.True(host.Archive.SerializeConfigs());
            var configPath = Path.Combine(folder.Path, SysPaths.ArchiveCommonConfigFileName);
            Assert.Equal(4321, ArchiveConfig.Deserialize(configPath, configPath).DelayLogTimeoutMs);
            var logicDrive = LogicDriveConfig(host);
            Assert.True(host.Close());

            // Read after Close, from the file that Close saved.
            var savedDrive = LogicDriveConfig(host);
            Assert.Equal(logicDrive.ArchiveLogicDriveId, savedDrive.ArchiveLogicDriveId);
            Assert.Equal(host.Config.ArchiveId, savedDrive.ArchiveId);
            Assert.Equal(LocalArchive.RingId, savedDrive.RingId);
            Assert.Equal(host.ArchiveFolder, savedDrive.ArchiveBaseDirectory);

            // The next load reads the config and the descriptions: the channel that has no files
            // keeps the name the .dsc gave it (channels with files are registered anew on load).
            var reopened = ArchiveHost.Open(folder.Path);
            Assert.Equal(host.Config.ArchiveId, reopened.Config.ArchiveId);
            Assert.Equal(4321, reopened.Config.DelayLogTimeoutMs);
            var names = reopened.Archive.GetChannelToNameMap();
            Assert.Equal("Back door", names[described]);
            Assert.Contains(recorded.Id, names.Keys);

            // Registered again as the start does, with one layer, the channel records on: the
            // thinned layer read back from disk adds no second copy of the frames to layer 0.
            reopened.AddChannel(recorded.Id, "Front door");
            Recording.StartWriting(reopened);
            var more = await Recording.RecordVideo(reopened, new CameraStandIn(recorded.Id), start.AddSeconds(10), 50);
            Assert.Equal(frames.Concat(more).Select(f => f.TimeStamp), ReadTimes(reopened, recorded.Id, start));
            Assert.True(reopened.Close());

            // The replication config has no caller in the archive; it saves and loads on its own.
            var replicationPath = Path.Combine(folder.Path, SysPaths.ArchiveReplicationFileName);
            // A fixed UTC time, so the round trip can be compared exactly, kind included.
            var launched = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var replication = new ArchiveReplicationConfig
            {
                ArchiveId = host.Config.ArchiveId, IsEnableManualReplication = true, LastReplicationLaunchTime = launched
            };
            Assert.True(replication.Serialize(replicationPath));
            var loaded = ArchiveReplicationConfig.Deserialize(replicationPath);
            Assert.Equal(host.Config.ArchiveId, loaded.ArchiveId);
            Assert.True(loaded.IsEnableManualReplication);
            Assert.Equal(launched, loaded.LastReplicationLaunchTime);
        }

        #region Helpers

        /// <summary>
        /// Timestamps of the channel's video frames read from fromUtc on.
        /// </summary>
        private static List<DateTime> ReadTimes(ArchiveHost host, Guid channelId, DateTime fromUtc) =>
            Recording.ReadVideo(host, channelId, fromUtc).Select(f => f.Chunk.TimeStamp).ToList();

        private static MediaDescription VideoOf(Guid channelId) =>
            new MediaDescription(ArchiveTypes.Main, MediaTypes.Video, channelId);

        /// <summary>
        /// Media files of the archive folder's ring.
        /// </summary>
        private static string MediaFolder(ArchiveHost host) => Path.Combine(host.ArchiveFolder, ArchiveRing.MediaPath);

        private static ArchiveLogicDriveConfig LogicDriveConfig(ArchiveHost host)
        {
            var path = Path.Combine(host.ArchiveFolder, SysPaths.ArchiveLogicDriveConfigFileName);
            return ArchiveLogicDriveConfig.Deserialize(path, path);
        }

        /// <summary>
        /// Every file and folder under the path with its length, write time and content hash.
        /// </summary>
        private static List<string> Snapshot(string path) =>
            Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Order().Select(entry =>
                Directory.Exists(entry)
                    ? entry + "/"
                    : $"{entry} {new FileInfo(entry).Length} {File.GetLastWriteTimeUtc(entry):O} " +
                      Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(entry)))).ToList();

        /// <summary>
        /// True when part occurs anywhere in bytes.
        /// </summary>
        private static bool Contains(byte[] bytes, byte[] part) =>
            bytes.AsSpan().IndexOf(part) >= 0;

        #endregion
    }
}
