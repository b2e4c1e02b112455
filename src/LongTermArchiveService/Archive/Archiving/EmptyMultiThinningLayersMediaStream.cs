/*
 * A media stream that never has data. Every Read, whatever its parameters, returns an empty chunk
 * array with status ReachEndOfArchive, and Dispose releases nothing.
 */
using LongTermArchiveService.Archive.NewArchive;
namespace LongTermArchiveService.Archive.Archiving
{
    internal class EmptyMultiThinningLayersMediaStream : IMediaStream
    {
        public MediaChunkWithDependencies[] Read(MediaReadParams readParams, out MediaStreamStatuses status)
        {
            status = MediaStreamStatuses.ReachEndOfArchive;
            return new MediaChunkWithDependencies[0];
        }

        public void Dispose()
        {

        }
    }
}
