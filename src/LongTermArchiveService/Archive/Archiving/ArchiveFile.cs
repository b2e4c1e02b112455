/*
 * Base for an archive file on disk. Subclasses supply how the reader and writer streams are
 * opened, closed and sized, and the shared code here reads and writes through them. Reads take
 * readLocker and seek readerStream to the requested offset. Appends take writeLocker and use
 * FileHeader.FilePosition as the write cursor, advancing it from the stream position after each
 * write. The file begins with a prefix holding a marker, the file id, a format byte and a creation
 * time, which IsCorrectFileHeader checks by marker only. CloseReader and CloseWriter close streams
 * that have sat idle past their intervals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.Util;


namespace LongTermArchiveService.Archive.Archiving
{
    [KostilBigFileTestIgnore]
    public abstract class ArchiveFile
    {
        /// <summary>
        /// Guid.ToByteArray yields 16 bytes; WriteFilePrefixHeader writes them at offset 0 and
        /// IsCorrectFileHeader compares the first 16 bytes of the file against them.
        /// </summary>
        protected static Guid FileHeaderMarkerGuid = new Guid("DA653E75-AF7E-46db-AE71-40F988FE58A6");
        public static byte[] FileHeaderMarkerBytes = FileHeaderMarkerGuid.ToByteArray();
        /// <summary>
        /// FilePosition in this header is the append cursor for WriteArchiveData and the limit used
        /// by CanWriteSomeBytes. It changes in memory only; no method here writes the header back
        /// to the file.
        /// </summary>
        public ArchiveFileHeader FileHeader;
        /// <summary>
        /// Serializes every stream read and the marker check; readerStream is shared, so a seek and
        /// the read that follows must stay inside this lock together.
        /// </summary>
        protected readonly object readLocker = new object();
        protected List<Guid> readerSessions = new List<Guid>(4);
        protected volatile Int32 lastOpenedForReadingTime = 0; // Время последнего чтения файла
        protected const Int32 closeFileReadInterval = 1000 * 60; // Время удержания открытого для чтения файла, в мс если нет сессий
        protected readonly object writeLocker = new object(); // Объект блокировки для записи в архивный файл
        protected volatile Int32 lastOpenedForWritingTime = 0; // Время последней записи в файл
        protected const Int32 closeFileWriteInterval = 1000 * 60 * 2; // Время удержания открытого файла, в мс
        protected Guid id; // Уникальный идентификатор файла
        public const Int64 FileHeaderLength = 1048576; // 1 Mb
        public const Int64 FilePrefixHeaderLength = 100;
        public const Int64 FileHeaderStartMarkerPosition = 0;
        public volatile bool IsWritingCorrupted = false;
        protected string fileName; // Имя файла
        protected System.IO.Stream? readerStream = null; // Поток для чтения из файла
        protected System.IO.Stream? writerStream = null; // Поток для записи в файл
        protected long fileLength = 0; // Размер файла
        protected volatile bool IsOpenedForReading = false;
        protected bool IsOpenedForWriting = false;

        /// <summary>
        /// Caches a passed marker check so IsCorrectFileHeader can skip the disk read;
        /// WriteFilePrefixHeader clears it before rewriting the prefix.
        /// </summary>
        [NonSerialized]
        public volatile bool isCheckedFileHeaderOnCorrect = false;
        
        /// <summary>
        /// Открытие файла для чтения
        /// </summary>
        /// <returns>true при успехе или false при неудаче</returns>
        protected abstract bool OpenForReading();
        
        /// <summary>
        /// Закрытие файла для чтения
        /// </summary>
        /// <returns>true при успехе или false при неудаче</returns>
        protected abstract bool CloseForReading();
        
        /// <summary>
        /// Открытие файла для записи
        /// </summary>
        /// <returns>true при успехе или false при неудаче</returns>
        protected abstract bool OpenForWriting();
        
        /// <summary>
        /// Закрытие файла для записи
        /// </summary>
        /// <returns>true при успехе или false при неудаче</returns>
        protected abstract bool CloseForWriting();
        
        public abstract bool IsFileExist();
        /// <summary>
        /// Возможность сжатия файла по требованию. Например, когда файл записан не полностью.
        /// </summary>
        public abstract bool ShrinkFileSize();
        public abstract bool WriteFileHeader(bool isFlushToDrive);
        public abstract bool ReadFileHeader();

        public abstract void Delete();


        /// <summary>
        /// Конструктор
        /// </summary>
        public ArchiveFile(Guid id, string fileName, long fileLength)
        {
            this.id = id;
            this.fileName = fileName;
            this.fileLength = fileLength;
        }

        /// <summary>
        /// Получить длину файла
        /// </summary>
        public virtual long FileLength
        {
            get { return fileLength; }
            set { fileLength = value; }
        }
        /// <summary>
        /// Возвращает имя файла по его идентификатору в системе
        /// </summary>
        /// <param name="fileId">Идентификатор файла в системе</param>
        /// <returns>Имя файла</returns>
        public static string GetFileNameByGuid(Guid fileId)
        {
            // Format "N" gives 32 lowercase hex digits with no hyphens or braces.
            return fileId.ToString("N");
        }

        /// <summary>
        /// Returns a guid identifier by the file name. (Reverse for GetFileNameByGuid)
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>FileGuid</returns>
        public static Guid GetFileGuidByName(string fileName)
        {
            // The Guid string constructor accepts the "N" form as well as the hyphenated forms;
            // other text throws FormatException, and null throws ArgumentNullException.
            var ret = new Guid(fileName);
            return ret;
        }

        public Guid Id => id;

        /// <summary>
        /// Проверка возможности записи в файл указанного количества байт
        /// </summary>
        public bool CanWriteSomeBytes(Int32 bytesCount)
        {
            // The comparison is strict: with fileLength 1000 and FilePosition 900, 99 bytes fit
            // but 100 do not.
            if (fileLength - FileHeader.FilePosition > bytesCount)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Чтение архивного файла в указанной позиции
        /// </summary>
        /// <param name="frameDecodingService">кодек для декодирования фреймов</param>
        /// <param name="position">позиция в файле</param>
        /// <returns>Содержимое архивного файла в указанной позиции</returns>
        public ArchiveData? ReadArchiveData(IFrameDecodingService frameDecodingService, Int64 position)
        {
            lock (readLocker)
            {
                var result = new ArchiveData(frameDecodingService);
                try
                {
                    // A true result must leave readerStream non-null, because the null-forgiving
                    // uses below rely on it.
                    if (!this.OpenForReading())
                    {
                        CynobexLogMgr.LogError("Error when opening an archive file for reading.");
                        return null;
                    }

                    // Seeks only when the shared stream is somewhere else, so reading adjacent
                    // records in sequence needs no seek.
                    if (readerStream!.Position != position)
                        readerStream.Position = position;
                    
                    // A count of zero or less yields null rather than an empty ArchiveData.
                    var bytesReads = result.ReadFromStream(readerStream!);
                    if (bytesReads > 0)
                        return result;
                    else
                        return null;
                }
                catch (IOException ioe)
                {
                    // Only I/O errors close the reader; any other exception leaves the stream open
                    // for the next call.
                    CynobexLogMgr.LogException(ioe, "I / O error when reading archive data from the file." +
                                                 "The file will be closed.");
                    this.CloseForReading();
                    return null;
                }
                catch (Exception e)
                {
                    CynobexLogMgr.LogException(e, "Error reading archive data from an archive file.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Чтение заголовка архивной записи в указанной позиции
        /// </summary>
        /// <param name="position">позиция в файле</param>
        /// <returns>Содержимое архивного файла в указанной позиции</returns>
        public ArchiveDataHeader? ReadArchiveDataHeader(Int64 position)
        {
           lock (readLocker)
            {
                // The buffer holds exactly one fixed-size record header of ArchiveDataHeader.Len
                // bytes.
                var handleBuffer = new byte[ArchiveDataHeader.Len];
                try
                {
                    if (!this.OpenForReading())
                    {
                        CynobexLogMgr.LogError("Error when opening an archive file for reading.");
                        return null;
                    }

                    if (readerStream!.Position != position)
                        readerStream.Position = position;
                    // Only one Read call is made. If fewer bytes come back, for example near end
                    // of file, the method returns null without logging.
                    if (readerStream.Read(handleBuffer, 0, handleBuffer.Length) == handleBuffer.Length)
                    {
                        var dh = new ArchiveDataHeader();
                        // A buffer flagged by EqualityHelper.IsBytesEmpty, or rejected by
                        // FromByteArray, is logged as damaged. The empty check runs first, so
                        // FromByteArray never parses such a buffer.
                        if( !EqualityHelper.IsBytesEmpty(handleBuffer) && dh.FromByteArray(handleBuffer, 0) )
                            return dh;
                        else
                        {
                            CynobexLogMgr.LogError("Could not read a damaged headline from the disk.");
                            return null;
                        }
                    }
                    else
                        return null;
                }
                catch(IOException ioe)
                {
                    CynobexLogMgr.LogException(ioe, "I / O error when reading an archive header from the file." +
                                                 "The file will be closed.");
                    this.CloseForReading();
                    return null;
                }
                catch(Exception e)
                {
                    CynobexLogMgr.LogException(e, "");
                    return null;
                }
            }
        }

        /// <summary>
        /// Запись архивных данных
        /// </summary>
        /// <param name="archiveData">Записываемые данные</param>
        /// <returns>Позиция во внутренней файловой структуре, заголовок записи. null при неудачной записи.</returns>
        public ArchivePos? WriteArchiveData(ArchiveData archiveData)
        {
            // Блокируем запись данных в файл для обеспечения упорядоченности
            lock (writeLocker)
            {
                int writeBytesCount = 0;
                // The position is captured before writing, so the returned ArchivePos points at
                // the start of the new record.
                var resultArchivePos = new ArchivePos(id, FileHeader.FilePosition);
                long resultFilePosition = this.FileHeader.FilePosition;
                try
                {
                    // A failed open returns null from inside the try, but the finally block still
                    // runs and copies the stream position whenever a writer stream exists.
                    if (!OpenForWriting())
                        return null;

                    // Re-seeks because WriteRawData can leave the shared writer stream away from
                    // the append cursor.
                    if (writerStream!.Position != FileHeader.FilePosition)
                        writerStream.Position = FileHeader.FilePosition;

                    // Добавляем запись
                    writeBytesCount = archiveData.WriteToStream(writerStream!);

                    var _ = archiveData.frame.TimeStamp;
                }
                catch(IOException ioe)
                {
                    CynobexLogMgr.LogException(ioe, "I / O error when recording an archive header from the file." +
                                                 "The file will be closed.");
                    this.CloseForWriting();
                    return null;
                }
                catch(Exception e)
                {
                    CynobexLogMgr.LogException(e, "Error when writing archive data into an archive file.");
                    writeBytesCount = 0; /// В случае ошибки записи стоит явно определить количество записанных байт как ноль.
                    // Rewinding before the finally block runs puts the cursor back where this
                    // record began, so the next append overwrites any partly written bytes.
                    writerStream!.Position = resultFilePosition;
                    return null;
                }
                finally
                {
                    // Runs on success and on failure alike. After a normal write, FilePosition
                    // moves to the stream's end position, for example from 2000 to 2350 if the
                    // record ends at 2350.
                    if (writerStream != null)
                        FileHeader.FilePosition = writerStream.Position;

                }

                // Writing zero bytes counts as failure even when no exception was thrown.
                if(writeBytesCount > 0)
                    return resultArchivePos;
                else
                    return null;
            }
        }

        /// <summary>
        /// Запись "сырых" данных в позицию
        /// </summary>
        /// <param name="position">Позиция по отчету от начала файла, куда нужно поместить данные</param>
        /// <param name="bytes">Данные для записи</param>
        /// <returns></returns>
        public bool WriteRawData(long position, byte[] bytes)
        {
            lock (writeLocker)
            {
                try
                {
                    if (!OpenForWriting())
                        return false;
                                    
                    // Leaves FileHeader.FilePosition alone, and on success the stream stays just
                    // past the written bytes; WriteArchiveData re-seeks to the cursor before its
                    // next append.
                    writerStream!.Position = position;
                    writerStream.Write(bytes, 0, bytes.Length);

                    return true;
                }
                catch(IOException ioe)
                {
                    CynobexLogMgr.LogException(ioe, "I / O error when recording raw archive data from the file." +
                                                 "The file will be closed.");
                    this.CloseForWriting();
                    return false;
                }
                catch (Exception e)
                {
                    CynobexLogMgr.LogException(e, "Error when writing raw data into an archive file.");
                    // On non-I/O errors the stream is returned to the append cursor.
                    writerStream!.Position = FileHeader.FilePosition;
                    return false;
               }
            }
        }

        public bool WriteFilePrefixHeader()
        {
             lock (writeLocker)
            {
                try
                {
                    // Cleared first so that a later IsCorrectFileHeader reads the marker again
                    // instead of relying on the cached result.
                    isCheckedFileHeaderOnCorrect = false;
                    if (!OpenForWriting())
                        return false;

                    // Записываем в начало маркер файла
                    writerStream!.Position = 0;
                    // The prefix is a 16-byte marker, a 16-byte id, a 1-byte format version and an
                    // 8-byte creation time. That is 41 bytes in all, which fits within
                    // FilePrefixHeaderLength of 100.
                    writerStream.Write(FileHeaderMarkerBytes, 0, FileHeaderMarkerBytes.Length);
                    writerStream.Write(id.ToByteArray(), 0, id.ToByteArray().Length);

                    byte[] fileFormatVersion = {1};
                    writerStream.Write(fileFormatVersion, 0, fileFormatVersion.Length);

                    // Время создания файла
                    DateTime currentDtUtc = DateTime.UtcNow;
                    // ToBinary stores the DateTime Kind (UTC here) together with the ticks;
                    // BitConverter writes the 8 bytes in the machine's byte order.
                    byte[] fileCreationDt = BitConverter.GetBytes(currentDtUtc.ToBinary());
                    writerStream.Write(fileCreationDt, 0, fileCreationDt.Length);
                    return true;
                }
                catch(IOException ioe)
                {
                    CynobexLogMgr.LogException(ioe, "I / O error when recording a prefix of an archive file." +
                                                 "The file will be closed.");
                    this.CloseForWriting();
                    return false;
                }
                catch (Exception e)
                {
                    CynobexLogMgr.LogException(e, "Error recording the beginning of the title archive file.");
                    return false;
                }
                finally
                {
                    // Moves the stream back to the append cursor after rewriting the prefix at
                    // offset 0, so the next WriteArchiveData continues where it left off.
                    if (writerStream != null && writerStream.CanSeek)
                        writerStream.Position = FileHeader.FilePosition;
                }
            }
        }
        
        public bool IsCorrectFileHeader()
        {
            lock (readLocker)
            {
                try
                {
                    // Only success is cached, so each check after a failure reads the file again.
                    if (isCheckedFileHeaderOnCorrect)
                        return true;
                    
                    if (!OpenForReading())
                    {
                        CynobexLogMgr.LogError("Error when opening an archive file for reading.");
                        return false;
                    }

                    // Only the 16-byte marker is compared; the id, version and time that follow it
                    // are not checked.
                    readerStream!.Position = FileHeaderStartMarkerPosition;

                    var handleBuffer = new byte[16];
                    if (readerStream.Read(handleBuffer, 0, 16) != 16
                        || !EqualityHelper.AreBytesEquals(handleBuffer, FileHeaderMarkerBytes))
                        return false;
                }
                catch(IOException ioe)
                {
                    CynobexLogMgr.LogException(ioe, "I / O error when checking the correctness of the file header." +
                                                 "The file will be closed.");
                    this.CloseForReading();
                    return false;
                }
                catch(Exception e)
                {
                    CynobexLogMgr.LogException(e, "Error checking for the correctness of the title archive file.");
                    return false;
                }

                // Reached only when the marker matched.
                isCheckedFileHeaderOnCorrect = true;
                return true;
            }
        }
       
        /// <summary>
        /// Закрытие файла
        /// </summary>
        protected void Close()
        {
            try
            {
                // Forces the writer closed first, then the reader. Each call takes and releases
                // its own lock, so the two locks are never held together here. An exception from
                // CloseWriter skips CloseReader and is only logged.
                this.CloseWriter(true);
                this.CloseReader(true);
            }
            catch (Exception e)
            {
                CynobexLogMgr.LogException(e, "Error closing an archive file.");
            }
        }
        public void CloseWriter(Boolean force)
        {
            lock (writeLocker)
            {
                // TickCount is milliseconds since system start as an Int32, so the difference is
                // the idle time since the last recorded write open. Example: if the last open was
                // at 10 000 and the count is now 100 000, the idle time of 90 000 is under 120
                // 000, so the stream stays open.
                if (!force)
                    if (System.Environment.TickCount - lastOpenedForWritingTime < closeFileWriteInterval)
                        return;

                // When not forced, DateTimeUtils.IsTimeOver must also agree before CloseForWriting
                // runs.
                if (force || DateTimeUtils.IsTimeOver(lastOpenedForWritingTime, closeFileWriteInterval))
                    CloseForWriting();
            }
        }
        public void CloseReader(Boolean force)
        {
            lock (readLocker)
            {
                try
                {
                    // Uses the same idle test as CloseWriter with the 60 000 ms reading interval;
                    // unlike CloseWriter, exceptions here are caught and logged.
                    if (!force)
                        if (System.Environment.TickCount - lastOpenedForReadingTime < closeFileReadInterval)
                            return;

                    if (force || DateTimeUtils.IsTimeOver(lastOpenedForReadingTime, closeFileReadInterval))
                        this.CloseForReading();
                }
                catch (Exception e)
                {
                    CynobexLogMgr.LogException(e, "");
                }
            }
        }
    }
}
