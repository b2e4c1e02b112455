/*
 * Serializes the archive's index structures into a caller-supplied byte array at a given offset,
 * and reads them back. Each ToBytes overload writes its fields in a fixed order, and the matching
 * FromBytes overload reads them in that same order. Primitive overloads return the bytes written
 * or read, so composite overloads chain them by adding each result to a running local offset.
 * Versioned composites first pass a ToBytesLength figure to VersionUtils.WriteVersion, and their
 * readers return the value ReadVersion yields rather than a counted length. Enclosing readers add
 * that returned value to their own offset. Reading an index also allocates unmanaged File records
 * and rewrites their drive id when it differs from the current drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Utils for writing and reading in bytes.
    /// </summary>
    [KostilBigFileTestIgnore]
    static class BytesConvertingUtils
    {
        #region to from bytes methods

        /// <summary>
        /// BitConverter.GetBytes(bool) yields a single byte, 1 for true and 0 for false.
        /// Buffer.BlockCopy throws ArgumentException when bytes has no room at offset, and that
        /// holds for every writer in this class.
        /// </summary>
        public static int ToBytes(bool value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, SizeInBytes.Bool);
            return SizeInBytes.Bool;
        }

        public static int FromBytes(byte[] bytes, int offset, out bool value)
        {
            // ToBoolean reads any nonzero byte as true, so a damaged byte still parses instead of
            // failing.
            value = BitConverter.ToBoolean(bytes, offset);
            return SizeInBytes.Bool;
        }

        /// <summary>
        /// BitConverter writes the eight bytes in the machine's own byte order, so the layout
        /// depends on endianness; the readers use the same convention.
        /// </summary>
        public static int ToBytes(long value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, SizeInBytes.Long);
            return SizeInBytes.Long;
        }

        public static int FromBytes(byte[] bytes, int offset, out long value)
        {
            value = BitConverter.ToInt64(bytes, offset);
            return SizeInBytes.Long;
        }

        /// <summary>
        /// Used for counts, enum values and length prefixes throughout this class.
        /// </summary>
        public static int ToBytes(int value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, SizeInBytes.Int32);
            return SizeInBytes.Int32;
        }

        public static int FromBytes(byte[] bytes, int offset, out int value)
        {
            value = BitConverter.ToInt32(bytes, offset);
            return SizeInBytes.Int32;
        }

        /// <summary>
        /// Guid.ToByteArray gives the 16-byte form, whose first three fields are little-endian; the
        /// reader rebuilds it with new Guid(byte[]).
        /// </summary>
        public static int ToBytes(Guid value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(value.ToByteArray(), 0, bytes, offset, SizeInBytes.Guid);
            return SizeInBytes.Guid;
        }

        public static int FromBytes(byte[] bytes, int offset, out Guid value)
        {
            // new Guid(byte[]) needs an array of exactly 16 bytes, so the slice is copied into its
            // own array first.
            var idBytes = new byte[SizeInBytes.Guid];
            Buffer.BlockCopy(bytes, offset, idBytes, 0, SizeInBytes.Guid);
            value = new Guid(idBytes);
            return SizeInBytes.Guid;
        }

        public static int ToBytes(double value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bytes, offset, SizeInBytes.Double);
            return SizeInBytes.Double;
        }

        public static int FromBytes(byte[] bytes, int offset, out double value)
        {
            value = BitConverter.ToDouble(bytes, offset);
            return SizeInBytes.Double;
        }

        /// <summary>
        /// Writes the raw bytes with no length prefix, so the reader must already know the length,
        /// as it does for the hard-link header or for a string payload after its prefix.
        /// </summary>
        public static int ToBytes(byte[] value, byte[] bytes, int offset)
        {
            Buffer.BlockCopy(value, 0, bytes, offset, value.Length);
            return value.Length;
        }

        /// <summary>
        /// Always allocates a fresh array of length bytes. A negative length makes the array
        /// constructor throw OverflowException.
        /// </summary>
        public static int FromBytes(byte[] bytes, int offset, int length, out byte[] value)
        {
            value = new byte[length];
            Buffer.BlockCopy(bytes, offset, value, 0, length);
            return length;
        }

        /// <summary>
        /// The layout is an Int32 byte count followed by the UTF-16 little-endian bytes of the
        /// string. For "ab" that is the count 4, then four payload bytes, and the method returns
        /// the prefix size plus 4. A null value makes Encoding.GetBytes throw.
        /// </summary>
        public static int ToBytes(string value, byte[] bytes, int offset)
        {
            var localOffset = offset;
            var valueBytes = Encoding.Unicode.GetBytes(value);

            // The prefix counts bytes, not characters, which is what the reader needs to size its
            // copy.
            localOffset += ToBytes(valueBytes.Length, bytes, localOffset); // SizeInBytes.Int32

            localOffset += ToBytes(valueBytes, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out string value)
        {
            var localOffset = offset;
            // The prefix is used as read. A value reaching past the buffer end makes the following
            // copy throw.
            localOffset += FromBytes(bytes, localOffset, out int valueInInt);
            localOffset += FromBytes(bytes, localOffset, valueInInt, out byte[] valueInBytes);
            value = Encoding.Unicode.GetString(valueInBytes);
            return localOffset - offset;
        }

        /// <summary>
        /// Both bounds are stored as DateTime.ToBinary longs, which keep the DateTimeKind with the
        /// ticks, so FromBinary restores the same kind.
        /// </summary>
        public static int ToBytes(RecordFragmentInternal recordFragmentInternal, byte[] bytes, int offset)
        {
            var localOffset = offset;
            localOffset += ToBytes(recordFragmentInternal.FromTimeUtc.ToBinary(), bytes, localOffset);
            localOffset += ToBytes(recordFragmentInternal.ToTimeUtc.ToBinary(), bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out RecordFragmentInternal recordFragmentInternal)
        {
            var localOffset = offset;
            localOffset += FromBytes(bytes, localOffset, out long fromTimeUtcLong);
            localOffset += FromBytes(bytes, localOffset, out long toTimeUtcLong);
            recordFragmentInternal = new RecordFragmentInternal(DateTime.FromBinary(fromTimeUtcLong), DateTime.FromBinary(toTimeUtcLong));
            return localOffset - offset;
        }

        /// <summary>
        /// The version slot is written first, holding MediaDescriptionInternal.ToBytesLength. Then
        /// come ArchiveType and MediaType as Int32 enum values, the source Guid and the thinning
        /// layer.
        /// </summary>
        public static int ToBytes(MediaDescriptionInternal mediaDescriptionInternal, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, MediaDescriptionInternal.ToBytesLength);

            MediaDescription md = mediaDescriptionInternal.MediaDescription;
            localOffset += ToBytes((int)md.ArchiveType, bytes, localOffset);
            localOffset += ToBytes((int)md.MediaType, bytes, localOffset);
            localOffset += ToBytes(md.SrcId, bytes, localOffset);
            localOffset += ToBytes(mediaDescriptionInternal.ThinningLayer, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out MediaDescriptionInternal mediaDescriptionInternal)
        {
            var localOffset = offset;
            // ReadVersion moves localOffset past the version slot through its ref parameter,
            // unlike the other calls here, whose return value is added.
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);

            localOffset += FromBytes(bytes, localOffset, out int archiveTypeInt);
            var archiveType = (ArchiveTypes)archiveTypeInt;

            localOffset += FromBytes(bytes, localOffset, out int mediaTypeInt);
            var mediaType = (MediaTypes)mediaTypeInt;

            localOffset += FromBytes(bytes, localOffset, out Guid srcId);

            // The thinning layer is read only when the stored version equals the current
            // ToBytesLength. A record with any other version gets layer 0, and no bytes are
            // consumed for it.
            int thinningLayer = 0;
            if (serializationVersion == MediaDescriptionInternal.ToBytesLength)
            {
                localOffset += FromBytes(bytes, localOffset, out thinningLayer);
            }

            mediaDescriptionInternal = new MediaDescriptionInternal(archiveType, mediaType, srcId, thinningLayer);

            // Returns the version value rather than localOffset - offset. Callers such as the
            // FileInitializer and FolderIndexInitializer readers add it to their offset as the
            // bytes consumed.
            return serializationVersion;
        }

        /// <summary>
        /// Field order is version, FileId, the nested MediaDescriptionInternal, DriveId, then
        /// FolderId, and FromBytes reads them in exactly this order.
        /// </summary>
        public static int ToBytes(FileInitializer fileInitializer, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, FileInitializer.ToBytesLength);
            localOffset += ToBytes(fileInitializer.FileId, bytes, localOffset);
            localOffset += ToBytes(fileInitializer.Description, bytes, localOffset);
            localOffset += ToBytes(fileInitializer.DriveId, bytes, localOffset);
            localOffset += ToBytes(fileInitializer.FolderId, bytes, localOffset);
            return localOffset - offset + SizeInBytes.Long;
        }

        public static int FromBytes(byte[] bytes, int offset, out FileInitializer fileInitializer)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out Guid fileId);
            localOffset += FromBytes(bytes, localOffset, out MediaDescriptionInternal description);
            localOffset += FromBytes(bytes, localOffset, out Guid driveId);
            localOffset += FromBytes(bytes, localOffset, out Guid folderId);
            // The constructor takes description, driveId, folderId, fileId, which is not the order
            // the fields sit in the stream.
            fileInitializer = new FileInitializer(description, driveId, folderId, fileId);
            return serializationVersion;
        }

        /// <summary>
        /// A pair is the time as a ToBinary long followed by the Int64 file position, with no
        /// version slot.
        /// </summary>
        public static int ToBytes(TimePositionPair timePositionPair, byte[] bytes, int offset)
        {
            var localOffset = offset;
            localOffset += ToBytes(timePositionPair.TimeUtc.ToBinary(), bytes, localOffset);
            localOffset += ToBytes(timePositionPair.FilePosition, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out TimePositionPair timePositionPair)
        {
            var localOffset = offset;
            localOffset += FromBytes(bytes, localOffset, out long timeUtcLong);
            localOffset += FromBytes(bytes, localOffset, out long filePosition);
            timePositionPair = new TimePositionPair(DateTime.FromBinary(timeUtcLong), filePosition);
            return localOffset - offset;
        }

        /// <summary>
        /// Layout is the version slot, then the minimum and maximum deepness in days as two
        /// doubles.
        /// </summary>
        public static int ToBytes(DeepnessInfo deepnessInfo, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, deepnessInfo.ToBytesLength);
            localOffset += ToBytes(deepnessInfo.MinArchiveDeepnessInDays, bytes, localOffset);
            localOffset += ToBytes(deepnessInfo.MaxArchiveDeepnessInDays, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out DeepnessInfo deepnessInfo)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out double minArchiveDeepnessInDays);
            localOffset += FromBytes(bytes, localOffset, out double maxArchiveDeepnessInDays);
            deepnessInfo = new DeepnessInfo(minArchiveDeepnessInDays, maxArchiveDeepnessInDays);
            return serializationVersion;
        }

        /// <summary>
        /// The nested DeepnessInfo carries its own version slot inside the header's.
        /// </summary>
        public static int ToBytes(FileHeader fileHeader, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, fileHeader.ToBytesLength);
            localOffset += ToBytes(fileHeader.FirstSaved, bytes, localOffset);
            localOffset += ToBytes(fileHeader.LastSaved, bytes, localOffset);
            localOffset += ToBytes(fileHeader.FileLength, bytes, localOffset);
            localOffset += ToBytes(fileHeader.NextFileId, bytes, localOffset);
            localOffset += ToBytes(fileHeader.PrevFileId, bytes, localOffset);
            localOffset += ToBytes(fileHeader.DeepnessInfo, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out FileHeader fileHeader)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out TimePositionPair firstSaved);
            localOffset += FromBytes(bytes, localOffset, out TimePositionPair lastSaved);
            localOffset += FromBytes(bytes, localOffset, out long initialFileLength);
            localOffset += FromBytes(bytes, localOffset, out Guid nextFileId);
            localOffset += FromBytes(bytes, localOffset, out Guid prevFileId);
            localOffset += FromBytes(bytes, localOffset, out DeepnessInfo deepnessInfo);
            // The constructor takes prevFileId before nextFileId, although the stream stores next
            // first; keep the two orders apart when adding fields.
            fileHeader = new FileHeader(firstSaved, lastSaved, initialFileLength, prevFileId, nextFileId, deepnessInfo);
            return serializationVersion;
        }

        /// <summary>
        /// Layout is version, an Int32 count and the time-position pairs of IndependentLinks, then
        /// an Int32 count and the fragments.
        /// </summary>
        public static int ToBytes(FileLinks fileLinks, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, fileLinks.ToBytesLength);
            localOffset += ToBytes(fileLinks.IndependentLinks.Length, bytes, localOffset);

            foreach (var timePositionPair in fileLinks.IndependentLinks)
                localOffset += ToBytes(timePositionPair, bytes, localOffset);

            localOffset += ToBytes(fileLinks.Fragments.Length, bytes, localOffset);

            foreach (var t in fileLinks.Fragments)
            {
                localOffset += ToBytes(t, bytes, localOffset);
            }

            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out FileLinks fileLinks)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            // Counts are not range-checked here. A negative count makes the array allocation throw
            // OverflowException, and an oversized one fails later when reading past the buffer.
            localOffset += FromBytes(bytes, localOffset, out int timePositionPairLength);
            var timePositionPairs = new TimePositionPair[timePositionPairLength];
            for (var i = 0; i < timePositionPairLength; i++)
            {
                localOffset += FromBytes(bytes, localOffset, out timePositionPairs[i]);
            }

            localOffset += FromBytes(bytes, localOffset, out int recordFragmentInternalLength);
            var recordFragmentInternalPairs = new RecordFragmentInternal[recordFragmentInternalLength];
            for (var i = 0; i < recordFragmentInternalLength; i++)
            {
                localOffset += FromBytes(bytes, localOffset, out recordFragmentInternalPairs[i]);
            }

            fileLinks = new FileLinks(timePositionPairs, recordFragmentInternalPairs);
            return serializationVersion;
        }

        /// <summary>
        /// Writes one index entry: a version slot holding file.ToBytesLength plus
        /// fileLinks.ToBytesLength, then the initializer, the status as Int32, the header and the
        /// links. The links travel with the file record here but are kept outside the File struct.
        /// </summary>
        public static int ToBytes(File file, FileLinks fileLinks, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, file.ToBytesLength + fileLinks.ToBytesLength);
            localOffset += ToBytes(file.FileInitializer, bytes, localOffset);
            localOffset += ToBytes((int)file.FileStatus, bytes, localOffset);
            localOffset += ToBytes(file.FileHeader, bytes, localOffset);
            localOffset += ToBytes(fileLinks, bytes, localOffset);
            return localOffset - offset;
        }

        /// <summary>
        /// Rebuilds the File in unmanaged memory through File.CreateFile and returns the pointer,
        /// which only File.DestroyFile releases. The stored drive id is returned separately so the
        /// caller can compare it with the drive the index is on now.
        /// </summary>
        public static int FromBytes(byte[] bytes, int offset, out IntPtr filePtr, out FileLinks fileLinks, out Guid driveIdFromIndexFile)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out FileInitializer fileInitializer);

            driveIdFromIndexFile = fileInitializer.DriveId;

            localOffset += FromBytes(bytes, localOffset, out int status);
            var fileStatus = (FileStatuses)status;
            localOffset += FromBytes(bytes, localOffset, out FileHeader fileHeader);
            localOffset += FromBytes(bytes, localOffset, out fileLinks);
            filePtr = File.CreateFile(fileInitializer, fileStatus, fileHeader);
            return serializationVersion;
        }

        public static int ToBytes(IndexInitializer indexInitializer, byte[] bytes, int offset)
        {
            // Index id, then folder id, each written as a Guid.
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, indexInitializer.ToBytesLength);
            localOffset += ToBytes(indexInitializer.IndexId, bytes, localOffset);
            localOffset += ToBytes(indexInitializer.FolderId, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out IndexInitializer indexInitializer)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out Guid indexId);
            localOffset += FromBytes(bytes, localOffset, out Guid folderId);
            indexInitializer = new IndexInitializer(indexId, folderId);
            return serializationVersion;
        }

        public static int ToBytes(ArchiveIndex archiveIndex, FileLinks[] fileLinks, byte[] bytes, int offset)
        {
            var localOffset = offset;
            // The version slot holds the index's own length plus the sum of every FileLinks
            // length. Enumerable.Sum over an empty array gives 0.
            VersionUtils.WriteVersion(bytes, ref localOffset, archiveIndex.ToBytesLength + fileLinks.Sum(fileLink => fileLink.ToBytesLength));
            localOffset += ToBytes(archiveIndex.IndexInitializer, bytes, localOffset);
            // The file count comes from archiveIndex.Files, so fileLinks is matched to it by
            // position and must hold at least that many entries.
            localOffset += ToBytes(archiveIndex.Files.Length, bytes, localOffset);
            for (var i = 0; i < archiveIndex.Files.Length; i++)
            {
                // Each File is copied out of its unmanaged block before it is written.
                File file = File.GetFile(archiveIndex.Files[i]);
                localOffset += ToBytes(file, fileLinks[i], bytes, localOffset);
            }

            return localOffset - offset;
        }

        /// <summary>
        /// Reads an index written by ToBytes(ArchiveIndex, ...) and returns the file pointers and
        /// their links as parallel arrays with the same index. An entry whose stored drive id
        /// differs from actualDriveId has that id rewritten in its unmanaged memory, so an index
        /// moved to another drive points at the new one.
        /// </summary>
        public static int ParseArchiveIndexesAndRepairIfNeeded(byte[] bytes, int offset, Guid actualDriveId, out ArchiveIndex archiveIndex, out FileLinks[] fileLinkses)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out IndexInitializer indexInitializer);
            localOffset += FromBytes(bytes, localOffset, out int filesCount);
            var filePtrs = new IntPtr[filesCount];
            fileLinkses = new FileLinks[filesCount];

            for (var i = 0; i < filesCount; i++)
            {
                localOffset += FromBytes(bytes, localOffset, out var filePtr, out var fileLinks, out Guid driveIdFromIndexFile);
                filePtrs[i] = filePtr;
                fileLinkses[i] = fileLinks;

                // Only mismatching entries are rewritten; matching ones keep the record that
                // FromBytes created.
                if (driveIdFromIndexFile != actualDriveId)
                {
                    CorrectFileInitializerDriveId(filePtr, actualDriveId);
                }
            }

            archiveIndex = new ArchiveIndex(indexInitializer, filePtrs);
            return serializationVersion;
        }

        /// <summary>
        /// Each pair is written as its key, a MediaDescriptionInternal with its own version slot,
        /// followed by its value, a MediaDescriptionInfo.
        /// </summary>
        public static int ToBytes(MediaDescriptionList mediaDescriptionList, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, mediaDescriptionList.ToBytesLength);
            localOffset += ToBytes(mediaDescriptionList.Pairs.Length, bytes, localOffset);
            foreach (KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo> keyValuePair in mediaDescriptionList.Pairs)
            {
                var mediaDescriptionInternal = keyValuePair.Key;
                localOffset += ToBytes(mediaDescriptionInternal, bytes, localOffset);
                MediaDescriptionInfo mediaDescriptionInfo = keyValuePair.Value;
                localOffset += ToBytes(mediaDescriptionInfo, bytes, localOffset);
            }

            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out MediaDescriptionList mediaDescriptionList)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);

            localOffset += FromBytes(bytes, localOffset, out int mediaDescriptionCount);
            // The count is checked before the array is allocated.
            ValidateMediaDescriptionCount(mediaDescriptionCount);
            var keyValuePairs = new KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>[mediaDescriptionCount];

            for (int i = 0; i < mediaDescriptionCount; ++i)
            {
                localOffset += FromBytes(bytes, localOffset, out MediaDescriptionInternal mediaDescriptionInternal);
                localOffset += FromBytes(bytes, localOffset, out MediaDescriptionInfo mediaDescriptionInfo);
                keyValuePairs[i] = new KeyValuePair<MediaDescriptionInternal, MediaDescriptionInfo>(mediaDescriptionInternal,
                    mediaDescriptionInfo);
            }

            mediaDescriptionList = new MediaDescriptionList(keyValuePairs);
            return serializationVersion;
        }

        /// <summary>
        /// Stores the deepness, the container Guid and the channel name as a length-prefixed UTF-16
        /// string.
        /// </summary>
        public static int ToBytes(MediaDescriptionInfo mediaDescriptionInfo, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, mediaDescriptionInfo.ToBytesLength);
            localOffset += ToBytes(mediaDescriptionInfo.DeepnessInfo, bytes, localOffset);
            localOffset += ToBytes(mediaDescriptionInfo.MediaContainerId, bytes, localOffset);
            localOffset += ToBytes(mediaDescriptionInfo.ChannelName, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out MediaDescriptionInfo mediaDescriptionInfo)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);

            localOffset += FromBytes(bytes, localOffset, out DeepnessInfo deepnessInfo);
            localOffset += FromBytes(bytes, localOffset, out Guid mediaContainerId);

            localOffset += FromBytes(bytes, localOffset, out string channelName);
            // The thinning rule is not stored, so every info read here has a null rule.
            ThinningRule thinningRule = null;
            mediaDescriptionInfo = new MediaDescriptionInfo(deepnessInfo, mediaContainerId, channelName, thinningRule);
            return serializationVersion;
        }

        /// <summary>
        /// The folder initializer is the media description followed by the folder Guid.
        /// </summary>
        public static int ToBytes(FolderIndexInitializer folderIndexInitializer, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, folderIndexInitializer.ToBytesLength);
            localOffset += ToBytes(folderIndexInitializer.Description, bytes, localOffset);
            localOffset += ToBytes(folderIndexInitializer.FolderId, bytes, localOffset);
            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out FolderIndexInitializer folderIndexInitializer)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out MediaDescriptionInternal description);
            localOffset += FromBytes(bytes, localOffset, out Guid folderId);
            folderIndexInitializer = new FolderIndexInitializer(description, folderId);
            return serializationVersion;
        }

        /// <summary>
        /// Layout is version, folder initializer, an Int32 count and one Guid per file id.
        /// </summary>
        public static int ToBytes(FolderIndex folderIndex, byte[] bytes, int offset)
        {
            var localOffset = offset;
            VersionUtils.WriteVersion(bytes, ref localOffset, folderIndex.ToBytesLength);
            localOffset += ToBytes(folderIndex.FolderIndexInitializer, bytes, localOffset);
            localOffset += ToBytes(folderIndex.FileIds.Length, bytes, localOffset);
            foreach (Guid fileId in folderIndex.FileIds)
            {
                localOffset += ToBytes(fileId, bytes, localOffset);
            }

            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out FolderIndex folderIndex)
        {
            var localOffset = offset;
            VersionUtils.ReadVersion(bytes, ref localOffset, out int serializationVersion);
            localOffset += FromBytes(bytes, localOffset, out FolderIndexInitializer initializer);
            localOffset += FromBytes(bytes, localOffset, out int indexFileInfosCount);
            var fileIds = new Guid[indexFileInfosCount];

            for (int i = 0; i < indexFileInfosCount; i++)
            {
                localOffset += FromBytes(bytes, localOffset, out Guid guid);
                fileIds[i] = guid;
            }

            folderIndex = new FolderIndex(fileIds, initializer);
            return serializationVersion;
        }

        /// <summary>
        /// A hard link starts with the fixed HardLink.HardLinkHeaderBytes, written raw without a
        /// prefix. Then come the target file initializer and the position and length as Int64.
        /// There is no version slot.
        /// </summary>
        public static int ToBytes(HardLink hardLink, byte[] bytes, int offset)
        {
            var localOffset = offset;

            localOffset += ToBytes(HardLink.HardLinkHeaderBytes, bytes, localOffset);
            localOffset += ToBytes(hardLink.File, bytes, localOffset);
            localOffset += ToBytes(hardLink.Position, bytes, localOffset);
            localOffset += ToBytes(hardLink.Length, bytes, localOffset);

            return localOffset - offset;
        }

        public static int FromBytes(byte[] bytes, int offset, out HardLink hardLink)
        {
            var localOffset = offset;

            localOffset += FromBytes(bytes, localOffset, HardLink.HardLinkHeaderBytes.Length, out byte[] headerBytes);
            // True when any read byte differs from the expected header byte at the same index;
            // headerBytes was read with the expected header's length, so the indexes line up.
            bool fileCheckResult = headerBytes.Where((t, i) => t != HardLink.HardLinkHeaderBytes[i]).Any();

            if (fileCheckResult)
            {
                throw new ArchiveInternalException("The title of the link did not pass validation.");
            }

            // The target file initializer is read with its own version slot, and position and
            // length follow as Int64.
            localOffset += FromBytes(bytes, localOffset, out FileInitializer file);
            localOffset += FromBytes(bytes, localOffset, out long position);
            localOffset += FromBytes(bytes, localOffset, out long length);

            // The HardLink constructor takes position, length, file, unlike the written order of
            // file, position, length.
            hardLink = new HardLink(position, length, file);
            return localOffset - offset;
        }

        /// <summary>
        /// File fields are readonly, so the drive id is changed by building a new FileInitializer
        /// with the same description, folder and file id. A whole new File is then written over the
        /// same pointer, keeping the old status and header.
        /// </summary>
        private static void CorrectFileInitializerDriveId(IntPtr filePtr, Guid correctDriveId)
        {
            File file = File.GetFile(filePtr);
            FileInitializer init = file.FileInitializer;
            var newInit = new FileInitializer(init.Description, correctDriveId, init.FolderId, init.FileId);

            File.ModifyFile(filePtr, newInit, file.FileStatus, file.FileHeader);
        }

        /// <summary>
        /// Accepts 0 through 500 000 inclusive. Anything else throws ArchiveInternalException,
        /// naming the value and the bounds.
        /// </summary>
        private static void ValidateMediaDescriptionCount(int pairsLength)
        {
            const int MinMediaDescriptionPairs = 0;
            const int MaxMediaDescriptionPairs = 500 * 1000; // битый архив может вернуть огромное значение MediaDescriptionPairs.Length и упасть в новый MediaDescriptionPair[mediaDescriptionPairsCount];

            if (pairsLength < MinMediaDescriptionPairs || pairsLength > MaxMediaDescriptionPairs)
            {
                throw new ArchiveInternalException("mediaDescriptionCount dont pass validation" +
                                                   $" actual = {pairsLength}, min = {MinMediaDescriptionPairs}, max = {MaxMediaDescriptionPairs}");
            }
        }



        #endregion
    }
}
