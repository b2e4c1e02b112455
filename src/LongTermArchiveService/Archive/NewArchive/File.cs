/*
 * Keeps each archive file record as a struct marshalled into unmanaged memory and addressed by an
 * IntPtr, so callers hold pointers instead of managed objects. CreateFile allocates and fills a
 * block, GetFile copies the struct back out, ModifyFile overwrites a block in place with a rebuilt
 * struct, and DestroyFile frees it. All four take the same static lock, so no copy in or out
 * overlaps another. Equality uses only the FileInitializer, while IsSame also compares status and
 * header.
 */
using System;
using System.Runtime.InteropServices;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal struct File : IFile, IEquatable<File>
    {
        private static readonly Type MarshalStructureFileType = typeof(File);
        /// <summary>
        /// Computed once from the struct layout; every block from CreateFile has this size.
        /// </summary>
        private static readonly int MarshalFileSize = Marshal.SizeOf(MarshalStructureFileType);

        private static readonly object _staticObjLock = new object();

        /// <summary>
        /// Информация о медиаописателе и времени начала и конца действия записей в файле
        /// </summary>
        public FileInitializer FileInitializer => _fileInitializer;

        private readonly FileInitializer _fileInitializer;

        /// <summary>
        /// Статус открыт, закрыт для обновления
        /// </summary>
        public FileStatuses FileStatus => _fileStatus;

        private readonly FileStatuses _fileStatus;

        /// <summary>
        /// Информация о размере файла, концах, связи с другими файлами и глубиной архива
        /// </summary>
        public FileHeader FileHeader => _fileHeader;

        private readonly FileHeader _fileHeader;

        private File(FileInitializer fileInitializer,
            FileStatuses fileStatus,
            FileHeader fileHeader)
        {
            _fileStatus = fileStatus;
            _fileInitializer = fileInitializer;
            _fileHeader = fileHeader;
        }

        /// <summary> Создать файл </summary>
        public static IntPtr CreateFile(
            FileInitializer fileInitializer,
            FileStatuses fileStatus,
            FileHeader fileHeader)
        {
            lock (_staticObjLock)
            {
                File file = new File(fileInitializer, fileStatus, fileHeader);
                // AllocHGlobal memory is not collected by the garbage collector, so the caller
                // owns the returned block and must free it with DestroyFile.
                var filePtr = Marshal.AllocHGlobal(MarshalFileSize);
                // fDeleteOld is false because the fresh block holds no earlier structure to clean
                // up.
                Marshal.StructureToPtr(file, filePtr, false);

                return filePtr;
            }
        }

        /// <summary> Получить файл </summary>
        public static File GetFile(IntPtr filePtr)
        {
            lock (_staticObjLock)
            {
                // Returns a copy; changing it does not touch the unmanaged block, so updates must
                // go through ModifyFile.
                return (File)Marshal.PtrToStructure(filePtr, MarshalStructureFileType);
            }
        }

        /// <summary> Уничтожить файл </summary>
        public static void DestroyFile(IntPtr filePtr)
        {
            lock (_staticObjLock)
            {
                Marshal.FreeHGlobal(filePtr);
            }
        }

        /// <summary> Изменить файл </summary>
        public static void ModifyFile(
            IntPtr filePtr,
            FileInitializer fileInitializer,
            FileStatuses fileStatus,
            FileHeader fileHeader)
        {
            lock (_staticObjLock)
            {
                File file = new File(fileInitializer, fileStatus, fileHeader);
                // fDeleteOld is true so any marshalled data of the previous structure in the block
                // is released before the new one is written.
                Marshal.StructureToPtr(file, filePtr, true);
            }
        }

        /// <summary>
        /// Размер в байтах, занимаемый экземпляром, при сериализации
        /// </summary>
        public int ToBytesLength => VersionUtils.VersionInfoLength +
                                    FileInitializer.ToBytesLength +
                                    sizeof(int) +
                                    _fileHeader.ToBytesLength;

        /// <summary>
        /// Сравнение экземпляров по смыслу
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is File)) return false;

            var file = (File)other;

            return FileInitializer.IsSame(file.FileInitializer) &&
                   FileStatus == file.FileStatus &&
                   FileHeader.IsSame(file.FileHeader);
        }

        #region IEquatable

        /// <seealso cref="IEquatable{T}.Equals(T)"/>
        public bool Equals(File other)
        {
            // Two records count as equal when their initializers are equal, even if status or
            // header differ; GetHashCode follows the same rule.
            return FileInitializer.Equals(other.FileInitializer);
        }

        /// <seealso cref="object.Equals(object)"/>
        public override bool Equals(object obj)
        {
            if (!(obj is File)) return false;

            return Equals((File)obj);
        }

        /// <seealso cref="object.GetHashCode()"/>
        public override int GetHashCode()
        {
            return FileInitializer.GetHashCode();
        }

        #endregion
    }
}
