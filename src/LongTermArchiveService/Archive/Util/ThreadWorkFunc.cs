/*
 * Delegate for a routine that takes a ThreadArgs argument and returns nothing.
 */
namespace LongTermArchiveService.Archive.Util
{
    public delegate void ThreadWorkFunc (ThreadArgs threadArgs);
}
