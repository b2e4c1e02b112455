/*
 * Subclass of RawFrameWrapper that adds no members or behavior of its own.
 */
using LongTermArchiveService.Archive.RealTimeFrameProviding;

namespace App.Archive
{
    public class PlainFrameWrapper : RawFrameWrapper
    {
    }
}
