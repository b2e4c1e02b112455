/*
 * Wraps file writes, reads, deletes and existence checks so that failures come back as return
 * values instead of exceptions. Writes and deletes report success as a bool, and reads return null
 * when nothing can be read. Only FileExists logs the exception it catches.
 */
namespace LongTermArchiveService.Archive;

public class FileTransactionUtils
{
    public static bool WriteAllBytes(string filePath, byte[] bytes)
    {
        // An empty path or null data counts as success, and nothing is written.
        if (string.IsNullOrEmpty(filePath) || bytes == null)
        {
            return true;
        }

        try
        {
            var directoryName = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directoryName) && false == Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            // FileMode.Create truncates an existing file. FileShare.ReadWrite lets other handles
            // read and write the file while it is open here.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the data through the OS cache to disk before success is reported.
            fs.Flush(true);
            return true;
        }
        catch (Exception)
        {
            // Any failure, such as a denied directory creation or a locked file, becomes false and
            // is not logged.
            return false;
        }
    }

    public static byte[] ReadAllBytes(string filePath)
    {
        try
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            if (File.Exists(filePath))
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var binData = new byte[fs.Length];
                fs.Read(binData, 0, binData.Length);
                return binData;
            }
        }
        catch (Exception)
        {
        }
        // Null is returned for an empty path, a missing file or any exception.
        return null;
    }

    public static bool DeleteFileIfExists(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return true;
        }

        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    public static bool FileExists(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        try
        {
            if (File.Exists(filePath))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            // This is the only method in the class that logs what it swallows. It still reports
            // false.
            CynobexLogMgr.LogException(ex, "");
        }

        return false;
    }
}
