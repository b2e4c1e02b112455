/*
 * Rebuilds archive indexes from stored files when no index file is available. RestoreFiles orders
 * the loaded files by their drive timestamp and tries to recover each one through TryRestoreFile.
 * Each recovered file that comes with a correction plan goes into a group chosen by
 * FileDepthGrouper. FlushIfFull writes a group as a new index once it holds about a megabyte or
 * more than 1000 entries, and a final pass writes every remaining group. Files that fail recovery
 * are reported to the eligibility object and removed from the drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveCore {

/// <summary>
///     The class performs the recovery procedure without index file.
/// </summary>
internal class IndexlessRecoveryService {
    #region Private fields

    private readonly ArchiveLoadResult _archiveLoaderResult;
    private readonly IDriveEligibility _folderIndexGenerator;
    private readonly IStorageDrive _storageDrive;
    private readonly ArchiveIndexGenerator _archiveIndexGenerator;
    private readonly bool _logPartResult;
    /// <summary>
    /// Maps each recovered file to a group index; GroupCount fixes how many batch lists
    /// RestoreFiles creates.
    /// </summary>
    private readonly FileDepthGrouper _filesGrouppingByDeepness;

    #endregion

    /// <summary>
    ///     Create an instance of the class.
    /// </summary>
    public IndexlessRecoveryService(
        ArchiveLoadResult archiveLoaderResult,
        IDriveEligibility folderIndexGenerator,
        IStorageDrive storageDrive,
        ArchiveIndexGenerator archiveIndexGenerator,
        FileDepthGrouper filesGrouppingByDeepness,
        bool logPartResult) {
        if (archiveLoaderResult is null) {
            throw new ArgumentNullException(nameof(archiveLoaderResult));
        }

        if (folderIndexGenerator is null) {
            throw new ArgumentNullException(nameof(folderIndexGenerator));
        }

        if (storageDrive is null) {
            throw new ArgumentNullException(nameof(storageDrive));
        }

        if (archiveIndexGenerator is null) {
            throw new ArgumentNullException(nameof(archiveIndexGenerator));
        }

        if (filesGrouppingByDeepness is null) {
            throw new ArgumentNullException(nameof(filesGrouppingByDeepness));
        }

        this._archiveLoaderResult = archiveLoaderResult;
        this._folderIndexGenerator = folderIndexGenerator;
        this._storageDrive = storageDrive;
        this._archiveIndexGenerator = archiveIndexGenerator;
        this._logPartResult = logPartResult;
        this._filesGrouppingByDeepness = filesGrouppingByDeepness;
    }

    /// <summary>
    ///     The method performs the recovery of the files.
    /// </summary>
    /// <returns>Repaired file info</returns>
    public List<RepairedFileInfo> RestoreFiles() {
        List<RepairedFileInfo> correctIndexFileDatas
            = new List<RepairedFileInfo>();
        // Any exception from here on is reported instead of thrown. The caller then receives
        // whatever had been added to the result list, which stays empty unless the final pass had
        // begun.
        try {
            IRecoveryLog logWriter = new RecoveryLogger(
                Diagnostics.Logger, this._logPartResult);
            MemoryReclaimer.Collect();
            logWriter.LogStart(
                "Start restoring files without index.");

            int count = 0;
            List<DatedItem<ArchiveEntry>> filesSortedByTime
                = this.SortFilesByTime();

            // One batch list per group, so files of different groups never share an index.
            // GetGroupIndex must return a value below GroupCount to address these lists.
            List<RepairedFileInfo>[] sortedCorrectIndexFileDatasBySize
                = new
                    List<RepairedFileInfo>[this._filesGrouppingByDeepness.GroupCount()];

            for (int index = 0;
                 index < sortedCorrectIndexFileDatasBySize.Length;
                 index++) {
#pragma warning disable  HeapAnalysis0001
                sortedCorrectIndexFileDatasBySize[index]
                    = new List<RepairedFileInfo>();
#pragma warning restore HAA0101
            }

            foreach (DatedItem<ArchiveEntry> sortedCorrectIndexFileData
                     in
                     filesSortedByTime) {
                ArchiveEntry storageSystemFileInfo
                    = sortedCorrectIndexFileData.Item;
                if (this.TryRestoreFile(
                    this._folderIndexGenerator, storageSystemFileInfo,
                    out IntPtr fileBuffer, out ErasePlan
                        correctedBlockInfo)) {
                    // Counts every file that TryRestoreFile accepts, including files returned
                    // without a plan, which are counted but never indexed.
                    count++;
                    // Progress is logged on every tenth restored file, for example at 10, 20 and
                    // 30.
                    if (count % 10 == 0) {
                        Diagnostics
                            .Logger
                            .Info(
                                $"Another data portion has been restored, just restored: {count}/{filesSortedByTime.Count}");
                    }

                    if (correctedBlockInfo is not null) {
                        int index = this._filesGrouppingByDeepness
                            .GetGroupIndex(((FileDeepness)
                                FileHandle
                                    .FromPointer(fileBuffer)));
                        List<RepairedFileInfo>
                            etalonFileIndexes = sortedCorrectIndexFileDatasBySize[
                                index];
                        // The size check runs before the new file is added. A full batch is
                        // therefore written and emptied first, and the current file opens the next
                        // batch.
                        if (this.FlushIfFull(
                            etalonFileIndexes, false)) {
                            etalonFileIndexes.Clear();
                        }

                        etalonFileIndexes.Add(
                            new RepairedFileInfo(
                                fileBuffer, correctedBlockInfo));
                    }
                }
            }

            // In the final pass each group is written regardless of size, and only these last
            // batches are added to the returned list. Batches written inside the loop were cleared
            // and are not returned.
            foreach (List<RepairedFileInfo> etalonFileIndexes in
                     sortedCorrectIndexFileDatasBySize) {
                if (this.FlushIfFull(
                    etalonFileIndexes, true)) {
                    correctIndexFileDatas.AddRange(etalonFileIndexes);
                }
            }

            MemoryReclaimer.Collect();
            logWriter.LogEnd(
                $"End of file recovery without index. All {filesSortedByTime.Count} files to recover, was recovered {count} files. Please restart server to access restored archive.");
        } catch (Exception exception) {
            ErrorReporter.Report(
                exception,
                "Unforeseen error when restoring indexes, part of the data was not restored");
        }

        return correctIndexFileDatas;
    }

    /// <summary>
    /// Sums, for each entry, the file's used size plus its plan size. A batch is written when that
    /// total reaches 1 MiB, when it holds more than 1000 entries, or when isLastFile is set. Three
    /// entries of 400 KiB total 1,228,800 bytes, which meets the 1,048,576 threshold, while exactly
    /// 1000 small entries do not yet trigger a write. Returns true only when WriteIndex was called.
    /// </summary>
    private bool FlushIfFull(
        List<RepairedFileInfo>
            etalonFileIndexInfo,
        bool isLastFile) {
        long portion = etalonFileIndexInfo.Sum(
            (
                    repairedFileInfo) =>
                FileHandle.FromPointer(repairedFileInfo.FileBuffer)
                    .GetUsedSize() +
                repairedFileInfo.Plan.GetSize());
        bool sendByFileHeaderCondition = portion >= 1024 * 1024;

        bool sendByBlockCountCondition = etalonFileIndexInfo.Count > 1000;

        if (sendByFileHeaderCondition || sendByBlockCountCondition || isLastFile) {
            this.WriteIndex(etalonFileIndexInfo);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pairs each loaded file with the time the drive reports for it and sorts by that time
    /// ascending, so older files are recovered and batched first. List.Sort is not stable, so files
    /// with equal times may come out in any order.
    /// </summary>
    private List<DatedItem<ArchiveEntry>>
        SortFilesByTime() {
        IRecoveryLog logWriter
            = new RecoveryLogger(
                Diagnostics.Logger, this._logPartResult);
        logWriter.LogStart(
            $"Start sorting files for recovery {this._archiveLoaderResult.Files.Count}");

        List<DatedItem
            <ArchiveEntry>> sortedFiles = new List<
            DatedItem<ArchiveEntry>>(
            this._archiveLoaderResult.Files.Count);

        foreach (ArchiveEntry storageSystemFile in
                 this._archiveLoaderResult.Files) {
            DateTime fileTime = this._storageDrive.GetFileTime(storageSystemFile);
            sortedFiles.Add(
                new DatedItem<ArchiveEntry>(
                    storageSystemFile, fileTime));
        }

        sortedFiles.Sort(
            (
                    first,
                    second) =>
                first.Date.CompareTo(
                    second.Date));

        logWriter.LogEnd(
            $"End of sorting files for recovery {this._archiveLoaderResult.Files.Count}");

        return sortedFiles;
    }

    /// <summary>
    /// Does nothing for an empty batch, which the final pass can pass in. Buffers and plans are
    /// projected in the same list order, so the i-th buffer in the index lines up with the i-th
    /// plan given to TryGenerate.
    /// </summary>
    private void WriteIndex(
        List<RepairedFileInfo>
            repairedFileInfos) {
        if (repairedFileInfos.Count > 0) {
            List<IntPtr> mappedFileBuffers = repairedFileInfos.Select(
                repairingFileInfo =>
                    repairingFileInfo.FileBuffer).ToList();

            List<ErasePlan>
                restoredFiles =
                    repairedFileInfos.Select(
                            repairingFileInfo
                                =>
                            repairingFileInfo.Plan)
                        .ToList();

            // Each written batch gets a freshly generated identifier.
            ArchiveIndex archiveSystemFile
                = new ArchiveIndex(
                    new ArchiveId(
                        Guid.NewGuid(), Guid.Empty),
                    mappedFileBuffers.ToArray());

            // Only a successful generation is logged; a false result leaves no trace here.
            if (this._archiveIndexGenerator.TryGenerate(
                archiveSystemFile, restoredFiles.ToArray())) {
                Diagnostics.Logger.Info(
                    $"Restored an index consisting of {repairedFileInfos.Count} files." +
                    "In order for the recovered archive to be available, restart the server.");
            }
        }
    }

    #region Private methods

    /// <summary>
    /// Reads and recovers one file, then rewrites its header with the recovered size. Both outputs
    /// start as zero and null and take TryRecover's values once it has run. Any exception is logged
    /// and yields false.
    /// </summary>
    private bool TryRestoreFile(
        IDriveEligibility driveEligibility,
        ArchiveEntry
            storageSystemFileInfo,
        out IntPtr fileBuffer,
        out
        ErasePlan correctedBlockInfo) {
        fileBuffer = IntPtr.Zero;
        correctedBlockInfo = null;

        try {
            long archiveSystemFileRealSize;
            long storageSystemFileFullLength;
            bool fileLoadedCorrectly = true;

            using (
                ArchiveReadStream
                    storageSystemFileStream
                        =
                        this._storageDrive
                            .OpenRead(
                                storageSystemFileInfo)) {
                storageSystemFileFullLength =
                    storageSystemFileStream.Length;

                // The cast through object is checked only at run time. If the entry is not a
                // FileInitializer, it throws InvalidCastException, which the catch below turns
                // into false.
                if (!FileRecoverer.TryRecover(
                    (FileInitializer)
                    (object)storageSystemFileInfo,
                    storageSystemFileStream, out fileBuffer,
                    out correctedBlockInfo,
                    out archiveSystemFileRealSize)) {
                    MissingFileRecord folderDeletionMarkInfo =
                        new MissingFileRecord(
                            storageSystemFileInfo.Description,
                            storageSystemFileInfo.FolderId);

                    // The missing-file record, built from the entry's description and folder id,
                    // is handed to the eligibility object.
                    driveEligibility
                        .CanRestore(folderDeletionMarkInfo);

                    fileLoadedCorrectly = false;
                }
            }

            // The flag defers removal until the read stream's using block has disposed the stream.
            // The file is then deleted and its buffer released before failure is returned.
            if (!fileLoadedCorrectly) {
                this._storageDrive.RemoveFile(storageSystemFileInfo, out bool _);
                FileHandle.Release(fileBuffer);
                return false;
            }

            // Reopens the file for writing with the full length read earlier.
            using (
                ArchiveWriteStream
                    fileStream
                        =
                        this._storageDrive
                            .OpenWrite(
                                storageSystemFileInfo,
                                storageSystemFileFullLength,
                                true)) {

                FileHandle fileHandle
                    = FileHandle
                        .FromPointer(fileBuffer);

                // The recovered size and 524288 go through BufferSizing.Max. The result becomes
                // both the stream length and the size stored in the new header, so the two agree.
                archiveSystemFileRealSize = BufferSizing.Max(
                    archiveSystemFileRealSize,
                    524288L);

                fileStream
                    .SetLength(archiveSystemFileRealSize);

                ArchiveFileHeader2 fileHeader = fileHandle.FileHeader;

                // The new header keeps every field of the old header except the size.
                ArchiveFileHeader2
                    correctFileHeader
                        =
                        new ArchiveFileHeader2(
                            fileHeader.Signature,
                            fileHeader.Version,
                            archiveSystemFileRealSize,
                            fileHeader.ArchiveKey,
                            fileHeader
                                .CreatedAt,
                            fileHeader
                                .Flags);

                // Writes the handle's initializer and block map back into the buffer together with
                // the corrected header.
                FileHandle.Rewrite(
                    fileBuffer, fileHandle.FileInitializer,
                    fileHandle.GetBlockMap(),
                    correctFileHeader);
            }

            return true;
        } catch (Exception exception) {
            Diagnostics.ErrorReporter.Error(
                exception,
                "Could not restore the file without an index.");

            return false;
        }
    }

    #endregion
}
}
