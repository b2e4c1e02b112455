/*
 * Holds an archive's settings and saves or loads them as XML: its identifier, queue, file, cache
 * and write sizes, semaphore and load-parallelism options, and nested Firebird and PostgreSQL
 * connection settings. Serialize writes the whole object through XmlSerializer to the save path
 * kept from construction or from Deserialize. Deserialize reads one file and attaches a save path
 * given separately, so a config can be loaded from one file and saved to another. Both methods log
 * failures and return false or null instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace LongTermArchiveService.Archive.Archiving
{
    [Serializable]
    [KostilBigFileTestIgnore]
    public class ArchiveConfig
    {
        public Guid ArchiveId;

        /// <summary>
        /// Private, so XmlSerializer never writes it; Deserialize restores it from its first
        /// argument, and when it is null or empty Serialize writes nothing.
        /// </summary>
        [NonSerialized]
        private string _saveConfigFileName;
        public bool IsRebootIfArchiveProblemDetected; // Вызывать ресет сервиса архива при возникновении проблем в БД
        public DateTime? NewArchiveStartTime = null; // Указывает, является ли этот архив пересозданным.

        /// <summary>
        /// [OptionalField] only matters for the binary formatter; with XmlSerializer, an element
        /// missing from an older file leaves the field at its initializer, here 0.
        /// </summary>
        [OptionalField]
        public int ArchiveQueueSize; // Размер очереди, используемой архивом.

        [OptionalField]
        public int ArchiveFileSizeInMb;

        [OptionalField]
        public int ArchiveQueueSizeInMb;

        [OptionalField]
        public int FileLinksCacheSizeMb;

        [OptionalField]
        public int DeletePortionFilesCount;

        [OptionalField]
        public int DelayLogTimeoutMs;

        [OptionalField]
        public double TailFragmentationInMinutes;

        [OptionalField]
        public int SequentialWriteFramesCount;

        [OptionalField]
        public int ArchiveWriteBufferInBytes;

        /// <summary>
        /// Each instance gets its own options from GetDefaultOptions; an XML file containing this
        /// element replaces them, one without it keeps them.
        /// </summary>
        [OptionalField]
        public SemaphoreOptions SemaphoreOptions = SemaphoreOptions.GetDefaultOptions();

        /// <summary>
        /// Initializer values such as 6 here and 30 days below survive loading an XML file that
        /// lacks the element.
        /// </summary>
        [OptionalField]
        public int MaxParallelTaskForLoadArchive = 6;

        [OptionalField]
        public double ArchiveMaxHoleSizeForDeepnessCalculationInDays = 30d;

        #region constructor

        /// <summary>
        /// Создает конфигурацию архива с использованием настроек по умолчанию.
        /// </summary>
        private ArchiveConfig()
            : this (string.Empty, Guid.Empty)
        { }

        /// <summary>
        /// Создает конфигурацию архива с использованием настроек по умолчанию.
        /// </summary>
        public ArchiveConfig(string saveConfigFileName)
            : this (saveConfigFileName, Guid.Empty)
        { }

        /// <summary>
        /// Создает конфигурацию архива с заданным идентификатором.
        /// </summary>
        public ArchiveConfig(string saveConfigFileName, Guid archiveId)
        {
            _saveConfigFileName = saveConfigFileName;
            ArchiveId = archiveId;
        }

        #endregion

        /// <summary>
        /// Nested settings become child elements of the same XML document; neither nested class
        /// declares a constructor, so both get the public parameterless one XmlSerializer needs.
        /// </summary>
        public ArchiveFirebirdConfig FirebirdConfig = new ArchiveFirebirdConfig();

        [Serializable]
        public class ArchiveFirebirdConfig
        {
            public bool AutoSelectServerType = true;
            public bool IsForceUseService;
            public bool IsEmbedded = true;

            public bool IsLocalDatabaseStorage = true;
            public string Ip = "127.0.0.1";
            public int Port = 3050;
            public string User = "SYSDBA";
            public string Password = "masterkey";
            public string DatabaseStoragePath = @"c:\";

            public int ConnectionTimeoutSeconds = 60;
            public int ConnectionLifeTimeSeconds = 60;

            public bool Pooling;
            public int MaxPoolSize = 150;
            public int MinPoolSize;

            public bool DisableForOldVersion;
        }

        public ArchivePostgreSqlConfig PostgreSqlConfig = new ArchivePostgreSqlConfig();

        [Serializable]
        public class ArchivePostgreSqlConfig
        {
            public string Ip = "127.0.0.1";
            public int Port = 5432;
            public string User = "postgres";
            public string Password = "masterkey";
        }

        public bool Serialize()
        {
            try
            {
                // A config with no save path counts as saved: true is returned and nothing is
                // written.
                if (String.IsNullOrEmpty(_saveConfigFileName))
                    return true;

                XmlSerializer ser = new XmlSerializer(typeof (ArchiveConfig));
                // Serializing into memory first means nothing reaches the file if XmlSerializer
                // throws midway; only the complete byte array goes to WriteAllBytes, whose result
                // becomes the return value.
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.Serialize(ms, this);
                    return FileTransactionUtils.WriteAllBytes(_saveConfigFileName, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "");
                return false;
            }
        }

        /// <summary>
        /// fileName is the file read; saveConfigFileName is where later Serialize calls write.
        /// </summary>
        public static ArchiveConfig Deserialize(string saveConfigFileName, string fileName)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof (ArchiveConfig));
                byte[] bytes = FileTransactionUtils.ReadAllBytes(fileName);
                // A null byte array from ReadAllBytes yields null, as does any exception below.
                if (bytes != null)
                {
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        ArchiveConfig config = (ArchiveConfig) ser.Deserialize(ms);
                        if (config != null)
                        {
                            config._saveConfigFileName = saveConfigFileName;
                        }

                        return config;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "");
                return null;
            }
        }

        /// <summary>
        /// Returns a fresh instance on each call, so a caller can change it without affecting any
        /// other config.
        /// </summary>
        public static ArchivePostgreSqlConfig GetDefaultPostgreSqlConfig()
        {
            return new ArchivePostgreSqlConfig();
        }
    }
}
