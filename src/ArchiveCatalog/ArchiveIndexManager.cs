/*
 * Holds a storage drive and three collaborators, keeps one CacheLimits object per archive key, and
 * loads the fragment index of a single archive entry. LoadFragmentIndex gets the entry's index
 * request from the generator, reads that index from the drive, returns the fragment at the
 * matching file's position, then frees the loaded files. ReleaseUnusedIndexes only forwards to the
 * index generator.
 */
using LongTermArchiveService.Archive;
using System;
using System.Collections.Generic;
namespace ArchiveCatalog
{
  internal class ArchiveIndexManager
  {
    private readonly Dictionary<ArchiveKey , CacheLimits> _cacheLimits = new Dictionary<ArchiveKey , CacheLimits>();
    private readonly object _cacheLimitsLock = new object();
    private readonly StorageDrive _storageDrive;
    private readonly ArchiveIndexGenerator _archiveIndexGenerator;
    private readonly CacheManager _cachedManager;
    private readonly FolderIndexGenerator _folderIndexGenerator;

    public ArchiveIndexManager(
      StorageDrive storageDrive ,
      ArchiveIndexGenerator archiveIndexGenerator ,
      CacheManager cachedManager ,
      FolderIndexGenerator folderIndexGenerator)
    {
      if ( storageDrive == null )
        throw new ArgumentNullException("storageDrive");
      if ( archiveIndexGenerator == null )
        throw new ArgumentNullException("archiveIndexGenerator");
      if ( cachedManager == null )
        throw new ArgumentNullException("cachedManager");
      if ( folderIndexGenerator == null )
        throw new ArgumentNullException("folderIndexGenerator");
      this._storageDrive = storageDrive;
      this._archiveIndexGenerator = archiveIndexGenerator;
      this._cachedManager = cachedManager;
      this._folderIndexGenerator = folderIndexGenerator;
    }

    public StorageDrive GetStorageDrive() {
      return this._storageDrive;
    }

    public ArchiveIndexGenerator GetArchiveIndexGenerator() {
      return this._archiveIndexGenerator;
    }

    public CacheManager GetCachedManager() {
      return this._cachedManager;
    }

    public FolderIndexGenerator GetFolderIndexGenerator() {
      return this._folderIndexGenerator;
    }

    /// <summary>
    /// The first call for a key stores new CacheLimits(24, 300), and later calls return that same
    /// object. The lock makes the check and the add one step, so concurrent first calls never reach
    /// Add twice for a key.
    /// </summary>
    public CacheLimits GetCacheLimits(ArchiveKey key) {
      lock ( this._cacheLimitsLock )
      {
        if ( !this._cacheLimits.ContainsKey(key) )
          this._cacheLimits.Add(key , new CacheLimits(24 , 300));
        return this._cacheLimits[key];
      }
    }

    public FragmentIndex LoadFragmentIndex(
      ArchiveEntry archiveEntry ,
      LoadContext loadContext)
    {
      FragmentIndex fragmentIndex = null;
      IndexRequest groupId;
      // Without an index request for the entry, nothing is read and the result is null. The
      // FileRecord cast runs before the try, so a failed cast is not caught here.
      if ( this._archiveIndexGenerator.TryGetIndexInitializer((FileRecord) archiveEntry.File.FileInitializer , out groupId) )
      {
        ArchiveIndex loadedIndex = null;
        try
        {
          FragmentIndex[] fragments;
          IProgressLogger progressLogger = new ProgressLogger(ErrorLogger.InfoLog , true);
          progressLogger.Start("Getting started index from disk");
          using ( DiskReader reader = this._storageDrive.CreateReadStream(groupId) )
            IndexLoader.ParseArchiveIndexesAndRepairIfNeeded(reader.Read((int) reader.Length()) , 0 , this._storageDrive.StorageDriveInfo().DriveId , out loadedIndex , out fragments);
          progressLogger.Stop("End of the index boot from the disk");
          // Files are matched by Equals on the objects FileCache returns for each pointer, not by
          // comparing the pointers; with no match the result stays null.
          int index = Array.FindIndex(loadedIndex.Files() , loadedFilePtr => FileCache.GetFile(loadedFilePtr).Equals(FileCache.GetFile(archiveEntry.IntPtr)));
          if ( index >= 0 )
            fragmentIndex = fragments[index];
        }
        catch (Exception ex)
        {
          // Any failure while reading or parsing is logged, and the method returns null instead of
          // throwing.
          ErrorLogger.ErrorLog.LogException(ex , "Could not load fragments from the disk.");
        }
        finally
        {
          // Runs on success and on failure, so every file the parse loaded is destroyed once the
          // fragment has been picked.
          if ( loadedIndex != null )
          {
            foreach ( IntPtr filePtr in loadedIndex.Files() )
              FileCache.DestroyFile(filePtr);
          }
        }
      }
      return fragmentIndex;
    }

    public void ReleaseUnusedIndexes(int count) {
      this._archiveIndexGenerator.TerminateAndWait(count);
    }
  }
}
