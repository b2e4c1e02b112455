/*
 * Describes one logic drive of an archive and persists it as XML: its ids, base directory,
 * tablespace location and maximum file size, the id and time range of a previous and a current
 * database, and a list of per-database time ranges. Every property accessor, the initialization
 * helpers and Serialize lock the instance, so each single read or write is atomic and multi-field
 * updates such as CurInit are seen whole. Setters raise an IsChanged flag that is never written to
 * XML. NewArchive_CurUpdateTimes widens the time range of the last ArchiveDbConfig entry as data
 * is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace LongTermArchiveService.Archive.Archiving
{
    /// <summary>
    /// One database's time span, id, not-initialized flag and version; every member is a public
    /// read-write property, so each becomes an XML element.
    /// </summary>
    [Serializable]
    public class ArchiveDbConfig
    {
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }
        public Guid DbId { get; set; }

        public bool NotInitialized { get; set; }
        public int DbVersion { get; set; }

        /// <summary>
        /// Static, so it is not part of the XML; each entry's DbVersion is stored on its own.
        /// </summary>
        public static int CurrentDbVersion = 2;
    }

    [Serializable]
    public class ArchiveLogicDriveConfig
    {
        /// <summary>
        /// XmlSerializer does not write private fields; the public properties below carry these
        /// values into and out of XML.
        /// </summary>
        private Guid archiveLogicDriveId;

        [OptionalField]
        private bool isTemporalArchive = false;
        /// <summary>
        /// Set by the constructors and by every setter except IsTemporalArchive's, and nothing in
        /// this class sets it back to false. Because XmlSerializer fills a loaded object through
        /// the setters, a freshly loaded config also reports IsChanged as true.
        /// </summary>
        [NonSerialized]
        private bool _isChanged = false;

        private bool isUseFirebird;
        private Guid archiveId;
        private Guid ringId;
        private string archiveBaseDirectory;
        
        private string tablespaceLocation;

        private Guid prevId;
        private DateTime prevStartTime;
        private DateTime prevFinishTime;

        private Guid curId;
        private DateTime curStartTime;
        private DateTime curFinishTime;

        [NonSerialized]
        private string _saveConfigFileName;

        /// <summary>
        /// The 2048 MB default stays when the XML has no MaxArchiveFileSizeMb element.
        /// </summary>
        private int maxArchiveFileSizeMb = 2048;

        /// <summary>
        /// Items are written as ArchiveDbConfig elements inside an ArchiveDbConfigList element.
        /// This property takes no lock; NewArchive_CurUpdateTimes reads the list while holding the
        /// instance lock.
        /// </summary>
        [XmlArray("ArchiveDbConfigList"), XmlArrayItem(typeof(ArchiveDbConfig), ElementName = "ArchiveDbConfig")]
        public List<ArchiveDbConfig> ArchiveDbConfigList { get; set; }

        #region Get/Set
        
        public Guid ArchiveLogicDriveId
        {
            get
            {
                // Each accessor locks only for its own read or write, so reading two properties in
                // a row is not atomic; a caller needing a consistent pair must lock the instance
                // itself. Serialize holds this same lock while XmlSerializer calls these getters
                // on the same thread, which works because Monitor locks are re-entrant.
                lock (this)
                {
                    return archiveLogicDriveId;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    archiveLogicDriveId = value;
                }
            }
        }

        public bool IsTemporalArchive
        {
            get
            {
                lock (this)
                {
                    return isTemporalArchive;
                }
            }
            // Unlike the other setters, this one leaves IsChanged as it is.
            set
            {
                lock (this)
                {
                    isTemporalArchive = value;
                }
            }
        }

        /// <summary>
        /// Read-only, so XmlSerializer skips it.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                lock (this)
                {
                    return _isChanged;
                }
            }
        }

        public bool IsUseFirebird
        {
            get
            {
                lock (this)
                {
                    return isUseFirebird;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    isUseFirebird = value;
                }
            }
        }

        public Guid ArchiveId
        {
            get
            {
                lock (this)
                {
                    return archiveId;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    archiveId = value;
                }
            }
        }

        public Guid RingId
        {
            get
            {
                lock (this)
                {
                    return ringId;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    ringId = value;
                }
            }
        }

        public string ArchiveBaseDirectory
        {
            get
            {
                lock (this)
                {
                    return archiveBaseDirectory;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    archiveBaseDirectory = value;
                }
            }
        }

        public int MaxArchiveFileSizeMb
        {
            get
            {
                lock (this)
                {
                    return maxArchiveFileSizeMb;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    maxArchiveFileSizeMb = value;
                }
            }
        }

        public string TablespaceLocation
        {
            get
            {
                lock (this)
                {
                    return tablespaceLocation;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    tablespaceLocation = value;
                }
            }
        }

        public Guid PrevId
        {
            get
            {
                lock (this)
                {
                    return prevId;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    prevId = value;
                }
            }
        }

        public DateTime PrevStartTime
        {
            get
            {
                lock (this)
                {
                    return prevStartTime;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    prevStartTime = value;
                }
            }
        }

        public DateTime PrevFinishTime
        {
            get
            {
                lock (this)
                {
                    return prevFinishTime;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    prevFinishTime = value;
                }
            }
        }

        public Guid CurId
        {
            get
            {
                lock (this)
                {
                    return curId;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    curId = value;
                }
            }
        }

        public DateTime CurStartTime
        {
            get
            {
                lock (this)
                {
                    return curStartTime;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    curStartTime = value;
                }
            }
        }

        public DateTime CurFinishTime
        {
            get
            {
                lock (this)
                {
                    return curFinishTime;
                }
            }
            set
            {
                lock (this)
                {
                    _isChanged = true;
                    curFinishTime = value;
                }
            }
        }

        #endregion

        #region Construc

        /// <summary>
        /// Создает конфигурацию одной архивной базы данных, с использованием настроек по умолчанию.
        /// </summary>
        private ArchiveLogicDriveConfig()
            : this(string.Empty, Guid.Empty, Guid.Empty, string.Empty)
        { }

        /// <summary>
        /// Создает конфигурацию одной архивной базы данных, с использованием настроек по умолчанию.
        /// </summary>
        public ArchiveLogicDriveConfig(string saveConfigFileName)
            : this(saveConfigFileName, Guid.Empty, Guid.Empty, string.Empty)
        { }

        /// <summary>
        /// Создает конфигурацию одной архивной базы данных, с использованием заданных параметров.
        /// </summary>
        /// <param name="archiveLogicDriveId"></param>
        /// <param name="archiveBaseDirectory"></param>
        public ArchiveLogicDriveConfig(string saveConfigFileName,
            Guid archiveLogicDriveId,
            Guid ringId,
            string archiveBaseDirectory)
        {
            // A new config starts with IsChanged true and an empty list, while the prev and cur
            // ids and times keep their defaults (DateTime.MinValue for the times) until CurInit or
            // the setters assign them.
            lock (this)
            {
                _isChanged = true;

                _saveConfigFileName = saveConfigFileName;

                this.archiveLogicDriveId = archiveLogicDriveId;

                this.ringId = ringId;
                this.archiveBaseDirectory = archiveBaseDirectory;
                // The list exists from construction, so entries can be added at once;
                // NewArchive_CurUpdateTimes still checks for null because the setter accepts null.
                this.ArchiveDbConfigList = new List<ArchiveDbConfig>();
            }
        }

        #endregion Construc

        #region Initialization

        /// <summary>
        /// Sets the current id and both times under one lock, so no reader sees a new id paired
        /// with old times.
        /// </summary>
        public void CurInit(Guid currentId, DateTime currentStartTime, DateTime currentFinishTime)
        {
            lock (this)
            {
                _isChanged = true;
                curId = currentId;
                curStartTime = currentStartTime;
                curFinishTime = currentFinishTime;
            }
        }

        /// <summary>
        /// Resets the previous slot to an empty id and DateTime.MinValue times in one locked step;
        /// CurClear does the same for the current slot.
        /// </summary>
        public void PrevClear()
        {
            lock (this)
            {
                _isChanged = true;
                prevId = Guid.Empty;
                prevStartTime = DateTime.MinValue;
                prevFinishTime = DateTime.MinValue;
            }
        }

        public void CurClear()
        {
            lock (this)
            {
                _isChanged = true;
                curId = Guid.Empty;
                curStartTime = DateTime.MinValue;
                curFinishTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Widens the time range of the last ArchiveDbConfig so it includes savedTime; earlier
        /// entries are never touched. Example: a last entry marked NotInitialized gets Start =
        /// Finish = 10:00 for savedTime 10:00 and becomes initialized; a later 10:05 moves Finish
        /// to 10:05, 09:58 moves Start to 09:58, and 10:02 changes nothing.
        /// </summary>
        public void NewArchive_CurUpdateTimes(DateTime savedTime)
        {
            lock (this)
            {
                // IsChanged is raised before any check, so a call that changes nothing (null or
                // empty list, too-early time) still marks the config changed.
                _isChanged = true;
                if (ArchiveDbConfigList != null && ArchiveDbConfigList.Count > 0)
                {
                    // A savedTime at or below DateTimeUtils.MinDateTime is ignored, so it never
                    // becomes a range bound.
                    if (savedTime <= DateTimeUtils.MinDateTime)
                    {
                        return;
                    }

                    var lastConfig = ArchiveDbConfigList.Last();
                    if (lastConfig.NotInitialized)
                    {
                        lastConfig.StartTime = savedTime;
                        lastConfig.FinishTime = savedTime;
                        lastConfig.NotInitialized = false;
                    }

                    // An initialized entry whose start or finish is still at or below the minimum
                    // gets that bound from savedTime first, so the widening below never compares
                    // against an unset bound.
                    if (lastConfig.StartTime <= DateTimeUtils.MinDateTime)
                    {
                        lastConfig.StartTime = savedTime;
                    }

                    if (lastConfig.FinishTime <= DateTimeUtils.MinDateTime)
                    {
                        lastConfig.FinishTime = savedTime;
                    }

                    if (savedTime > lastConfig.FinishTime)
                    {
                        lastConfig.FinishTime = savedTime;
                    }

                    if (savedTime < lastConfig.StartTime)
                    {
                        lastConfig.StartTime = savedTime;
                    }
                }
            }
        }

        #endregion

        #region Serialize/Deserialize

        public bool Serialize()
        {
            // Serialization holds the instance lock throughout, so setters on other threads wait
            // and the XML reflects one state.
            lock (this)
            {
                try
                {
                    // No save path: reported as success without writing.
                    if (String.IsNullOrEmpty(_saveConfigFileName))
                        return true;

                    XmlSerializer ser = new XmlSerializer(typeof (ArchiveLogicDriveConfig));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ser.Serialize(ms, this);
                        // Bytes are built in memory first, so a serializer exception leaves the
                        // file untouched.
                        return FileTransactionUtils.WriteAllBytes(_saveConfigFileName, ms.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    CynobexLogMgr.LogException(ex, "");
                    return false;
                }
            }
        }

        /// <summary>
        /// Загружает конфигурацию архивной базы данных из файла.
        /// </summary>
        /// <param name="saveConfigFileName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static ArchiveLogicDriveConfig Deserialize(string saveConfigFileName, string fileName)
        {
            // Returns null after logging on a null byte array or any parse error; otherwise the
            // save path is set to saveConfigFileName, not fileName.
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof (ArchiveLogicDriveConfig));
                byte[] bytes = FileTransactionUtils.ReadAllBytes(fileName);
                if (bytes != null)
                {
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        ArchiveLogicDriveConfig config = (ArchiveLogicDriveConfig) ser.Deserialize(ms);
                        if (config != null)
                        {
                            // Locked like every other field write, although no other thread can
                            // reach the new object yet.
                            lock (config)
                            {
                                config._saveConfigFileName = saveConfigFileName;
                            }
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

        #endregion
    }
}
