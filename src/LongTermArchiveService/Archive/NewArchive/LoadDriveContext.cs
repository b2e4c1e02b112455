using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// A context class that is needed to bind disk splitting and rebuilding tasks to the same drive.
    /// </summary>
    internal class LoadDriveContext
    {
        private readonly IStorageDrive _storageDrive;
        private readonly List<IntPtr> _loadedFiles;
        private ArchiveIndexesRepairer _archiveIndexesRepairer;

        public IStorageDrive StorageDrive
        {
            get { return _storageDrive; }
        } // StorageDrive

        /// <summary>
        /// The list is shared by reference with whoever created the context, not copied.
        /// </summary>
        public List<IntPtr> LoadedFiles
        {
            get { return _loadedFiles; }
        }

        public ArchiveIndexesRepairer IndexesRepairer
        {
            get { return _archiveIndexesRepairer; }
            set { _archiveIndexesRepairer = value; }
        } // IndexesRepairer

        public LoadDriveContext(IStorageDrive storageDrive, List<IntPtr> loadedFiles)
        {
            _storageDrive = storageDrive;
            _loadedFiles = loadedFiles;
        }
    }
}
