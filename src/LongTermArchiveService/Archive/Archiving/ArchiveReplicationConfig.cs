/*
 * Holds an archive id, a manual-replication flag and the time of the last replication launch, and
 * saves or loads them as XML. The file path is passed to each call and not stored; Serialize
 * treats a missing path as success, and both methods log errors and return false or null.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace LongTermArchiveService.Archive.Archiving
{
    [Serializable]
    public class ArchiveReplicationConfig
    {
        public Guid ArchiveId;
        
        public bool IsEnableManualReplication;
        public DateTime LastReplicationLaunchTime;

        public ArchiveReplicationConfig()
        {

        }

        public bool Serialize(string saveConfigFileName)
        {
            try
            {
                if (String.IsNullOrEmpty(saveConfigFileName))
                    return true;

                XmlSerializer ser = new XmlSerializer(typeof(ArchiveReplicationConfig));
                // Serialized into memory first, so a serializer exception leaves the file
                // untouched.
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.Serialize(ms, this);
                    return FileTransactionUtils.WriteAllBytes(saveConfigFileName, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                CynobexLogMgr.LogException(ex, "");
                return false;
            }
        }

        public static ArchiveReplicationConfig Deserialize(string loadConfigFileName)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof (ArchiveReplicationConfig));
                // A null byte array yields null, as does any parse error.
                byte[] bytes = FileTransactionUtils.ReadAllBytes(loadConfigFileName);
                if (bytes != null)
                {
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        return (ArchiveReplicationConfig) ser.Deserialize(ms);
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
    }
}
