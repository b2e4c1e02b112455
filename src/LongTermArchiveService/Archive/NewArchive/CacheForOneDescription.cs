/*
 * Holds the sorted files of one media description on top of SortedFilesStorages and remembers the
 * handle of the most recently added file. AddFile and Remove keep that handle in step with the
 * stored set, and LastSavedFile rebuilds a file object from it on every read. Deepness data and
 * the maximum hole size come from injected services, keyed by the description and by its source
 * id.
 */
using System;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class CacheForOneDescription : SortedFilesStorages, ICacheForOneDescription
    {
        private readonly IMediaDescriptionsInfo _mediaDescriptionsInfo;
        private readonly IArchiveDeepnessMaxHoleResolver _archiveDeepnessMaxHoleResolver;
        /// <summary>
        /// Handle of the file passed to the last AddFile; IntPtr.Zero means none, which
        /// LastSavedFile reports as null.
        /// </summary>
        private IntPtr _lastSavedFile = IntPtr.Zero;
        private readonly object _objLocker = new object();

        public CacheForOneDescription(MediaDescriptionInternal mediaDescription, IMediaDescriptionsInfo mediaDescriptionsInfo,
            IDrivesAvailability drivesAvailability, IArchiveDeepnessMaxHoleResolver  archiveDeepnessMaxHoleResolver) : base(drivesAvailability)
        {
            if (mediaDescriptionsInfo == null)
            {
                throw new ArgumentNullException(nameof(mediaDescriptionsInfo));
            }
            Description = mediaDescription;
            _mediaDescriptionsInfo = mediaDescriptionsInfo;
            _archiveDeepnessMaxHoleResolver = archiveDeepnessMaxHoleResolver;
        }

        public FileWithPtr LastSavedFile => _lastSavedFile == IntPtr.Zero ? null : new FileWithPtr(File.GetFile(_lastSavedFile), _lastSavedFile);

        /// <summary>
        /// Lock object handed out to callers; nothing in this class locks on it.
        /// </summary>
        public object ObjLocker => _objLocker;

        public DeepnessInfo DeepnessInfo
        {
            get
            {
                // Looked up on every read rather than cached, so it follows later changes in the
                // shared media-descriptions info.
                _mediaDescriptionsInfo.TryGetMediaDescriptionInfo(Description, out MediaDescriptionInfo mediaDescriptionInfo);
                return mediaDescriptionInfo.DeepnessInfo;
            }
        }

        public MediaDescriptionInternal Description { get; private set; }

        public FileWithPtr First => FirstFile;

        public FileWithPtr Last => LastFile;

        public void AddFile(FileWithPtr fileWithPtr)
        {
            Add(fileWithPtr);
            // Set only after Add returns, so if the base storage call throws, the previous handle
            // is kept.
            _lastSavedFile = fileWithPtr.IntPtr;
        }

        /// <summary>
        /// A deleted file stops being the last saved one, so no one reads its handle after the
        /// deletion frees it.
        /// </summary>
        public new void Remove(FileWithPtr fileWithPtr)
        {
            // Declared with new, so a call through a SortedFilesStorages reference runs only the
            // base removal and leaves the saved handle as it was.
            base.Remove(fileWithPtr);
            if (fileWithPtr.IntPtr == _lastSavedFile)
            {
                _lastSavedFile = IntPtr.Zero;
            }
        }

        public void ZeroLastSavedFile()
        {
            _lastSavedFile = IntPtr.Zero;
        }

        protected override double GetArchiveMaxHoleSizeForDeepnessCalculationInDays()
        {
            Guid sourceId = Description.MediaDescription.SrcId;
            // The base deepness calculation gets its maximum hole size, in days, per source from
            // the resolver.
            var result = _archiveDeepnessMaxHoleResolver.GetArchiveMaxHoleSizeForDeepnessCalculationInDays(sourceId);
            return result;
        }
    }
}
