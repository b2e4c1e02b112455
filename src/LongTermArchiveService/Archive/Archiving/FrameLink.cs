/*
 * Serializable reference to a stored frame: its source id, its timestamp and the physicLink bytes
 * that locate it.
 */
using System;

namespace LongTermArchiveService.Archive.Archiving
{
    [Serializable]
    public class FrameLink
    {
        public Guid srcid;
        public DateTime timestmp;
        public byte[] physicLink;

        public FrameLink(Guid srcid, DateTime timestmp, byte[] physicLink)
        {
            this.srcid=srcid;
            this.timestmp = timestmp;
            this.physicLink = physicLink;
        }        
    }
}
