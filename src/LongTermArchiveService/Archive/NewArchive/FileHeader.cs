using System;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Заголовок файла. Время собственного создания, время следующего добавления, длина для файла не индекса, гиперссылки в расчете
    /// что файл закрывается в расчете что он не индекс.
    /// </summary>
    internal struct FileHeader : IEquatable<FileHeader>
    {
        public readonly TimePositionPair FirstSaved;
        public readonly TimePositionPair LastSaved;
        public readonly long FileLength;
        public readonly Guid NextFileId; // SizeInBytes.Guid
        public readonly Guid PrevFileId; // SizeInBytes.Guid

        /// <summary>
        /// Параметры глубины архива в файле
        /// </summary>
        public readonly DeepnessInfo DeepnessInfo;

        /// <summary>
        /// Parameters take prevFileId before nextFileId, while the field order and the byte layout
        /// put NextFileId first.
        /// </summary>
        public FileHeader(TimePositionPair firstSaved, TimePositionPair lastSaved,
            long fileLength, Guid prevFileId, Guid nextFileId, DeepnessInfo deepnessInfo)
        {
            FirstSaved = firstSaved;
            LastSaved = lastSaved;
            FileLength = fileLength;
            PrevFileId = prevFileId;
            NextFileId = nextFileId;
            DeepnessInfo = deepnessInfo;
        }

        /// <summary>
        /// Размер в байтах, занимаемый экземпляром, при сериализации
        /// </summary>
        public int ToBytesLength => VersionUtils.VersionInfoLength +
                                    FirstSaved.ToBytesLength +
                                    LastSaved.ToBytesLength +
                                    sizeof(long) + // длина в байтах файла логов
                                    SizeInBytes.Guid * 2 + // для хранения ссылок на файлы
                                    DeepnessInfo.ToBytesLength; // DeepnessInfo

        /// <summary>
        /// Сравнение экземпляров по смыслу
        /// </summary>
        public bool IsSame(object other)
        {
            if (!(other is FileHeader)) return false;

            var fileHeader = (FileHeader)other;

            // IsSame compares both times, the length and both neighbour ids, but not DeepnessInfo.
            return FirstSaved.IsSame(fileHeader.FirstSaved) &&
                   LastSaved.IsSame(fileHeader.LastSaved) &&
                   FileLength.Equals(fileHeader.FileLength) &&
                   NextFileId.Equals(fileHeader.NextFileId) &&
                   PrevFileId.Equals(fileHeader.PrevFileId);
        }

        #region IEquatable

        /// <seealso cref="IEquatable{T}.Equals(T)"/>
        public bool Equals(FileHeader other)
        {
            // Equals and GetHashCode use only the neighbour ids, so headers linking the same files
            // are equal whatever their times or length.
            return NextFileId.Equals(other.NextFileId) && PrevFileId.Equals(other.PrevFileId);
        }

        /// <seealso cref="object.Equals(object)"/>
        public override bool Equals(object obj)
        {
            if (!(obj is FileHeader)) return false;

            return Equals((FileHeader)obj);
        }

        /// <seealso cref="object.GetHashCode()"/>
        public override int GetHashCode()
        {
            // NextFileId и PrevFileId - readonly, их хэш не меняется

            unchecked
            {
                // For example, hashes 2 and 5 give 2 × 31 + 5 = 67. Unchecked lets large products
                // wrap rather than throw in a checked build.
                return (NextFileId.GetHashCode() * 31) + PrevFileId.GetHashCode();
            }
        }

        #endregion
    }
}
