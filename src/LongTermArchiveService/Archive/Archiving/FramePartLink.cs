/*
 * Serializable link to a region of a frame. It extends FrameLink with an id, a rectangle, index
 * bytes and grouping fields, and CompareByTime orders links by timestamp.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows;
using LongTermArchiveService.Archive.Analysis;
using Rect = System.Windows.Rect;

namespace LongTermArchiveService.Archive.Archiving;

[Serializable]
public class FramePartLink : FrameLink
{
    public Guid id;
    private RectangleF positionF;
    public byte[] index;
		
    /// <summary>
    /// Converts between the double-based WPF Rect and the stored float RectangleF, so values lose
    /// precision when set.
    /// </summary>
    public Rect position
    {
        get {
            Rect rect = new Rect();
            var pF = positionF;
            rect = new Rect(pF.Left, pF.Top, pF.Width, pF.Height); 

            return rect;

        }
        set
        {
            positionF = new RectangleF((float)value.Left, (float)value.Top, (float) value.Width, (float)value.Height);
        }
    }

    public RectangleF PositionF
    {
        get
        {
            return positionF;
        }
        set
        {
            positionF = value;
        }
    }

    public FramePartLink(Guid id, Guid srcid, DateTime timestmp, byte[] physicLink, Rect position, byte[] index, FramePartLinkType partLinkType = FramePartLinkType.CustomObject)
        : base(srcid, timestmp, physicLink)
    {
        this.id = id;
        this.position = position;
        this.index = index;
        FramePartLinkType = partLinkType;
    }

    /// <summary>
    /// Unlike the other constructor, leaves index null.
    /// </summary>
    public FramePartLink(Guid id, Guid srcid, DateTime timestmp, byte[] physicLink, RectangleF positionF)
        : base(srcid, timestmp, physicLink)
    {
        this.id = id;
        this.positionF = positionF;
        FramePartLinkType = FramePartLinkType.CustomObject;
    }

    /// <summary>
    /// Returns 0 for the same reference, including two nulls. A null sorts before any link;
    /// otherwise the timestamps decide.
    /// </summary>
    public static int CompareByTime(FramePartLink l1, FramePartLink l2)
    {
        //если это одно и тоже значение
        if (l1 == l2)
        {
            return 0;
        }

        if (l1 == null)
        {
            return -1;
        }

        if (l2 == null)
        {
            return 1;
        }

        return DateTime.Compare(l1.timestmp, l2.timestmp);
    }

    /// <summary>
    /// OptionalField lets data serialized without these fields still deserialize; the fields are
    /// then left at their default values.
    /// </summary>
    [OptionalField]
    public double ColorDistance;

    [OptionalField]
    public Guid GroupId;

    [OptionalField]
    public int GroupMemberCount;

    [OptionalField]
    public int GroupMemberNumber;
		
    [OptionalField]
    public FramePartLinkType FramePartLinkType;
}
