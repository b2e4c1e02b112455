/*
 * Serializes one archived frame record to a stream and rebuilds it on read. FillFromFrame copies a
 * frame's metadata into the shared ArchiveDataHeader. WriteToStream then writes the header, the
 * frame payload and the frame's additional data, in that order. ReadFromStream reads the same
 * three parts, checks the sizes the header claims and asks the injected decoding service to
 * rebuild the frame. Both I/O methods return the number of bytes handled, and return 0 instead of
 * throwing on failure.
 */
using System;
using System.IO;
using LongTermArchiveService.Archive.Frames.Video;
using LongTermArchiveService.Archive.RealTimeFrameProviding;
using LongTermArchiveService.Archive.Util;

namespace LongTermArchiveService.Archive.Archiving;

public class ArchiveData
{
    /// <summary>
    /// A 10 MiB limit (10 * 1024 * 1024 bytes) applied on read to the payload and to the additional
    /// data; anything larger is treated as a damaged record.
    /// </summary>
    public const int MaxFrameSize = 10485760;

    private readonly IFrameDecodingService _frameDecodingService;

    /// <summary>
    /// FillFromFrame and ReadFromStream overwrite its fields, and WriteToStream sets BodySize
    /// before serializing it.
    /// </summary>
    public ArchiveDataHeader header;
    public RawFrameWrapper frame;

    /// <summary>
    /// Total record size: the fixed header plus BodySize, which already covers both the payload and
    /// the additional data.
    /// </summary>
    public int Len => header.BodySize + ArchiveDataHeader.Len;

    public ArchiveData(IFrameDecodingService frameDecodingService)
    {
        if (frameDecodingService == null)
        {
            throw new ArgumentNullException(nameof(frameDecodingService));
        }
        this._frameDecodingService = frameDecodingService;
        header = new ArchiveDataHeader();
    }
    
    /// <summary>
    /// Records the additional data length, 0 when absent, but leaves BodySize for WriteToStream,
    /// which knows the payload length. Must run before WriteToStream so that frame is set.
    /// </summary>
    public void FillFromFrame(RawFrameWrapper fr, Guid srcId)
    {
        if (fr == null)
        {
            throw new ArgumentNullException("Frame fr");
        }
        frame = fr;
        header.frameId = frame.Id;
        header.srcId = srcId;
        header.timeStamp = frame.TimeStamp;
        header.frameType = frame.FrameType;
        header.encodingFormat = frame.EncodingFormat;
        header.BodyHeaderSize = 0;
        byte[] bodyHeader = frame.GetAdditionalData();
        if (bodyHeader != null)
        {
            header.BodyHeaderSize = bodyHeader.Length;
        }
    }
    

    public int WriteToStream(Stream streamWriter)
    {
        try
        {
            if (frame.UndecodedRefData == null)
            {
                return 0;
            }

            var data = frame.UndecodedRefData;
            // Example: a 5000-byte payload with 20 bytes of additional data gives BodySize 5020,
            // so the method returns a Len of 5132.
            header.BodySize = header.BodyHeaderSize + data.Length;
            ReusableArray<byte> headerB = header.ToByteArray();
            if (headerB == null)
            {
                return 0;
            }
            // ReadFromStream expects exactly this order on disk: header, then payload, then
            // additional data.
            streamWriter.Write(headerB.Data, headerB .Offset, headerB .Length);
            streamWriter.Write(data.Buffer, data.Offset, data.Length);
            byte[] bodyHeader = frame.GetAdditionalData();
            if (bodyHeader != null)
            {
                streamWriter.Write( bodyHeader, 0, bodyHeader.Length);
            }
            return Len;
        }
        catch (System.Threading.ThreadAbortException ex)
        {
            CynobexLogMgr.LogDebug("fdfgsdffdkgf,dl" + ex.Message);
            return 0;
        }
        catch (Exception e)
        {
            CynobexLogMgr.LogException(e,"Error writing archive data into stream.");
            return 0;
        }
    }
    
    /// <summary>
    /// Returns the bytes consumed: the header, plus the payload, plus the additional data. A return
    /// of 0 means no frame was built, and the stream may already have moved past part of the
    /// record.
    /// </summary>
    public int ReadFromStream(Stream streamReader)
    {
        int readed = 0;
        try
        {
            byte[] buf = new byte[ArchiveDataHeader.Len];
            int len = streamReader.Read(buf, 0, ArchiveDataHeader.Len);
            if (len != ArchiveDataHeader.Len)
            {
                return 0;
            }
            readed += len;
            if (EqualityHelper.IsBytesEmpty(buf) || header.FromByteArray(buf, 0) == false)
            {
                CynobexLogMgr.LogError("Could not read a damaged frame from the disk.The title is damaged.");
                return 0;
            }
            // BodySize includes the additional data, so the payload length is the difference:
            // BodySize 5020 with BodyHeaderSize 20 means 5000 payload bytes. A zero or negative
            // result marks the header as damaged.
            len = header.BodySize - header.BodyHeaderSize;
            if (len <= 0)
            {
                CynobexLogMgr.LogError("Could not read a damaged frame from the disk.Incorrect header length.");
                return 0;
            }
            byte[] body = new byte[len];
            // A single Read must return the whole payload; a short read counts as damage and is
            // not retried.
            int readed_body = streamReader.Read(body, 0, len);
            if (readed_body < 0 || readed_body != len)
            {
                CynobexLogMgr.LogError("Could not read a damaged frame from the disk.The size of the data does not match the title indicated.");
                return 0;
            }
            var refData = body;
            if (refData.Length > MaxFrameSize)
            {
                CynobexLogMgr.LogError("Could not read a damaged frame from the disk.The size of the data is too large.");
                return 0;
            }
            readed += len;
            byte[] bodyHeaderData = null;
            if (header.BodyHeaderSize > 0)
            {
                if (header.BodyHeaderSize > MaxFrameSize)
                {
                    CynobexLogMgr.LogError("Could not read a damaged frame from the disk.The title size is too big.");
                    return 0;
                }
                bodyHeaderData = new byte[header.BodyHeaderSize];
                len = streamReader.Read(bodyHeaderData, 0, header.BodyHeaderSize);
                if (len != header.BodyHeaderSize)
                {
                    return 0;
                }
                readed += len;
            }
            var rd = new ReusableArray<byte>(refData);
            frame = _frameDecodingService.CreateRawFrame(header.frameType, header.encodingFormat, rd);
            if (bodyHeaderData != null)
            {
                frame.SetAdditionalData(bodyHeaderData);
            }
            // Runs after the additional data is attached, because it may replace the inner frame
            // and then attaches that data again.
            NMJPEG_ConvertFrame_GOVNOFUNC(bodyHeaderData);
            frame.Id = header.frameId;
            frame.TimeStamp = header.timeStamp;
            frame.ReceivedTime = DateTime.UtcNow;
            return readed;
        }
        catch (System.Threading.ThreadAbortException ex)
        {
            CynobexLogMgr.LogDebug("fdfgsdffdkgf,dl"+ex.Message);
            return 0;
        }
        catch (Exception e)
        {
            CynobexLogMgr.LogException(e, "Error reading archive data from stream.");
            return 0;
        }
    }
    
    /// <summary>
    /// If the rebuilt inner frame is a RawNMJPEGFrame with IsNMjpegFrame set, replaces it with a
    /// fresh RawNMJPEGFrame holding only the same undecoded payload. It then attaches the
    /// additional data to the new frame.
    /// </summary>
    private void NMJPEG_ConvertFrame_GOVNOFUNC(byte[] additionalData)
    {
        if (frame.Frame is RawNMJPEGFrame f && f.IsNMjpegFrame)
        {
            frame.Frame = new RawNMJPEGFrame()
            {
                UndecodedRefData = f.UndecodedRefData
            };
            if (additionalData != null)
            {
                frame.SetAdditionalData(additionalData);
            }
        }
    }
}
