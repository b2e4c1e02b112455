/*
 * Holds a start time, end time and channel id for an archive interval as an immutable value.
 * Equality looks only at calendar dates and the channel. Ordering uses the full start time, then
 * the full end time. IsOverlapping tests at day granularity whether two ranges touch or overlap.
 */
using System;
using System.Runtime.Serialization;
using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.Archiving;

[Serializable]
public class ArchiveDateTimeInterval: IEquatable<ArchiveDateTimeInterval>, IComparable<ArchiveDateTimeInterval>
{   
    #region Props
    
    /// <summary>
    /// [OptionalField] lets serialized data that lacks this field still deserialize, leaving the
    /// default DateTime in place.
    /// </summary>
    [OptionalField]
    private readonly DateTime _startArchiveDateTime;

    public DateTime StartArchiveDateTime
    {
        get
        {
            return _startArchiveDateTime;
        }
    }
    
    [OptionalField]
    private readonly DateTime _endArchiveDateTime;

    public DateTime EndArchiveDateTime
    {
        get
        {
            return _endArchiveDateTime;
        }
    }
    

    [OptionalField]
    private readonly Guid _channelId;

    public Guid ChannelId
    {
        get
        {
            return _channelId;
        }
    }
    #endregion
   

    public ArchiveDateTimeInterval(DateTime startArchiveDateTime, DateTime endArchiveDateTime, Guid channelId)
    {
        _startArchiveDateTime = startArchiveDateTime;
        _endArchiveDateTime = endArchiveDateTime;
        _channelId = channelId;
    }

    public bool Equals(ArchiveDateTimeInterval? other)
    {
        if (other == null)
            return false;

        // Time of day is dropped, so 10:00 and 23:59 on the same date compare equal here even
        // though CompareTo orders them differently.
        if (_startArchiveDateTime.Date.Equals(other.StartArchiveDateTime.Date) &&
            _endArchiveDateTime.Date.Equals(other.EndArchiveDateTime.Date) &&
            _channelId.Equals(other.ChannelId))
            return true;

        return false;
    }

    public int CompareTo(ArchiveDateTimeInterval? other)
    {
        int ret = _startArchiveDateTime.CompareTo(other.StartArchiveDateTime);

        if (ret != 0)
        return ret;

        return _endArchiveDateTime.CompareTo(other.EndArchiveDateTime);
    }

    /// <summary>
    /// Перекрываются в одну часть 1 день или любой промежуток между днями
    /// </summary>
    public bool IsOverlapping(ArchiveDateTimeInterval? other)
    {
        if (other == null)
            return false;
        
        // Both gaps are counted in whole days between dates. Example: this covers the 10th to the
        // 12th. If other ends on the 9th, 10 − 9 = 1, so adjacent days count as overlapping. If
        // other ends on the 8th, the gap is 2 and the result is false.
        return ((StartArchiveDateTime.Date - other.EndArchiveDateTime.Date).Days <= 1) && !((other.StartArchiveDateTime.Date - EndArchiveDateTime.Date).Days > 1);
    }

    /// <summary>
    /// Конвертирует дату в локальную
    /// </summary>
    /// <returns>Дата в локальном измерении</returns>
    public ArchiveDateTimeInterval ToLocalDateTime()
    {
        // ToLocalTime converts Unspecified values as if they were UTC and returns Local values
        // unchanged; the channel is carried over as is.
        var archiveDatetimeIntervalStart = _startArchiveDateTime.ToLocalTime();
        var archiveDatetimeIntervalEnd = _endArchiveDateTime.ToLocalTime();

        return new ArchiveDateTimeInterval(archiveDatetimeIntervalStart, archiveDatetimeIntervalEnd, ChannelId);
    }
}
