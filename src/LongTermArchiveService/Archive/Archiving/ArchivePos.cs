using System;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// Архивная позиция.
    /// </summary>
    [Serializable]
    public class ArchivePos
    {
        /// <summary>
        /// Идентификатор файла архива.
        /// </summary>
        public Guid FileId;
        /// <summary>
        /// Смещение внутри файла.
        /// </summary>
        public long FilePos;
        /// <summary>
        /// Размер архивной позиции в байтах.
        /// </summary>
        public static int Len = 24;

        /// <summary>
        /// Пустая архивная позиция.
        /// </summary>
        public static readonly ArchivePos Empty = new ArchivePos(Guid.Empty, 0);

        /// <summary>
        /// Возвращает параметры позиции, записанной в массив байтов.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="filePos"></param>
        /// <returns></returns>
        public static byte[] GetBytesFromPos(Guid fileId, long filePos)
        {
            // Layout: bytes 0 to 15 hold the file Guid, bytes 16 to 23 hold the offset from
            // BitConverter in the machine byte order. Returns null on failure.
            try
            {
                byte[] bytes = new byte[24];
                Buffer.BlockCopy(fileId.ToByteArray(), 0, bytes, 0, 16);
                Buffer.BlockCopy(BitConverter.GetBytes(filePos), 0, bytes, 16, 8);
                return bytes;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error converting an archive position into an array byte.");
                return null;
            }
        }

        /// <summary>
        /// Создает архивную позицию с предоставленными значениями.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="filePos"></param>
        public ArchivePos(Guid fileId, long filePos)
        {
            this.FileId = fileId;
            this.FilePos = filePos;
        }

        /// <summary>
        /// Создает архивную позицию из массива байтов.
        /// </summary>
        /// <param name="bytes"></param>
        public ArchivePos(byte[] bytes, int offset)
        {
            // The 24 bytes are counted from offset, so offset 8 needs an array of at least 32
            // bytes.
            if (bytes == null || bytes.Length - offset < ArchivePos.Len)
                throw new ArgumentException("The transmitted byte array is either equal to NULL or has less than 24 bytes.");
            try
            {
                byte[] fileId = new byte[16];
                Buffer.BlockCopy(bytes, offset, fileId, 0, 16);
                this.FileId = new Guid(fileId);
                this.FilePos = BitConverter.ToInt64(bytes, offset + 16);
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error in the archive position designer: Can't create a position from the byte array.");
                // The original exception is logged but not passed on as the inner exception.
                throw new Exception("Error in the archive position designer: Can't create a position from the byte array.");
            }
        }

        /// <summary>
        /// Создает архивную позицию из массива байтов.
        /// </summary>
        /// <param name="bytes"></param>
        public ArchivePos(byte[] bytes)
        {
            if (bytes == null || bytes.Length < ArchivePos.Len)
                throw new ArgumentException("The transmitted byte array is either equal to NULL, or its size is less than 24 bytes.");
            try
            {
                byte[] fileId = new byte[16];
                Buffer.BlockCopy(bytes, 0, fileId, 0, 16);
                this.FileId = new Guid(fileId);
                this.FilePos = BitConverter.ToInt64(bytes, 16);
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error in the archive position designer: Can't create a position from the byte array.");
                throw new Exception("Error in the archive position designer: Can't create a position from the byte array.");
            }
        }

        /// <summary>
        /// Возвращает архивную позицию в виде отформатированного массива байтов.
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            // Same layout as GetBytesFromPos; both must be changed together with the constructors
            // that read it.
            try
            {
                byte[] bytes = new byte[24];
                Buffer.BlockCopy(this.FileId.ToByteArray(), 0, bytes, 0, 16);
                Buffer.BlockCopy(BitConverter.GetBytes(this.FilePos), 0, bytes, 16, 8);
                return bytes;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "Error converting an archive position into an array byte.");
                return null;
            }
        }

        /// <summary>
        /// Возвращает значение, показывающее, равен ли данный экземпляр указанному объекту.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equals is overridden but GetHashCode is not, so equal positions can give different
            // hash codes in hash collections.
            if (obj is ArchivePos && (obj as ArchivePos).FileId == this.FileId && (obj as ArchivePos).FilePos == this.FilePos)
                return true;

            return false;
        }
    }
}
