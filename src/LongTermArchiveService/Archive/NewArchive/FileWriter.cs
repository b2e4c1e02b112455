/*
 * Stream-backed FileWriterBase. Chunk bytes go to an IWriteStream, and the stream position after
 * each write becomes the next write offset. A write fits only if it ends within the current stream
 * length. ShrinkFile truncates the stream and records the new length in the file record.
 */
using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    class FileWriter : FileWriterBase
    {
        private readonly IWriteStream _writerStream;
        public FileWriter(FileWithPtr file, IWriteStream writerStream, IBytesMemoryManager bytesMemoryManager,
            IFilesKeeper filesKeeper)
            : base(file, bytesMemoryManager, filesKeeper)
        {
            if (writerStream == null)
            {
                throw new ArgumentNullException(nameof(writerStream));
            }

            _writerStream = writerStream;
        }

        /// <summary>
        /// Disposing only closes the file for writing, which also disposes the stream.
        /// </summary>
        public override void Dispose()
        {
            CloseFileForWriting();
        }

        protected IWriteStream WriterStream => _writerStream;

        protected override void CloseFileForWriting()
        {
            // The base class syncs file links before the stream is disposed.
            base.CloseFileForWriting();
            WriterStream.Dispose();
        }

        protected override long WriteMediaHeaderAndPayload(byte[] headerAndPayloadBytes, int offset, int count)
        {
            _writerStream.Write(headerAndPayloadBytes, offset, count);
            return _writerStream.Position;
        }

        protected override long WriteStartFileHeader(byte[] startBytes)
        {
            _writerStream.Write(startBytes, 0, startBytes.Length);
            return _writerStream.Position;
        }

        public override void ShrinkFile(out long shrinkedBytes)
        {
            var lengthBeforeShrink = WriterStream.Length;
            // The write position is passed to FileShrinkUtils.Scale with 524288 (512 KiB). The
            // result becomes both the new stream length and the FileLength stored in the file
            // header.
            var scaledLength = FileShrinkUtils.Scale(_writerStream.Position, 524288L);
            WriterStream.SetLength(scaledLength);
            // Reports how many bytes the truncation released.
            shrinkedBytes = lengthBeforeShrink - scaledLength;
            var file = File.GetFile(FileWithPtr.IntPtr);
            var fileHeader = file.FileHeader;
            var modifiedFileHeader = new FileHeader(fileHeader.FirstSaved, fileHeader.LastSaved, scaledLength, fileHeader.PrevFileId, fileHeader.NextFileId, fileHeader.DeepnessInfo);
            File.ModifyFile(FileWithPtr.IntPtr, file.FileInitializer, file.FileStatus, modifiedFileHeader);
        }

        protected override bool HasSpaceToWriteBytes(int bytesCount)
        {
            // Example: at position 1,000,000 in a 1,048,576-byte stream, a 48,576-byte write fits
            // exactly, and one more byte does not.
            return bytesCount + WriterStream.Position <= WriterStream.Length;
        }
    }
}
