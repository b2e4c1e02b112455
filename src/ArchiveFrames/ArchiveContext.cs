/*
 * Keeps one process-wide ArchiveContext in a static field; GetSharedInstance returns null until
 * SetSharedInstance assigns it.
 */
namespace ArchiveFrames
{
    public class ArchiveContext
    {
        private static ArchiveContext _sharedInstance;

        public static ArchiveContext GetSharedInstance()
        {
            return _sharedInstance;
        }

        internal static void SetSharedInstance(ArchiveContext context)
        {
            _sharedInstance = context;
        }
    }
}
