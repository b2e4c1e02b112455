/*
 * Base for writers that append media chunks to one archive file and keep its record and index
 * current. All work in Write runs under one lock. The first call writes the serialized file
 * header. Each chunk is then serialized with its own position and the previous chunk's position,
 * checked against the remaining space, and written. Its start position and time go to
 * FileLinksUpdater. The updated header is written to the file record on every chunk, but links are
 * pushed to the files keeper only about once per second, when the file is full, or on close.
 */
using System;
using LongTermArchiveService.Archive.Util;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    abstract class FileWriterBase : IFileWriter, IDisposable
    {
        protected readonly IFilesKeeper FilesKeeper;
        private readonly object _objLocker = new object();
        private bool _finishedWriting;
        /// <summary>
        /// Start position of the last written chunk. It stays -1 until the first chunk is written
        /// and is embedded in the next chunk's header.
        /// </summary>
        private long _prevPosition = -1;
        /// <summary>
        /// Next write offset; 0 means the file header has not been written yet.
        /// </summary>
        private long _position;
        private DateTime _lastWriteTimeUtc = DateTime.MinValue;
        private readonly FileWithPtr _fileWithPtr;
        private readonly FileLinksUpdater _fileLinksUpdater;
        private readonly IBytesMemoryManager _bytesMemoryManager;
        private int _synchronizeFileLinksLastTicks;
        private const int SynchronizationIntervalMs = 1000;
        /// <summary>
        /// True when the links last pushed to the files keeper match FileLinksUpdater. Each
        /// successful write clears it.
        /// </summary>
        private bool _isSynchronizedFileLinks;


        public abstract void ShrinkFile(out long shrinkedBytes);

        protected abstract bool HasSpaceToWriteBytes(int bytesCount);

        public FileWithPtr FileWithPtr => _fileWithPtr;

        public bool FinishedWriting => _finishedWriting;

        protected FileWriterBase(FileWithPtr fileWithPtr, IBytesMemoryManager bytesMemoryManager, IFilesKeeper filesKeeper)
        {
            _fileLinksUpdater = new FileLinksUpdater(fileWithPtr.File.FileHeader);
            _fileWithPtr = fileWithPtr;
            _bytesMemoryManager = bytesMemoryManager;
            FilesKeeper = filesKeeper;
        }

        public WritingResult Write(MediaChunkInternal mediaChunk)
        {
            lock (_objLocker)
            {
                var chunk = mediaChunk.Chunk;
                var frameInfo = chunk.FrameInfo;
                _lastWriteTimeUtc = DateTime.UtcNow;

                // Checked before anything is written: a frame more than 20 minutes away from the
                // last saved time, in either direction, is rejected. Example: last saved at 10:00
                // and a frame at 10:25 gives AbnormalTimeOffset.
                if (_position > 0 && Math.Abs((frameInfo.PayloadTimeUtc - _fileLinksUpdater.FileHeader.LastSaved.TimeUtc).TotalMinutes) > 20)
                {
                    SynchronizeFileLinks();
                    return new WritingResult(WritingStatuses.AbnormalTimeOffset);
                }

                // Once the file ran out of space, every later write is refused without touching
                // the stream.
                if (_finishedWriting)
                {
                    return new WritingResult(WritingStatuses.FileAlreadyClosedForWriting);
                }

                var payloadTimeUtc = frameInfo.PayloadTimeUtc;

                if (_position == 0) //начало файла
                {
                    byte[] startFileBytes = GetStartFileBytes();
                    _position = WriteStartFileHeader(startFileBytes);
                }
                var delayLog = new DelayLog(1500);

                delayLog.Start("");
                using IReferencedBytes headerAndPayloadBytes = MediaHeaderUtils.GetMediaHeaderAndPayloadBytes(mediaChunk, _position, _prevPosition, _bytesMemoryManager);
                delayLog.Stop($"MediaHeaderUtils.GetMediaHeaderAndPayloadBytes");

                delayLog.Start("");
                // Space is checked for the whole serialized chunk. If it does not fit, the file is
                // marked finished, links are synced, and the file is closed. The chunk is not
                // written, so the caller must place it in another file.
                var hasSpaceToWriteBytes = HasSpaceToWriteBytes(headerAndPayloadBytes.Length);
                delayLog.Stop($"HasSpaceToWriteBytes ");

                if (!hasSpaceToWriteBytes)
                {
                    _finishedWriting = true;
                    SynchronizeFileLinks();
                    delayLog.Start("");
                    CloseFileForWriting();
                    delayLog.Stop($"CloseFileForWriting()");
                    return new WritingResult(WritingStatuses.FileAlreadyClosedForWriting);
                }
                
                // The HardLink records where this chunk starts and how long it is, so other layers
                // can reference it.
                var hardLink = new HardLink(_position, headerAndPayloadBytes.Length, _fileWithPtr.File.FileInitializer);
                var chunkPreviousPosition = _position;
                delayLog.Start("");
                _position = WriteMediaHeaderAndPayload(headerAndPayloadBytes.Buffer, headerAndPayloadBytes.Offset, headerAndPayloadBytes.Length);
                delayLog.Stop($"WriteMediaHeaderAndPayload");
                
                // Advanced only after a successful write, so the next chunk's header points back
                // to this one.
                _prevPosition = chunkPreviousPosition;

                delayLog.Start("");
                // The updater gets this chunk's start position, not the new end position.
                _fileLinksUpdater.Update(chunk.IsDependent, payloadTimeUtc, _prevPosition);
                _isSynchronizedFileLinks = false;
                // Throttled by DateTimeUtils.IsTimeOverRef with the shared tick stamp and a 1000
                // ms interval. Between syncs the files keeper can hold links up to about a second
                // old.
                if (DateTimeUtils.IsTimeOverRef(ref _synchronizeFileLinksLastTicks, SynchronizationIntervalMs))
                {
                    SynchronizeFileLinks();
                }
                // The header in the file record is replaced after every chunk, keeping the file
                // status and initializer.
                var file = File.GetFile(_fileWithPtr.IntPtr);
                File.ModifyFile(_fileWithPtr.IntPtr, file.FileInitializer, file.FileStatus, _fileLinksUpdater.FileHeader);
                delayLog.Stop($"_fileLinksUpdater.Update");
                    return new WritingResult(WritingStatuses.Success, hardLink);
            }
        }

        private void SynchronizeFileLinks()
        {
            _isSynchronizedFileLinks = true;
            FilesKeeper.SetFileLinks(_fileWithPtr.IntPtr, new FileLinks(_fileLinksUpdater.IndependentLinks, _fileLinksUpdater.Fragments));
        }

        /// <summary>
        /// False until something has been written. After that, true once 120000 ms (2 minutes) pass
        /// without a Write call.
        /// </summary>
        public bool ShouldClose() => _lastWriteTimeUtc != DateTime.MinValue 
                                     && DateTimeUtils.IsTimeOver(DateTime.UtcNow, _lastWriteTimeUtc, 120000, true);

        protected virtual void CloseFileForWriting()
        {
            lock (_objLocker)
            {
                // Skips the push if nothing was written since the last sync, for example right
                // after a full-file close.
                if (_isSynchronizedFileLinks)
                {
                    return;
                }
                SynchronizeFileLinks();
            }
        }

        private byte[] GetStartFileBytes()
        {
            // The first bytes of a file are the header as it stands before any chunk is written.
            var headerBytes = new byte[_fileLinksUpdater.FileHeader.ToBytesLength];
            BytesConvertingUtils.ToBytes(_fileLinksUpdater.FileHeader, headerBytes, 0);
            return headerBytes;
        }

        protected abstract long WriteMediaHeaderAndPayload(byte[] headerAndPayloadBytes, int offset, int count);

        protected abstract long WriteStartFileHeader(byte[] startBytes);

        public abstract void Dispose();
    }
}
