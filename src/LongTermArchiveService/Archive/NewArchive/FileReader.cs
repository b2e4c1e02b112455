/*
 * Reads media chunks from one archive file through a single read stream, where each chunk is a
 * fixed-length header followed by a payload. FileReaderBase drives searching and sequential
 * reading, and calls ReadHeader and ReadData here with file positions. GetFileLinks supplies and
 * caches the file's link table. Each seek and read on the stream is done while holding a slot from
 * the concurrent read limiter. A payload that begins with a hard-link header is replaced by bytes
 * read from the referenced file through DriveManagers. The property, the links and Dispose lock
 * the ObjLocker shared with the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FileReader : FileReaderBase
    {
        /// <summary>
        /// Cached link table, filled on the first GetFileLinks call and cleared on Dispose.
        /// </summary>
        FileLinks _useLinks;
        ILinksLoader _linksLoader;

        private readonly IReadStream _readStream;
        private readonly FileWithPtr _fileWithPtr;
        private readonly IConcurentReadLimiter _concurentReadLimiter;

        public override FileWithPtr FileWithPtr
        {
            get
            {
                lock (ObjLocker)
                {
                    if (Disposed)
                        throw new ObjectDisposedException("FileReader");

                    return _fileWithPtr;
                }
            }
        }

        public override FileLinks GetFileLinks()
        {
            lock (ObjLocker)
            {
                if (Disposed)
                    throw new ObjectDisposedException("FileReader");

                if (_useLinks != null)
                    return _useLinks;

                var intPtr = _fileWithPtr.IntPtr;
                var fileLinks = FilesKeeper.TryGetFileLinks(intPtr);
                // Links come from the files keeper first and from the loader second; if both give
                // null, an empty table is used so callers can enumerate it without null checks,
                // and caching it stops the loader being asked again.
                _useLinks = fileLinks ?? _linksLoader.LoadFileLinks(_fileWithPtr);
                _useLinks = _useLinks ?? new FileLinks(new TimePositionPair[] { }, new RecordFragmentInternal[] { });

                return _useLinks;
            }
        }

        public FileReader(IReadStream readStream, FileWithPtr fileWithPtr, ILinksLoader linksLoader, IConcurentReadLimiter concurentReadLimiter, IFilesKeeper filesKeeper, Dictionary<Guid, DriveManager> driveManagers)
            : base(filesKeeper, driveManagers)
        {
            _readStream = readStream;
            _fileWithPtr = fileWithPtr;
            _linksLoader = linksLoader;
            _concurentReadLimiter = concurentReadLimiter;
        }

        protected override FileMediaChunkHeader ReadHeader(long filePosition)
        {
            var chunkHeader = new FileMediaChunkHeader(filePosition);
            byte[] buf;
            // The limiter slot spans both the seek and the read, so another reader cannot move the
            // position between them; parsing happens after the slot is released.
            using (_concurentReadLimiter.Take())
            {
                _readStream.Position = filePosition;
                buf = _readStream.Read(FileMediaChunkHeader.ToBytesLength);
            }

            chunkHeader.FromBytes(buf, 0);

            // The stored position must equal the offset the header was read from, and the stored
            // header length must match the fixed length; a mismatch means the offset did not point
            // at a chunk start.
            if (chunkHeader.CurFilePosition != filePosition ||
                chunkHeader.HeaderTotalLength != FileMediaChunkHeader.ToBytesLength)
            {
                throw new ArchiveInternalException("The title of data did not pass validation");
            }

            return chunkHeader;
        }

        protected override FileMediaReadChunk ReadData(long filePosition)
        {
            var chunkHeader = new FileMediaChunkHeader(filePosition);
            byte[] buf;
            MediaChunk mediaChunk;
            using (_concurentReadLimiter.Take())
            {
                _readStream.Position = filePosition;
                var headerBytes = _readStream.Read(FileMediaChunkHeader.ToBytesLength);
                chunkHeader.FromBytes(headerBytes, 0);
                if (chunkHeader.CurFilePosition != filePosition ||
                    chunkHeader.HeaderTotalLength != FileMediaChunkHeader.ToBytesLength)
                {
                    throw new ArchiveInternalException("The title of data did not pass validation");
                }

                // The payload starts directly after the header, and PayloadLength bytes are read.
                _readStream.Position = chunkHeader.CurFilePosition + chunkHeader.HeaderTotalLength;
                buf = _readStream.Read(chunkHeader.PayloadLength);
            }

            mediaChunk = MediaChunk.FromBytes(buf);
            // The payload is a redirect to a chunk stored in another file, so its bytes are
            // fetched from there and the first chunk is disposed.
            if (HardLink.IsBytesStartsWithHardLinkHeader(mediaChunk.Payload))
            {
                BytesConvertingUtils.FromBytes(mediaChunk.Payload.Buffer, mediaChunk.Payload.Offset, out HardLink hardLink);

                using (var stream = DriveManagers[hardLink.File.DriveId].StorageDrive.CreateReadStream(hardLink.File))
                {
                    // The code treats hardLink.Length as header plus payload: it skips the target
                    // chunk's header and reads the remaining Length minus header bytes.
                    stream.Position = hardLink.Position + FileMediaChunkHeader.ToBytesLength;
                    buf = stream.Read((int)hardLink.Length - FileMediaChunkHeader.ToBytesLength);
                }
                mediaChunk.Dispose();
                mediaChunk = MediaChunk.FromBytes(buf);
            }
            // Timing and dependency count come from this file's header, not from the payload, even
            // when the bytes came through a hard link.
            mediaChunk.Description = FileWithPtr.File.FileInitializer.Description.MediaDescription;
            mediaChunk.FrameInfo.PayloadTimeUtc = chunkHeader.PayloadTimeUtc;
            mediaChunk.FrameInfo.DependenciesCount = chunkHeader.PayloadDependenciesCount;
            
            var mediaChunkInternal = new MediaChunkInternal(mediaChunk) { SequenceNumber = chunkHeader.SequenceNumber };

            return new FileMediaReadChunk
            {
                ChunkHeader = chunkHeader,
                MediaChunk = mediaChunkInternal
            };
        }

        /// <summary>
        /// A second call returns early; the base Dispose then disposes any continuous reader and
        /// sets Disposed.
        /// </summary>
        public override void Dispose()
        {
            lock (ObjLocker)
            {
                if (Disposed)
                    return;

                _useLinks = null;
                _linksLoader = null;
                _readStream.Dispose();

                base.Dispose();
            }
        }
    }
}
