/*
 * Provides best-effort helpers that delete, copy and measure directory trees recursively. Each
 * method catches exceptions per file and per subfolder, so one failing item does not stop the rest
 * of the walk. Delete and copy return a bool that becomes false once any step has thrown. Size
 * returns the bytes it could read, or 0 when the root is missing or cannot be enumerated. Copy and
 * size log what they catch through CynobexLogMgr, while delete discards its exceptions.
 */
using System;
using System.IO;

namespace LongTermArchiveService.Archive.Util;

public static class DirectoryHelper
{
    /// <summary>
    /// Deletes the directory's files, then recurses into each subfolder, then removes the directory
    /// itself. The result is false if any stage threw, even when a later stage removed what an
    /// earlier one left behind. A missing directory makes every stage throw, so it also returns
    /// false.
    /// </summary>
    public static bool TryDeleteDirectoryWithFiles(string directory)
    {
        var allDone = true;
        try
        {
            var files = Directory.GetFiles(directory);
            if (files != null)
                foreach (var file in files)
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        allDone = false;
                    }
        }
        catch (Exception ex)
        {
            allDone = false;
        }

        try
        {
            var subFolders = Directory.GetDirectories(directory);
            if (subFolders != null)
                foreach (var subFolder in subFolders)
                    try
                    {
                        if (!TryDeleteDirectoryWithFiles(subFolder))
                            allDone = false;
                    }
                    catch (Exception ex)
                    {
                        allDone = false;
                    }
        }
        catch (Exception ex)
        {
            allDone = false;
        }

        try
        {
            // The recursive flag lets this final call remove anything the earlier passes left.
            // After a clean run, it only removes the now-empty folder.
            Directory.Delete(directory, true);
        }
        catch (Exception ex)
        {
            allDone = false;
        }

        return allDone;
    }

    /// <summary>
    /// Copies every file into the target, then recreates each subfolder under the target and
    /// recurses into it. The target is created with any missing parents. Files already in the
    /// target but absent from the source are kept.
    /// </summary>
    public static bool TryCopyDirectory(string sourceFolder, string targetFolder)
    {
        var allDone = true;
        try
        {
            var dir = new DirectoryInfo(sourceFolder);
            var targetFolderInfo = new DirectoryInfo(targetFolder);
            if (!Directory.Exists(targetFolder))
                Directory.CreateDirectory(targetFolderInfo.FullName);

            // If the source folder is missing, this enumeration throws after the target has
            // already been created. The method then returns false and leaves an empty target
            // folder.
            foreach (var srcPath in Directory.GetFiles(sourceFolder))
                try
                {
                    // Overwrite is on, so a file with the same name in the target is replaced.
                    File.Copy(srcPath, Path.Combine(targetFolder, Path.GetFileName(srcPath)), true);
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "");
                    allDone = false;
                }

            foreach (var subDir in dir.GetDirectories())
                try
                {
                    // CreateSubdirectory does not fail if the subfolder already exists, so copying
                    // into an existing tree merges into it.
                    var targetSubDir = targetFolderInfo.CreateSubdirectory(subDir.Name);
                    if (!TryCopyDirectory(subDir.FullName, targetSubDir.FullName))
                        allDone = false;
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "");
                    allDone = false;
                }
        }
        catch (Exception e)
        {
            CynobexLogMgr.LogException(e, "");
            allDone = false;
        }

        return allDone;
    }

    /// <summary>
    /// Sums file lengths in bytes, and adds subfolder totals when useSubfolders is true. For
    /// example, files of 100 and 50 bytes plus a subfolder holding a 30-byte file give 180, or 150
    /// without subfolders. A file or subfolder that fails is logged and skipped, so the total can
    /// come out low.
    /// </summary>
    public static long GetDirectorySize(string directory, bool useSubfolders = true)
    {
        try
        {
            if (!Directory.Exists(directory))
                return 0;
            long directorySize = 0;
            var directoryInfo = new DirectoryInfo(directory);
            foreach (var fileInfo in directoryInfo.GetFiles())
                try
                {
                    directorySize += fileInfo.Length;
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "");
                }

            if (useSubfolders)
            {
                var dirs = directoryInfo.GetDirectories();
                for (var i = 0; i < dirs.Length; i++)
                    try
                    {
                        // The nested call catches its own failures and returns what it counted, so
                        // one bad branch adds less instead of aborting the sum.
                        directorySize += GetDirectorySize(Path.Combine(directory, dirs[i].Name), true);
                    }
                    catch (Exception ex)
                    {
                        CynobexLogMgr.LogException(ex, "");
                    }
            }

            return directorySize;
        }
        catch (Exception ex)
        {
            CynobexLogMgr.LogException(ex, "");
            return 0;
        }
    }
}
