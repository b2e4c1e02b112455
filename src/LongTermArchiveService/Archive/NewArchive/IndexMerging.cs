/*
 * Sorts indexes into mergers, one per depth group, so the number of mergers equals the grouping's
 * group count. Each index is routed by the depth of its first file alone, and empty indexes are
 * ignored. Removal is passed to every merger because the group an index went to is not recorded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Класс, отвечающий за хранение и объединение индексов архивных файлов
    /// </summary>
    class IndexMerging
    {
        #region Variables

        /// <summary>
        /// Объекты, управляющие состоянием ленты
        /// </summary>
        private readonly List<IArchiveIndexMerger> _archiveIndexMergers;

        private readonly FilesGrouppingByDeepness _filesGrouppingByDeepness;

        #endregion

        #region Constructor

        /// <summary>
        /// Конструктор
        /// </summary>
        public IndexMerging(FilesGrouppingByDeepness filesGrouppingByDeepness)
        {
            _archiveIndexMergers = new List<IArchiveIndexMerger>();
            _filesGrouppingByDeepness = filesGrouppingByDeepness;
            // Mergers are created in group order, so any index that GetGroupIndex returns is a
            // valid position in the list.
            for (int i = 0; i < _filesGrouppingByDeepness.GroupsCount; i++)
            {
                _archiveIndexMergers.Add(new ArchiveIndexMerger());
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Добавляет новый индекс в объединенный индекс
        /// </summary>
        /// <param name="archiveIndex">Новый индекс</param>
        public void AddIndex(ArchiveIndex archiveIndex)
        {
            // non empty index
            if (archiveIndex.Files.Length > 0)
            {
                // Only the first file is examined, so an index whose files have different depths
                // goes to the first file's group.
                int indexOfIndexMerger =
                    _filesGrouppingByDeepness.GetGroupIndex(
                    File.GetFile(archiveIndex.Files[0]));
                _archiveIndexMergers[indexOfIndexMerger].Add(archiveIndex);
            }
        }

        public ReadOnlyCollection<IArchiveIndexMerger> GetArchiveIndexMergers()
        {
            // The wrapper reads the live list, so callers see the mergers but cannot add or remove
            // them.
            return new ReadOnlyCollection<IArchiveIndexMerger>(_archiveIndexMergers);
        }

        public void RemoveIndex(ArchiveIndex index)
        {
            // Each merger receives the call even though at most one of them was given this index
            // by AddIndex.
            foreach (IArchiveIndexMerger merger in _archiveIndexMergers)
            {
                merger.Remove(index);
            }
        }

        #endregion
    }
}
