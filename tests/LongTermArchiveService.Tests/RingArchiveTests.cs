using LongTermArchiveService.Archive;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.ReusableStorages;
using LongTermArchiveService.Stubs;
using Xunit;

namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// The old-format ("ring") archive under the archive folder's logic drive, and the replication
    /// reserve on that drive, through LocalArchive as ArchiveHost builds it.
    /// </summary>
    public class RingArchiveTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void OldFormatFilesAreCreatedCheckedUpgradedAndLoadedByTheNextArchive()
        {
            using var folder = new TempFolder();
            var camera = new CameraStandIn(Guid.NewGuid(), groupLength: 10, payloadLength: 300);
            var host = ArchiveHost.Open(folder.Path);
            var drive = host.Archive.filesInfoRepository.GetLogicDrives().Single();

            // The file length new files get follows the usable space, here capped at 3 GiB.
            drive.MaxArchiveSize = 3L << 30;
            host.Archive.UpdateFilesLength();
            Assert.Equal(512L << 20, drive.FileLength);

            var recorded = OldFormat.NewFile(host);
            Assert.Equal(512L << 20, recorded.FileLength);
            var frames = OldFormat.Write(camera, 5, recorded);
            recorded.FileHeader.Version = 1.0;
            Assert.True(recorded.WriteFileHeader(true));
            var empty = OldFormat.NewFile(host);
            var damagedPath = Path.Combine(OldFormat.FilesFolder(host), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(damagedPath, new byte[4096]);

            // Files used within the interval stay open until the check is forced (handles seen on
            // Linux).
            host.Archive.CheckForOldFiles(false);
            Assert.NotEqual(0, OpenHandles(OldFormat.PathOf(host, empty)));
            host.Archive.CheckForOldFiles(true);
            Assert.True(OpenHandles(OldFormat.PathOf(host, empty)) <= 0);
            host.Archive.Start();
            Assert.True(host.Close());

            var emptyPath = OldFormat.PathOf(host, empty);
            Assert.Equal(ArchiveFile.FileHeaderMarkerBytes.Concat(empty.Id.ToByteArray()), File.ReadAllBytes(emptyPath).Take(32));
            File.Delete(emptyPath + ".hdr");

            // The next archive loads the file with frames and upgrades its header; the empty and the
            // damaged files are left out.
            var next = ArchiveHost.Open(folder.Path);
            var repository = next.Archive.filesInfoRepository;
            var loaded = repository.GetFiles(LocalArchive.RingId).Single();
            Assert.Equal(recorded.Id, loaded.Id);
            Assert.Equal(ArchiveFileHeader.FileVersion, loaded.FileHeader.Version);
            Assert.Equal(ArchiveFileHeader.FileVersion, ReadHeader(OldFormat.PathOf(next, loaded) + ".hdr").Version);
            var driveConfig = repository.GetLogicDrives().Single().archiveLogicDriveConfig;
            Assert.NotEqual(Guid.Empty, driveConfig.CurId);
            Assert.Equal(driveConfig.CurId, loaded.FileHeader.DbId);
            Assert.Equal(frames.Last().TimeStamp, repository.GetLastSavedTime(camera.Id, FrameTypes.Picture));

            // An existing file added by hand gets its header from the copy, which is written back
            // as the primary; a damaged file is refused.
            var driveId = driveConfig.ArchiveLogicDriveId;
            Assert.True(next.Archive.AddArchiveHddFile(Path.GetFileName(emptyPath), empty.Id, LocalArchive.RingId, driveId,
                false, false, null, null));
            Assert.Equal(empty.Id, repository.GetFile(empty.Id).FileHeader.FileId);
            Assert.Equal(File.ReadAllBytes(emptyPath + ".copy.hdr"), File.ReadAllBytes(emptyPath + ".hdr"));
            var damagedId = Guid.Parse(Path.GetFileName(damagedPath));
            Assert.False(next.Archive.AddArchiveHddFile(Path.GetFileName(damagedPath), damagedId, LocalArchive.RingId, driveId,
                false, false, null, null));
            Assert.Null(repository.GetFile(damagedId));
            Assert.True(File.Exists(damagedPath));
            next.Archive.Start();
            Assert.True(next.Close());
        }

        [Fact]
        public void OldFormatFramesAreReadFromTheLinksTheRepositoryGives()
        {
            using var folder = new TempFolder();
            var camera = new CameraStandIn(Guid.NewGuid(), groupLength: 10, payloadLength: 300);
            var writer = ArchiveHost.Open(folder.Path);
            var frames = OldFormat.Write(camera, 15, OldFormat.NewFile(writer), OldFormat.NewFile(writer));
            writer.Archive.Start();
            Assert.True(writer.Close());

            var host = ArchiveHost.Open(folder.Path);
            var archive = host.Archive;
            var repository = archive.filesInfoRepository;

            // Backward from the last saved position: every frame of both files, in time order.
            var last = repository.GetLastSavedArchivePos(camera.Id, FrameTypes.Picture);
            var lastLink = new FrameLink(camera.Id, frames.Last().TimeStamp, last.ToByteArray());
            Assert.Equal(30, archive.LoadFrames(lastLink, 0, 30, false, false, 1, false, out var all, out var links));
            Assert.Equal(Ids(frames), Ids(all));
            Assert.True(frames[29].UndecodedRefData.IsBytesEquals(all[29].UndecodedRefData));

            // Forward from the first frame of the file nearest to a time, 10 frames on: on into the
            // second file.
            var nearest = repository.FindFileNearestByTime(LocalArchive.RingId, camera.Id, frames[5].TimeStamp, true, FrameTypes.Picture);
            var first = nearest.FileHeader.GetFirstFrameLink(camera.Id, nearest.Id);
            Assert.Equal(10, archive.LoadFrames(first, 10, 10, true, false, 1, false, out var forward, out _));
            Assert.Equal(Ids(frames.Skip(10).Take(10)), Ids(forward));

            // Only independent frames: the dependent ones between are skipped.
            Assert.Equal(3, archive.LoadFrames(first, 0, 3, true, true, 1, true, out var independent, out _));
            Assert.Equal(new[] { 0, 10, 20 }, independent.Select(f => f.Id.Number));

            // A dependent frame comes with the frames it depends on, reading either way.
            Assert.Equal(8, archive.LoadFramesWithDepends(links[15], 0, 3, true, null, null, false, out var pos, out var withDepends, out _));
            Assert.Equal(5, pos);
            Assert.Equal(Ids(frames.Skip(10).Take(8)), Ids(withDepends));
            Assert.Equal(8, archive.LoadFramesWithDepends(links[17], 0, 3, false, null, null, false, out pos, out withDepends, out _));
            Assert.Equal(7, pos);
            Assert.Equal(Ids(frames.Skip(10).Take(8)), Ids(withDepends));

            var header = archive.GetArchiveDataHeader(new ArchivePos(links[15].physicLink));
            Assert.Equal(frames[14].Id, archive.GetArchiveDataHeader(header.PrevArchivePos).frameId);
            Assert.Equal(frames[16].Id, archive.GetArchiveData(header.NextArchivePos).frame.Id);
            archive.Start();
            Assert.True(host.Close());
        }

        [Fact]
        public void ReplicationIsReservedOnALogicDriveWithTheSpace()
        {
            using var folder = new TempFolder();
            var host = ArchiveHost.Open(folder.Path);
            var drive = host.Archive.filesInfoRepository.GetLogicDrives().Single();

            Assert.True(host.Archive.MarkAsReplication(10, out var replicationFolder, out var availableMb));
            Assert.Equal(Path.Combine(host.ArchiveFolder, "replication"), replicationFolder);
            Assert.Equal(10, availableMb);
            Assert.Equal(10L << 20, drive.MinFreeSizeForReplication);
            Assert.Equal(replicationFolder, drive.ReplicationFolder);

            var moreThanTheDrive = new ArchiveDrivesService().GetDriveInfoFromPath(host.ArchiveFolder).TotalSize / (1 << 20) + 1;
            Assert.False(host.Archive.MarkAsReplication(moreThanTheDrive, out replicationFolder, out _));
            Assert.Equal(string.Empty, replicationFolder);
            host.Archive.Start();
            Assert.True(host.Close());
        }

        private static IEnumerable<FrameId> Ids(IEnumerable<RawFrameWrapper> frames) => frames.Select(f => f.Id);

        private static ArchiveFileHeader ReadHeader(string path) =>
            SerializationHelper.Deserialize<ArchiveFileHeader>(File.ReadAllBytes(path));

        /// <summary>
        /// Handles this process holds on the file (Linux); -1 where that cannot be seen.
        /// </summary>
        private static int OpenHandles(string path)
        {
            if (!Directory.Exists("/proc/self/fd"))
                return -1;
            return Directory.GetFiles("/proc/self/fd").Count(fd =>
            {
                try { return new FileInfo(fd).LinkTarget == path; }
                catch (IOException) { return false; }
            });
        }

        /// <summary>
        /// Makes old-format data the way its writer did, since the service no longer writes it.
        /// </summary>
        private static class OldFormat
        {
            public static string FilesFolder(ArchiveHost host) => Path.Combine(host.ArchiveFolder, ArchiveRing.filePath);

            public static string PathOf(ArchiveHost host, ArchiveFile file) =>
                Path.Combine(FilesFolder(host), ArchiveFile.GetFileNameByGuid(file.Id));

            public static ArchiveFile NewFile(ArchiveHost host)
            {
                var id = Guid.NewGuid();
                var driveId = host.Archive.filesInfoRepository.GetLogicDrives().Single().archiveLogicDriveConfig.ArchiveLogicDriveId;
                Assert.True(host.Archive.AddArchiveHddFile(ArchiveFile.GetFileNameByGuid(id), id, LocalArchive.RingId, driveId,
                    true, false, null, null));
                return host.Archive.filesInfoRepository.GetFile(id);
            }

            /// <summary>
            /// Writes framesPerFile video frames of the camera into each file in turn, each record
            /// linked back to the one before it and that one rewritten to link forward; each file's
            /// header takes its frames and is saved.
            /// </summary>
            public static List<RawFrameWrapper> Write(CameraStandIn camera, int framesPerFile, params ArchiveFile[] files)
            {
                var decoding = new FrameDecodingService();
                var frames = new List<RawFrameWrapper>();
                (ArchiveFile File, ArchivePos Pos, ArchiveDataHeader Header) prev = default;
                foreach (var file in files)
                {
                    for (var i = 0; i < framesPerFile; i++)
                    {
                        var frame = camera.NextVideoFrame(Start.AddMilliseconds(40 * frames.Count));
                        var data = new ArchiveData(decoding);
                        data.FillFromFrame(frame, camera.Id);
                        data.header.PrevArchivePos = prev.Pos;
                        var pos = file.WriteArchiveData(data);
                        Assert.NotNull(pos);
                        if (prev.Header != null)
                        {
                            prev.Header.NextArchivePos = pos;
                            Assert.True(prev.File.WriteRawData(prev.Pos.FilePos, prev.Header.ToByteArray().Data));
                        }
                        file.FileHeader.UpdateHeaderInfo(camera.Id, frame.Id, pos.FilePos, frame.TimeStamp,
                            frame.DependenciesCount == 0, "Camera", FrameTypes.Picture, ArchiveChannelType.Main);
                        prev = (file, pos, data.header);
                        frames.Add(frame);
                    }
                    Assert.True(file.WriteFileHeader(true));
                }
                return frames;
            }
        }
    }
}
