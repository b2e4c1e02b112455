using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LongTermArchiveService.Archive.Archiving;
using LongTermArchiveService.Archive.Archiving.Helpers;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive;

//Привод для доступа к основному диску
[KostilBigFileTestIgnore]
internal class StorageDriveHdd : IStorageDrive
{
    private readonly StorageDriveInfo _storageDriveInfo;
    private readonly IExternalArchiveOccupiedSpace _externalArchiveOccupiedSpace;
    private readonly bool _readonlyMode;
    private readonly IArchiveDrivesService _archiveDrivesService;
    private readonly int _writeBufferSize;

    //Информация для настройки режима работы
    public StorageDriveInfo StorageDriveInfo => _storageDriveInfo;

    //информация о использованном месте из записей о файлах в БД
    public IExternalArchiveOccupiedSpace ExternalArchiveOccupiedSpace => _externalArchiveOccupiedSpace;

    public bool ReadonlyMode => _readonlyMode;

    /// <summary>
    /// archiveDrivesService is not null-checked; a null only surfaces as a caught, logged failure
    /// in TryGetAvailableSpaceInBytes.
    /// </summary>
    public StorageDriveHdd(
        StorageDriveInfo storageDriveInfo,
        IExternalArchiveOccupiedSpace externalArchiveOccupiedSpace,
        IArchiveDrivesService archiveDrivesService,
        int writeBufferSize,
        bool readonlyMode = false
    ) {
        if (storageDriveInfo == null) throw new ArgumentNullException(nameof(storageDriveInfo));
        if (externalArchiveOccupiedSpace == null) throw new ArgumentNullException(nameof(externalArchiveOccupiedSpace));

        _storageDriveInfo = storageDriveInfo;
        _externalArchiveOccupiedSpace = externalArchiveOccupiedSpace;
        _archiveDrivesService = archiveDrivesService;
        _readonlyMode = readonlyMode;
        _writeBufferSize = writeBufferSize;
    }

    //Получить время создания файла
    public DateTime GetFileCreationTimeUtc(IFileInitializer fileInitializer)
    {
        // Any failure building the path or reading the file info gives DateTime.MinValue.
        try
        {
            var fileInfo = new FileInfo(StorageDriveHddUtils.GetFullName(fileInitializer, _storageDriveInfo.StoragePath));
            return fileInfo.CreationTimeUtc;
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    public IReadStream CreateReadStream(IFileInitializer fileInitializer)
    {
        return ReadWriteStreamHdd.CreateReadStream(StorageDriveHddUtils.GetFullName(fileInitializer, _storageDriveInfo.StoragePath), 4096);
    }

    public IReadStream CreateReadStream(IndexInitializer indexInitializer)
    {
        return ReadWriteStreamHdd.CreateReadStream(StorageDriveHddUtils.GetFullName(indexInitializer, _storageDriveInfo.StoragePath), 4096);
    }

    public IWriteStream CreateWriteStream(IFileInitializer fileInitializer, long fileLength, bool isRepairing)
    {
        // DelayLog is given 1500, presumably a slow-call threshold, and times only the path build.
        DelayLog log = new(1500);
        log.Start("");
        var fileName = StorageDriveHddUtils.GetFullName(fileInitializer, _storageDriveInfo.StoragePath);
        log.Stop("StorageDriveHddUtils.GetFullName");
        // The path is built before the readonly check so the exception message can name the file.
        if (_readonlyMode) throw new ArchiveInternalException($"Attempt to create a file stream for an archive file in Readonly mode, on the way {fileName}");

        
        return ReadWriteStreamHdd.CreateWriteStream(fileName, fileLength, isRepairing, _writeBufferSize);
    }

    public IWriteStream CreateWriteStream(IndexInitializer indexInitializer, long fileLength)
    {
        var fileName = StorageDriveHddUtils.GetFullName(indexInitializer, _storageDriveInfo.StoragePath);
        if (_readonlyMode) throw new ArchiveInternalException($"Attempt to create a file stream to write for an archive index in Readonly mode, on the way {fileName}");
        return ReadWriteStreamHdd.CreateWriteStream(fileName, fileLength, false, _writeBufferSize);
    }

    public IWriteStream CreateWriteStream(FolderIndexInitializer folderIndexInitializer, long fileLength)
    {
        var fileName = StorageDriveHddUtils.GetFullName(folderIndexInitializer, _storageDriveInfo.StoragePath);
        if (_readonlyMode) throw new ArchiveInternalException($"Attempt to create a file stream to write to the folder index with archive files in Readonly mode, on the way {fileName}");
        
        return ReadWriteStreamHdd.CreateWriteStream(fileName, fileLength, false, _writeBufferSize);
    }

    /// <summary>
    /// Private: folder indexes are only read internally, by GetFiles.
    /// </summary>
    private IReadStream CreateReadStream(FolderIndexInitializer folderIndexInitializer)
    {
        return ReadWriteStreamHdd.CreateReadStream(StorageDriveHddUtils.GetFullName(folderIndexInitializer, _storageDriveInfo.StoragePath), 4096);
    }

    //Удалить файл
    public bool TryDeleteFile(IFileInitializer fileInitializer, out bool fileDeletedNow)
    {
        fileDeletedNow = false;
        // In readonly mode nothing is deleted and false is returned; fileDeletedNow stays false.
        if (_readonlyMode) return false;
        string fileName = string.Empty;
        try
        {
            DelayLog log = new(1500);
            log.Start("");
            fileName = StorageDriveHddUtils.GetFullName(fileInitializer, _storageDriveInfo.StoragePath);
            //если файл уже отсутствует - то возвращается TRUE
            if (!System.IO.File.Exists(fileName))
            {
                // A missing file counts as success but fileDeletedNow stays false, so callers can
                // tell an actual deletion from an already-absent file.
                return true;
            }
            //удаление файла
            System.IO.File.Delete(fileName);
            fileDeletedNow = true;
            log.Stop("StorageDriveHdd.TryDeleteFile");
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not delete the archive file on the way {fileName}");
            return false;
        }

        return true;
    }
    

    //Удалить индекс определенного файла
    public bool TryDeleteArchiveIndex(IndexInitializer indexInitializer)
    {
        if (_readonlyMode) return false;
        string fileName = string.Empty;
        try
        {
            fileName = StorageDriveHddUtils.GetFullName(indexInitializer, _storageDriveInfo.StoragePath);
            // A missing index is treated as success.
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
            }
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Unable to delete archive index on the way {fileName}");
            return false;
        }
        return true;
    }

    //Удалить индекс для папок файлов    
    public bool TryDeleteFolderIndex(FolderIndexInitializer folderIndexInitializer)
    {
        if (_readonlyMode) return false;
        try
        {
            var fileName = StorageDriveHddUtils.GetFullName(folderIndexInitializer, _storageDriveInfo.StoragePath);
            if (!System.IO.File.Exists(fileName)) return true;

            System.IO.File.Delete(fileName);
            return true;
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, "Unable to remove the index for the archive file folder.");
            return false;
        }
    }

    //Свободное место на основном диске в Байтах    
    public bool TryGetAvailableSpaceInBytes(out long result)
    {
        result = 0;

        try
        {
            // Reports the free space of the whole volume holding StoragePath, not a per-archive
            // limit; result stays 0 on failure.
            result = _archiveDrivesService.GetDriveInfoFromPath(StorageDriveInfo.StoragePath).AvailableFreeSpace;
            return true;
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not find out free space for disk {StorageDriveInfo.StoragePath}");
        }

        return false;
    }

    //Удалить папку, которая была создана для программы старой версии
    public bool TryDeleteOldFolder(MediaDescriptionInternal description, Guid folderId)
    {
        if (_readonlyMode) return false;
        string folderName = string.Empty;
        try
        {
            folderName = StorageDriveHddUtils.GetFullName(description, folderId, _storageDriveInfo.StoragePath);

            if (Directory.Exists(folderName))
            {
                // Directory.Delete without recursion throws on a non-empty folder; that error is
                // logged and the method still returns true.
                Directory.Delete(folderName);
            }
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Failed to delete the folder {folderName}.");
        }
        // Returns true even when deletion failed; only readonly mode gives false.
        return true;
    }

    //Получение идентификаторов каналов первого уровня
    public IEnumerable<Guid> GetSourceIds()
    {
        //Список идентификаторов каналов, которые получили на первом уровне
        List<Guid> sourceIds = new List<Guid>();

        string[] sourceIdFolderNames;
        string folderName = string.Empty;
        try
        {
            //полный путь к папке на основном диске
            folderName = _storageDriveInfo.StoragePath;

            //если папки с архивом нет - ничего не получим, иначе «обойдем» весь основной диск в поисках каналов на первом уровне
            if (!Directory.Exists(folderName))
            {
                // A missing storage root yields an empty list, not an error.
                return sourceIds;
            }

            //Получим имена папок каналов на первом уровне
            sourceIdFolderNames = Directory.GetDirectories(folderName);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of channel folders on the way {folderName}");
            return sourceIds;
        }

        foreach (var sourceIdFolderName in sourceIdFolderNames)
        {
            //Пропустим папку для индексов папок
            bool isSkip;
            try
            {
                // The folder-index subfolder sits beside the source folders at the top level, so
                // it is skipped by name.
                isSkip = string.Equals(Path.GetFileName(sourceIdFolderName), StorageDriveHddUtils.IndexesSubfolder, StringComparison.InvariantCultureIgnoreCase);
            }
            catch (ArgumentException ex)
            {
                ArchiveLogger.ErrorLog.LogInfoException(ex, $"Incorrect path {sourceIdFolderName}");
                continue;
            }
            if (isSkip) continue;

            // Folder names are the N-format GUIDs written by GetFullName; Guid.TryParse also
            // accepts that form.
            if (!StorageDriveHddUtils.TryParseGuid(sourceIdFolderName, out var sourceIdVal))
            {
                //Если по какой-то причине было получено имя папки, которое не удалось преобразовать в идентификатор,
                //то пропустим её, так как имя папки не похоже на имя папки с каналом
                continue;
            }

            //Добавим в список идентификаторов каналов
            sourceIds.Add(sourceIdVal);
        }

        return sourceIds;
    }

    //Получение типа архивов
    public IEnumerable<ArchiveTypes> GetArchiveTypes(Guid sourceId)
    {
        //Список идентификаторов типов архивов, доступных по указанному каналу на текущем диске
        List<ArchiveTypes> archiveTypes = new List<ArchiveTypes>();
        //пытаемся получить имя папки первого уровня
        string[] archiveTypeFolderNames;
        string folderName = string.Empty;
        try
        {
            folderName = Path.Combine(_storageDriveInfo.StoragePath, sourceId.ToString("N"));

            //если папка первого уровня соответствующего канала не существует — то ничего не получим
            if (!Directory.Exists(folderName))
            {
                return archiveTypes;
            }

            //Получим имена папок второго уровня
            archiveTypeFolderNames = Directory.GetDirectories(folderName);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of folders on the way {folderName}");
            return archiveTypes;
        }

        //переберем все имена папок типа архивов
        foreach (string archiveTypeFolderName in archiveTypeFolderNames)
        {
            //получим тип архива
            if (!StorageDriveHddUtils.TryParseInt(archiveTypeFolderName, out int archiveTypeInt)) continue;

            //убедимся, что тип архива допустим для выбора
            if (!Enum.IsDefined(typeof(ArchiveTypes), archiveTypeInt)) continue;
            //Сформируем элемент списка
            var archiveType = (ArchiveTypes)archiveTypeInt;

            //Добавим в список
            archiveTypes.Add(archiveType);
        }

        return archiveTypes;
    }

    //получить типы носителей
    public IEnumerable<MediaTypeWithThinningLayer> GetMediaTypesWithThinningLayer(Guid sourceId, ArchiveTypes archiveType)
    {
        List<MediaTypeWithThinningLayer> mediaTypesWithThinningLayer = new List<MediaTypeWithThinningLayer>();
        //пытаемся получить имя папки второго уровня
        string[] mediaTypeFolderNames;
        string folderName = string.Empty;
        try
        {
            folderName = Path.Combine(_storageDriveInfo.StoragePath, sourceId.ToString("N"),
                ((int)archiveType).ToString(CultureInfo.InvariantCulture));

            //если папка первого и второго уровня соответствующего канала не существует — то ничего не получим
            if (!Directory.Exists(folderName))
            {
                return mediaTypesWithThinningLayer;
            }

            //Получим имена папок третьего уровня
            mediaTypeFolderNames = Directory.GetDirectories(folderName);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of folders on the way {folderName}");
            return mediaTypesWithThinningLayer;
        }

        //переберем все имена папок типа носителей
        foreach (string mediaTypeFolderName in mediaTypeFolderNames)
        {
            //получим тип носителя
            var splitFolderName = Path.GetFileName(mediaTypeFolderName).Split('.');
            // Note that for a name like "2.1", only the folder's own name is split, so "2" is
            // parsed as the media type and "1" as the thinning layer.
            if (!StorageDriveHddUtils.TryParseInt(splitFolderName[0], out int mediaTypeInt)) continue;

            //убедимся, что тип носителя допустим для выбора
            if (!Enum.IsDefined(typeof(MediaTypes), mediaTypeInt)) continue;

            //Сформируем элемент списка
            var mediaType = (MediaTypes)mediaTypeInt;

            // A name with a thinning suffix that is not an integer is skipped, not reported as
            // layer 0.
            if (splitFolderName.Length > 1)
            {
                //получим слой прореживания, если прореживание есть
                if (int.TryParse(splitFolderName[1], out var thinningLayer))
                {
                    mediaTypesWithThinningLayer.Add(new MediaTypeWithThinningLayer(mediaType, thinningLayer));
                }
            }
            else
            {
                // No suffix means thinning layer 0.
                mediaTypesWithThinningLayer.Add(new MediaTypeWithThinningLayer(mediaType, 0));
            }
        }
        return mediaTypesWithThinningLayer;
    }

    //Получение идентификаторов папок
    public IEnumerable<Guid> GetFileFolders(Guid sourceId, ArchiveTypes archiveType, MediaTypeWithThinningLayer mediaTypeWithThinningLayer)
    {
        //список идентификаторов папок файлов
        List<Guid> fileFolderIds = new List<Guid>();
        //Пытаемся получить имя папки третьего уровня
        string[] fileFolderNames;
        string folderName = string.Empty;
        try
        {
            folderName = Path.Combine(StorageDriveInfo.StoragePath, sourceId.ToString("N"),
                ((int)archiveType).ToString(CultureInfo.InvariantCulture),
                mediaTypeWithThinningLayer.DirectoryName);

            //если папка третьего уровня соответствующего канала не существует — то ничего не получим
            if (!Directory.Exists(folderName))
            {
                return fileFolderIds;
            }

            //Получим имена папок четвертого уровня
            fileFolderNames = Directory.GetDirectories(folderName);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of folders on the way {folderName}");
            return fileFolderIds;
        }

        //переберем все имена папок файлов
        foreach (var fileFolderName in fileFolderNames)
        {
            if (!StorageDriveHddUtils.TryParseGuid(fileFolderName, out var fileFolderId)) continue;

            //Запишем идентификатор полученной папки
            fileFolderIds.Add(fileFolderId);
        }

        return fileFolderIds;
    }

    //Получить идентификаторы файлов
    public IEnumerable<Guid> GetFiles(Guid sourceId, ArchiveTypes archiveType,
        MediaTypeWithThinningLayer mediaTypeWithThinningLayer, Guid folderId)
    {
        string fileName = string.Empty;
        try
        {
            fileName = Path.Combine(
                StorageDriveInfo.StoragePath,
                sourceId.ToString("N"),
                ((int)archiveType).ToString(CultureInfo.InvariantCulture),
                mediaTypeWithThinningLayer.DirectoryName,
                folderId.ToString("N") + StorageDriveHddUtils.FolderIndexExtension);

            // The folder index file, if present, is read instead of listing the folder; the
            // directory listing is only the fallback.
            if (System.IO.File.Exists(fileName))
            {
                var folderIndexInitializer = new FolderIndexInitializer(
                    new MediaDescriptionInternal(archiveType, mediaTypeWithThinningLayer.MediaTypes, sourceId,
                        mediaTypeWithThinningLayer.ThinningLayer), folderId);

                //Получим индекс папки и вернем его FileIds
                using (var stream = CreateReadStream(folderIndexInitializer))
                {
                    // The whole file is read in one call, so its length must fit in an int.
                    BytesConvertingUtils.FromBytes(stream.Read((int)stream.Length), 0, out FolderIndex folderIndex);
                    return folderIndex.FileIds;
                }
            }

        }
        catch (Exception ex)
        {
            // A failed or corrupt index read is logged and falls through to the directory listing.
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not read the index for the archive file folder on the way {fileName}.");
        }

        //список идентификаторов файлов
        List<Guid> fileIds = new List<Guid>();
        string folderName = string.Empty;
        try
        {
            folderName = Path.Combine(StorageDriveInfo.StoragePath,
                sourceId.ToString("N"),
                ((int)archiveType).ToString(CultureInfo.InvariantCulture),
                mediaTypeWithThinningLayer.DirectoryName,
                folderId.ToString("N"));

            //если папки уровня файлов нет - то ничего не получим
            if (!Directory.Exists(folderName))
            {
                return fileIds;
            }

            //Получим имена файлов
            var fileNames = Directory.GetFiles(folderName);
            //Все имена, полученные в пути - ищем все GUID
            foreach (var fileNameIt in fileNames)
            {
                // Each file is named by its FileId in N format with no extension.
                if (!StorageDriveHddUtils.TryParseGuid(fileNameIt, out var id)) continue;

                fileIds.Add(id);
            }
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of files on the way {folderName}");
        }

        //формируем список файлов
        return fileIds;
    }

    //Получить идентификаторы папок для индексов 
    public IEnumerable<Guid> GetIndexFolders()
    {
        //список для хранения GUID папок хранения индексов файлов
        List<Guid> indexFolderIds = new List<Guid>
        {
            //GUID для индексов, лежащих вне папок с индексами
            Guid.Empty
        };

        string[] indexFolderNames;
        string folderName = string.Empty;
        try
        {
            folderName = Path.Combine(StorageDriveInfo.StoragePath, StorageDriveHddUtils.IndexesSubfolder);

            //если папка не существует - то возвращаем список
            if (!Directory.Exists(folderName))
            {
                return indexFolderIds;
            }

            //получаем поддиректории
            indexFolderNames = Directory.GetDirectories(folderName);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Failed to get a list of folders indexes on the way {folderName}");
            return indexFolderIds;
        }

        foreach (var indexFolderName in indexFolderNames)
        {
            if (!StorageDriveHddUtils.TryParseGuid(indexFolderName, out var indexFolderId)) continue;

            //Запишем идентификатор полученной папки
            indexFolderIds.Add(indexFolderId);
        }

        return indexFolderIds;
    }

    //Получить индекс файлов
    public IEnumerable<Guid> GetIndexes(Guid folderId)
    {
        DelayLog log = new DelayLog(1000);
        log.Start("");
        //Создаем список для хранения GUID
        List<Guid> indexIds = new List<Guid>();

        //имя файлов с индексами
        string[] fileNames;
        string folderName = string.Empty;
        try
        {
            // Guid.Empty maps to the index subfolder itself, matching GetFullName for
            // IndexInitializer.
            folderName = Path.Combine(StorageDriveInfo.StoragePath,
                StorageDriveHddUtils.IndexesSubfolder, folderId == Guid.Empty ? string.Empty : folderId.ToString("N"));

            //если папка не найдена, то возвращаем пустой список
            if (!Directory.Exists(folderName))
            {
                return indexIds;
            }

            //Возвращаем имена файлов индексов
            fileNames = Directory.GetFiles(folderName, "*" + StorageDriveHddUtils.IndexExtension);
        }
        catch (Exception ex)
        {
            ArchiveLogger.ErrorLog.LogInfoException(ex, $"Could not get a list of indexes on the way {folderName}");
            return indexIds;
        }

        foreach (var fileName in fileNames)
        {
            if (!StorageDriveHddUtils.TryParseGuid(fileName, out var indexId)) continue;
            indexIds.Add(indexId);
        }

        // Not reached on the early returns, so slow empty or failing lookups go untimed.
        log.Stop("GetIndexes");
        return indexIds;
    }
}
