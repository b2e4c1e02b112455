/*
 * Fixed-size binary header placed before each archived frame record. ToByteArray writes it and
 * FromByteArray parses it, using the same field order: next position, BodySize, previous position,
 * frame id (24 bytes), source id (16), timestamp (8), then frame type, encoding format and
 * BodyHeaderSize (4 each). Both methods log failures and report them as null or false instead of
 * throwing.
 */
using System;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.Archiving;

public class ArchiveDataHeader
{
    /// <summary>
    /// Readers allocate and read exactly this many bytes. The layout takes 64 bytes plus twice
    /// ArchivePos.Len, so a new field means changing this value and both methods together.
    /// </summary>
    public static int Len = 112;
    //entire length: 112 byte
    public FrameId frameId;
    
    public Guid srcId;
    
    public DateTime timeStamp;

    public FrameTypes frameType;

    public FrameEncodingFormats encodingFormat;

    /// <summary>
    /// Length of the payload plus the additional data, not counting this header.
    /// </summary>
    public int BodySize;

    /// <summary>
    /// Length of the additional data stored after the payload; 0 when the frame has none.
    /// </summary>
    public int BodyHeaderSize;

    public ArchivePos PrevArchivePos;
    public ArchivePos NextArchivePos;

    /// <summary>
    /// Integers go through BitConverter, so their byte order is the machine's. The timestamp goes
    /// through ToBinary, so its DateTimeKind survives the round trip.
    /// </summary>
    public ReusableArray<byte> ToByteArray()
    {
        try
        {
            ReusableArray<byte> res = new ReusableArray<byte>(new byte[Len]);
            int destinationIndex = res.Offset;
            // A null position is written as ArchivePos.Empty, and FromByteArray turns that back
            // into null.
            if (NextArchivePos == null)
            {
                Buffer.BlockCopy(ArchivePos.Empty.ToByteArray(), 0, res.Data, destinationIndex, ArchivePos.Len);
            }
            else
            {
                Buffer.BlockCopy(NextArchivePos.ToByteArray(), 0, res.Data, destinationIndex, ArchivePos.Len);
            }

            destinationIndex += ArchivePos.Len;
            Buffer.BlockCopy(BitConverter.GetBytes(BodySize), 0, res.Data, destinationIndex, 4);
            destinationIndex += 4;
            if (PrevArchivePos == null)
            {
                Buffer.BlockCopy(ArchivePos.Empty.ToByteArray(), 0, res.Data, destinationIndex, ArchivePos.Len);
            }
            else
            {
                Buffer.BlockCopy(PrevArchivePos.ToByteArray(), 0, res.Data, destinationIndex, ArchivePos.Len);
            }

            destinationIndex += ArchivePos.Len;
            Buffer.BlockCopy(frameId.ToByteArray(), 0, res.Data, destinationIndex, 24);
            destinationIndex += 24;
            Buffer.BlockCopy(srcId.ToByteArray(), 0, res.Data, destinationIndex, 16);
            destinationIndex += 16;
            Buffer.BlockCopy(BitConverter.GetBytes(timeStamp.ToBinary()), 0, res.Data, destinationIndex, 8);
            destinationIndex += 8;
            Buffer.BlockCopy(BitConverter.GetBytes((int)frameType), 0, res.Data, destinationIndex, 4);
            destinationIndex += 4;
            Buffer.BlockCopy(BitConverter.GetBytes((int)encodingFormat), 0, res.Data, destinationIndex, 4);
            destinationIndex += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(BodyHeaderSize), 0, res.Data, destinationIndex, 4);
            return res;
        }
        catch (System.Threading.ThreadAbortException ex)
        {
            CynobexLogMgr.LogDebug("fdfgsdffdkgf,dl"+ex.Message);
            return null;
        }
        catch (Exception e)
        {
            CynobexLogMgr.LogException(e, "Error converting an archive header into an array byte.");
            return null;
        }
    }
    
    /// <summary>
    /// Parses Len bytes starting at offset. Returns false if the array is too short or a conversion
    /// fails; fields parsed before the failure keep their new values. A stored position whose
    /// FileId is Guid.Empty becomes null.
    /// </summary>
    public bool FromByteArray(byte[] bytes, int offset)
    {
        try
        {
            int index = offset;
            NextArchivePos = new ArchivePos(bytes, index);
            if (NextArchivePos.FileId == Guid.Empty)
            {
                NextArchivePos = null;
            }
            index += ArchivePos.Len;
            BodySize = BitConverter.ToInt32(bytes, index);
            index += 4;
            PrevArchivePos = new ArchivePos(bytes, index);
            if (PrevArchivePos.FileId == Guid.Empty)
            {
                PrevArchivePos = null;
            }
            index += ArchivePos.Len;
            frameId.FromByteArray(bytes, index);
            index += 24;
            byte[] bufIdCam = new byte[16];
            Buffer.BlockCopy(bytes, index, bufIdCam, 0, 16);
            srcId = new Guid(bufIdCam);
            index += 16;
            timeStamp = DateTime.FromBinary(BitConverter.ToInt64(bytes,index));

            index += 8;
            frameType = (FrameTypes)BitConverter.ToInt32(bytes, index);
            index += 4;
            encodingFormat = (FrameEncodingFormats)BitConverter.ToInt32(bytes, index);
            index += 4;
            BodyHeaderSize = BitConverter.ToInt32(bytes, index);
            return true;
        }
        catch (System.Threading.ThreadAbortException ex)
        {
            CynobexLogMgr.LogDebug("fdfgsdffdkgf,dl"+ex.Message);
            return false;
        }
        catch (Exception e)
        {
            CynobexLogMgr.LogException(e, "Error when creating an archive header from the byte stream.");
            return false;
        }
    }
}
