/*
 * Rebuilds a file's index from its bytes. It parses the file header, then walks chunk headers one
 * after another, feeding each valid chunk's time and position to a FileLinksUpdater. It finally
 * creates a read-only native file from the updater's header, with links built from its independent
 * links and fragments. actualLength reports where usable data ends.
 */
using System;
using System.IO;
using LongTermArchiveService.Domain.Logging;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal static class FileRepairer
    {
        public static bool TryRepairFile(FileInitializer fileInitializer, IReadStream readStream, out IntPtr repairedFile, out FileLinks repairedFileLinks,
            out long actualLength)
        {
            // Outputs start empty. A false return after the header read can leave actualLength at
            // the stream length.
            actualLength = 0;
            repairedFile = IntPtr.Zero;
            repairedFileLinks = null;
            try
            {
                FileHeader header = new FileHeader();

                byte[] data = readStream.Read(header.ToBytesLength);

                actualLength = readStream.Length;
                try
                {
                    // An unparsable file header fails the repair, because chunk positions are
                    // counted from its end.
                    BytesConvertingUtils.FromBytes(data, 0, out header);
                }
                catch (Exception)
                {
                    return false;
                }

                FileLinksUpdater recoverUpdater = new FileLinksUpdater(header);
                int currentFilePosition = header.ToBytesLength;
                while (true)
                {
                    FileMediaChunkHeader chunkHeader = new FileMediaChunkHeader(currentFilePosition);
                    // The walk stops cleanly when another chunk header cannot fit. In that case
                    // actualLength stays at the stream length.
                    if (currentFilePosition + FileMediaChunkHeader.ToBytesLength > actualLength)
                        break;
                    bool headerParsed = true;
                    try
                    {
                        data = readStream.Read(FileMediaChunkHeader.ToBytesLength);
                        chunkHeader.FromBytes(data, 0);
                    }
                    catch (Exception)
                    {
                        headerParsed = false;
                    }
                    // A chunk is accepted only if it records its own position, has the expected
                    // header length, and has a next position equal to position plus payload plus
                    // header. For example, at 4096 with a 1000-byte payload, NextFilePosition must
                    // be 5096 plus the header length.
                    headerParsed &=
                        (chunkHeader.CurFilePosition == currentFilePosition)
                        && chunkHeader.HeaderTotalLength == FileMediaChunkHeader.ToBytesLength
                        && chunkHeader.NextFilePosition ==
                        currentFilePosition + chunkHeader.PayloadLength + chunkHeader.HeaderTotalLength;

                    if (!headerParsed)
                    {
                        // The first bad chunk truncates the usable length to its start, which
                        // drops it and everything after it.
                        actualLength = currentFilePosition;
                        break;
                    }

                    bool mediaChunkIndependent = chunkHeader.PayloadDependenciesCount > 0;
                    recoverUpdater.Update(mediaChunkIndependent, chunkHeader.PayloadTimeUtc, currentFilePosition);

                    // The seek skips the payload, because the read only consumed the chunk header.
                    currentFilePosition += chunkHeader.HeaderTotalLength + chunkHeader.PayloadLength;
                    readStream.Position = currentFilePosition;
                }

                repairedFileLinks = new FileLinks(recoverUpdater.IndependentLinks, recoverUpdater.Fragments);
                repairedFile = File.CreateFile(fileInitializer, FileStatuses.Reading, recoverUpdater.FileHeader);
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a read error, is logged and reported as false.
                ArchiveLogger.ErrorLog.LogInfoException(ex, "Error recovering a file.");
                return false;
            }
        }
    }
}
