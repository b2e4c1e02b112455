/*
 * Stores one archive file on a local disk as a data file plus two side files, name.hdr and
 * name.copy.hdr, which hold the same serialized ArchiveFileHeader. The static GetArchiveFileInfo
 * probes an existing data file by a full path: it prefers the side files and falls back to the
 * signature and header embedded in the data file, then copies that header out to both side files.
 * Instances open separate read and write FileStreams on demand, reuse them while
 * IsOpenedForReading or IsOpenedForWriting is set, and record the tick count of each open in
 * inherited fields. Header reads, header writes and shrinking run under the shared writeLocker.
 * The write stream is positioned from FileHeader.FilePosition when it opens, so FileHeader must be
 * set before the first write. Delete closes the streams, then removes the data file, both side
 * files and any db3 files named after it.
 */
namespace LongTermArchiveService.Archive.Archiving
{
    using LongTermArchiveService.Archive.Util;

    using System;
    using System.IO;


    [KostilBigFileTestIgnore]
    public class ArchiveHddFile : ArchiveFile
    {
        #region Variable

        /// <summary>
        /// Directory of the data file and its side files; every instance method combines it with
        /// fileName, while GetArchiveFileInfo takes a full path instead.
        /// </summary>
        private string filePath;

        /// <summary>
        /// Call Setlength at all or not.
        /// </summary>
        private bool isAllocateFullArchiveFile; 

        /// <summary>
        /// Reads use a 512-byte stream buffer, and SequentialScan tells the OS the file is read
        /// front to back.
        /// </summary>
        private static int ReadBufferSize = 512;
        private static System.IO.FileOptions ReadFileOptions = System.IO.FileOptions.SequentialScan;

        /// <summary>
        /// Recording buffer size.
        /// Placed here so that in the future you can configure
        /// the parameters by the file name.
        /// </summary>
        private static int WriteBufferSize = 512 * 1024;

        /// <summary>
        /// Settings for opening a file for recording.
        /// Placed here so that in the future you can configure
        /// the parameters by the file name.
        /// </summary>
        private static System.IO.FileOptions WriteFileOptions = System.IO.FileOptions.SequentialScan;
        #endregion

        #region Property

        public string FilePath
        {
            get { return this.filePath; }
        }

        /// <summary>
        /// Passes straight through to the base property; the override adds no behaviour of its own.
        /// </summary>
        public override long FileLength
        {
            get
            {
                return base.FileLength;
            }

            set
            {
                base.FileLength = value;
            }
        }

        #endregion

        #region Init
        /// <summary>
        /// Archive file constructor
        /// </summary>
        /// <param name="id">The unique ID of the archive file</param>
        /// <param name="fileName">File name on disk</param>
        /// <param name="filePath">The path (relative) to the disk directory</param>
        /// <param name="fileLength">Maximum file size, as assigned to the drive</param>
        public ArchiveHddFile(Guid id, string fileName, string filePath, long fileLength, bool isAllocateFullArchiveFile) :
            base(id, fileName, fileLength)
        {
            this.filePath = filePath;
            // Read only in OpenForWriting, where true makes each fresh open resize the data file
            // to exactly fileLength.
            this.isAllocateFullArchiveFile = isAllocateFullArchiveFile;
        }

        /// <summary>
        /// Returns true with fileId and fHeader filled when a header is found, either from a side
        /// file or from the data file itself; fileLen is the current length of the data file, not
        /// the configured maximum.
        /// </summary>
        public static bool GetArchiveFileInfo(string fileName, out Guid fileId, out long? fileLen, out ArchiveFileHeader fHeader)
		{
            // тут может быть отдельный файл с FileHeader

            fileId = Guid.Empty;
            // Outputs start empty, and each is filled only as far as the probe gets before it
            // returns or throws.
            fileLen = null;
            fHeader = null;

            try
            {
                // Если существует отдельный файл с заголовком, то читаем из него информацию
                if (FileTransactionUtils.FileExists(string.Format("{0}.{1}", fileName, "hdr"))
                    || FileTransactionUtils.FileExists(string.Format("{0}.{1}", fileName, "copy.hdr")))
                {
                    // FileInfo.Length throws if the data file itself is gone, and the outer catch
                    // then turns that into false even though side files exist.
                    System.IO.FileInfo fi = new System.IO.FileInfo(fileName);
                    fileLen = fi.Length;

                    byte[] buffer = FileTransactionUtils.ReadAllBytes(string.Format("{0}.{1}", fileName, "hdr"));
                    // The copy is read only when the primary read yields null.
                    if (buffer == null && FileTransactionUtils.FileExists(string.Format("{0}.{1}", fileName, "copy.hdr")))
                    {
                        buffer = FileTransactionUtils.ReadAllBytes(string.Format("{0}.{1}", fileName, "copy.hdr"));
                    }

                    if (buffer != null)
                    {
                        try
                        {
                            using (MemoryStream ms = new MemoryStream(buffer))
                            {
                                // First try the buffer as it stands.
                                fHeader = SerializationHelper.Deserialize<ArchiveFileHeader>(ms);
                            }
                        }
                        catch (Exception)
                        {
                            // On failure, retry after skipping the first 100 bytes, the offset at
                            // which the embedded header sits in the data file. For example, a
                            // 350-byte buffer is retried as 250 bytes copied from offset 100. A
                            // buffer of 100 bytes or less gets no retry, and fHeader stays null
                            // because the failed call never assigned it.
                            if (buffer.Length > 100)
                            {
                                byte[] newBuffer = new byte[buffer.Length - 100];
                                Array.Copy(buffer, 100, newBuffer, 0, newBuffer.Length);

                                try
                                {
                                    using (MemoryStream ms = new MemoryStream(newBuffer))
                                    {
                                        fHeader = SerializationHelper.Deserialize<ArchiveFileHeader>(ms);
                                    }
                                }
                                catch (Exception)
                                {
                                    fHeader = null;
                                }
                            }
                        }

                        // Only a deserialized header ends the probe here; otherwise control falls
                        // through to reading the data file, even though side files exist.
                        if (fHeader != null)
                        {
                            fileId = fHeader.FileId;
                            return true;
                        }
                    }
                }

                // Если файлы не существуют, читаем данные напрямую с диска
                using (FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // проверяем сигнатуру + читаем FileId и длину не извлекаем
                    fileLen = fs.Length;

                    // The first 32 bytes are a 16-byte marker followed by the 16-byte file id.
                    fs.Position = 0;
                    byte[] buffer = new byte[32];
                    // A short read, as for a file under 32 bytes, rejects the file.
                    if (fs.Read(buffer, 0, 32) != 32)
                    {
                        return false;
                    }

                    // The marker must match ArchiveFile.FileHeaderMarkerBytes byte for byte, or
                    // the file is not treated as an archive file.
                    if (LongTermArchiveService.Archive.Util.EqualityHelper.AreBytesEquals(buffer, 0, 16, ArchiveFile.FileHeaderMarkerBytes, 0, 16) == false)
                    {
                        return false;
                    }

                    // Если сигнатура содержится в файле, то читаем FileId и размер
                    byte[] fileIdBuffer = new byte[16];
                    System.Buffer.BlockCopy(buffer, 16, fileIdBuffer, 0, 16);
                    // The file id is built from bytes 16 to 31.
                    fileId = new Guid(fileIdBuffer);

                    // Позиция главного заголовка файла
                    fs.Position = 100;

                    // The main header is serialized starting at byte 100 of the data file.
                    fHeader = SerializationHelper.Deserialize<ArchiveFileHeader>(fs);

                    // The header read from the data file is re-serialized and written to both side
                    // files, so later probes take the side-file path.
                    MemoryStream ms = new MemoryStream();
                    SerializationHelper.Serialize(ms, fHeader);

                    FileTransactionUtils.WriteAllBytes(string.Format("{0}.{1}", fileName, "hdr"), ms.ToArray());
                    FileTransactionUtils.WriteAllBytes(string.Format("{0}.{1}", fileName, "copy.hdr"), ms.ToArray());


                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed deserialization of the embedded header, is
                // logged and reported as false.
                CynobexLogMgr.LogException(ex, "");
            }

            return false;
        }

        #endregion

        #region Base operation

        /// <summary>
        /// Определение существования архивного файла на диске
        /// </summary>
        /// <returns>
        /// true - если архивный файл существует на диске
        /// false - в противном случае
        /// </returns>
        public override bool IsFileExist()
        {
            // Only the data file is checked; side files alone don't count.
            return File.Exists(Path.Combine(FilePath, fileName));
        }

        protected override bool OpenForReading()
        {
            try
            {
                // An already open reader is reused, and only the last-open time is refreshed.
                if (!this.IsOpenedForReading)
                {
                    if (File.Exists(Path.Combine(FilePath, fileName)))
                    {
                        // FileShare.ReadWrite here and in OpenForWriting lets the reader and the
                        // writer of this object be open on the same file at once.
                        this.readerStream = new FileStream(Path.Combine(FilePath, fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ReadBufferSize, ReadFileOptions);

                        if (this.readerStream == null)
                        {
                            CynobexLogMgr.LogError("Error when opening an archive file for reading.");
                            return false;
                        }
                    }
                    else
                    {
                        CynobexLogMgr.LogError("Error when Opening An Archive File for Reading.(Archival file does not exist.)");
                        return false;
                    }

                    this.IsOpenedForReading = true;
                }

                // Refreshed on every call, whether the stream was opened now or reused;
                // Environment.TickCount is an int of milliseconds since system start and wraps
                // about every 24.9 days.
                this.lastOpenedForReadingTime = Environment.TickCount;

                return true;
            }
            catch (IOException ioex)
            {
                // CloseForReading releases the stream only if the open flag was already set before
                // the error.
                CynobexLogMgr.LogException(ioex, "I / O error when opening an archive file for reading.The file will be closed.");
                this.CloseForReading();
                return false;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when opening an archive file for reading.");
                return false;
            }
        }

        protected override bool CloseForReading()
        {
            try
            {
                if (this.IsOpenedForReading)
                {
                    // The flag is cleared before disposal, so even if Dispose throws, the next
                    // OpenForReading builds a new stream.
                    this.IsOpenedForReading = false;

                    if (this.readerStream != null)
                    {
                        this.readerStream.Dispose();
                        this.readerStream = null;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when closing an archive file for reading.");
                return false;
            }
        }

        /// <summary>
        /// Truncates the data file at the current write position, dropping any preallocated space
        /// beyond it, then moves to the new last byte. For example, a position of 5,000,000 gives a
        /// length of 5,000,000 and a FilePosition of 4,999,999.
        /// </summary>
        public override bool ShrinkFileSize()
        {
            lock (this.writeLocker)
            {
                try
                {
                    // On a fresh open the stream starts at FileHeader.FilePosition, so that
                    // becomes the cut point.
                    if (this.OpenForWriting())
                    {
                        if (this.writerStream.Position >= 0)
                        {
                            this.writerStream.SetLength(this.writerStream.Position);
                        }

                        if (this.writerStream != null)
                        {
                            this.writerStream.Position = this.writerStream.Length - 1;
                            // Only the in-memory header changes; WriteFileHeader must run to
                            // persist it.
                            this.FileHeader.FilePosition = this.writerStream.Position;
                        }

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "");
                }

                return false;
            }
        }

        protected override bool OpenForWriting()
        {
            try
            {
                // An already open writer is reused, and only the last-open time is refreshed.
                if (!this.IsOpenedForWriting)
                {
                    // ПРоверяем каталог
                    if (!Directory.Exists(this.FilePath))
                    {
                        // The directory is created when missing, so writing to a new folder needs
                        // no separate setup.
                        try
                        {
                            if (Directory.CreateDirectory(this.FilePath) == null)
                            {
                                CynobexLogMgr.LogError("Error when opening an archive file for recording: Failed to create a directory " + this.FilePath);
                                return false;
                            }
                        }
                        catch (Exception)
                        {
                            CynobexLogMgr.LogError("Error when opening an archive file for recording: Failed to create a directory " + this.FilePath);
                            return false;
                        }
                    }

                    // OpenOrCreate keeps any existing contents, and a missing file starts empty.
                    this.writerStream = new FileStream(Path.Combine(this.FilePath, fileName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, WriteBufferSize, WriteFileOptions);

                    if (this.writerStream == null)
                    {
                        CynobexLogMgr.LogError("Error when opening an archive file for recording.");
                        return false;
                    }

                    // Вызываем только если поставлен такой флаг, если имеются большие накладные расходы так как всегда не нужно полностью выделять файл
                    if (this.isAllocateFullArchiveFile && this.writerStream.Length != this.fileLength)
                    {
                        // For example, a new empty file with a fileLength of 256 MB becomes 256 MB
                        // at once, and a longer file is cut back to fileLength.
                        this.writerStream.SetLength(this.fileLength);
                    }

                    // Если позиция в буффере не равна позиции загрузки - ставим ее на FilePosition из хидера
                    if (this.writerStream.Position != this.FileHeader.FilePosition)
                    {
                        // A new stream starts at 0, so it is moved to the point where the header
                        // says writing continues; AddArchiveFile puts this at 1 MB for a new file.
                        this.writerStream.Position = this.FileHeader.FilePosition;
                    }

                    this.IsOpenedForWriting = true;
                }
                this.lastOpenedForWritingTime = Environment.TickCount;

                return true;
            }
            catch (IOException ioex)
            {
                // CloseForWriting releases the stream only if the open flag was already set before
                // the error.
                CynobexLogMgr.LogException(ioex, "I / O error when opening an archive file for recording.The file will be closed.");
                this.CloseForWriting();
                return false;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error when opening an archive file for recording.");
                return false;
            }
        }

        protected override bool CloseForWriting()
        {
            try
            {
                if (this.IsOpenedForWriting)
                {
                    // The flag is cleared before disposal, so even if Dispose throws, the next
                    // OpenForWriting builds a new stream.
                    this.IsOpenedForWriting = false;

                    if (this.writerStream != null)
                    {
                        this.writerStream.Dispose();
                        this.writerStream = null;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error closing an archive file for recording.");
                return false;
            }
        }

        public override void Delete()
        {
            // Streams are closed first because they are opened without FileShare.Delete, and an
            // open stream would block File.Delete.
            this.Close();

            try
            {
                // Side files go first and the data file last. Any failure skips the rest of this
                // block, but the db3 block below still runs.
                if (File.Exists(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "hdr"))))
                {
                    File.Delete(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "hdr")));
                }
                if (File.Exists(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "copy.hdr"))))
                {
                    File.Delete(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "copy.hdr")));
                }
                if (File.Exists(Path.Combine(this.filePath, fileName)))
                {
                    File.Delete(Path.Combine(this.filePath, fileName));
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error deleting an archive file.");
            }

            // удаление файлов с sql
            try
            {
                // A separate try block removes the db3 files even when deleting the archive files
                // failed.
                if (File.Exists(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "db3"))))
                {
                    File.Delete(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "db3")));
                }

                if (File.Exists(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "db3 - journal"))))
                {
                    File.Delete(Path.Combine(this.filePath, string.Format("{0}.{1}", fileName, "db3 - journal")));
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error deleting an archive file.");
            }
        }

        /// <summary>
        /// Only the side files are read: the primary first, then the copy when the primary yields
        /// null. The header embedded in the data file is not consulted here.
        /// </summary>
        public override bool ReadFileHeader()
        {
            lock (this.writeLocker)
            {
                try
                {
                    byte[] buffer;

                    buffer = FileTransactionUtils.ReadAllBytes(Path.Combine(FilePath, string.Format("{0}.{1}", fileName, "hdr")));

                    if (buffer == null)
                    {
                        try
                        {
                            // возможно проблемы с записью - уже уберем
                            buffer = FileTransactionUtils.ReadAllBytes(Path.Combine(this.FilePath, string.Format("{0}.{1}", fileName, "copy.hdr")));
                        }
                        catch (IOException ioex)
                        {
                            CynobexLogMgr.LogException(ioex, "I / O error when reading an archive file header.The file will be closed.");
                        }
                        catch (Exception ex)
                        {
                            CynobexLogMgr.LogException(ex, "Error reading the title of the archive file.");
                        }
                    }

                    if (buffer != null)
                    {
                        MemoryStream ms = new MemoryStream(buffer);
                        // FileHeader is overwritten with whatever deserializes, so a null result
                        // also clears the previous header.
                        this.FileHeader = SerializationHelper.Deserialize<ArchiveFileHeader>(ms);

                        if (this.FileHeader == null)
                        {
                            return false;
                        }
                    }
                }
                catch (IOException ioex)
                {
                    CynobexLogMgr.LogException(ioex, "I / O error when reading an archive file header.The file will be closed.");
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "Error reading the title of the archive file.");
                }

                return false;
            }
        }

        public override bool WriteFileHeader(bool isFlushToDrive)
        {
            lock (this.writeLocker)
            {
                try
                {
                    // The check flag is cleared whenever the header is rewritten, unlike
                    // AddArchiveFile, which sets it when a header is supplied from outside.
                    this.isCheckedFileHeaderOnCorrect = false;
                    // Changed is set back to true only in the general exception path; a false
                    // result from WriteAllBytes or an IOException leaves it false.
                    this.FileHeader.Changed = false;

                    MemoryStream writeSerBuffer = new MemoryStream();
                    SerializationHelper.Serialize(writeSerBuffer, this.FileHeader);

                    // Both side files get the same bytes, primary first. A failure between the two
                    // writes leaves the primary new and the copy old, and readers use the copy
                    // only when the primary can't be read.
                    if (FileTransactionUtils.WriteAllBytes(Path.Combine(FilePath, string.Format("{0}.{1}", fileName, "hdr")), writeSerBuffer.ToArray()) == false)
                    {
                        return false;
                    }

                    if (FileTransactionUtils.WriteAllBytes(Path.Combine(FilePath, string.Format("{0}.{1}", fileName, "copy.hdr")), writeSerBuffer.ToArray()) == false)
                    {
                        return false;
                    }

                    return true;
                }
                catch (IOException ioex)
                {
                    CynobexLogMgr.LogException(ioex, "I / O error when writing a file header.The file will be closed.");
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "Error recording an archive file header.");
                    this.FileHeader.Changed = true;
                }

                return false;
            }
        }
        #endregion
    }
}
