/*
 * Immutable bundle of what is needed to create the next file of a stream. A null PrevFile marks
 * the first file, for which FileCompiler generates fresh ids.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
   internal class FileCreateInfo
    {
        public FileCreationInfo FileCreationInfo { get;private set;}

        public FileWithPtr PrevFile { get;private set;}

        public DeepnessInfo DeepnessInfo { get; private set ;}

        public bool ForceCreateNewFolder { get; private set ;}

        public FileCreateInfo(FileCreationInfo fileCreationInfo,
            FileWithPtr prevFile,
            DeepnessInfo deepnessInfo,
            bool forceCreateNewFolder)
        {
            FileCreationInfo = fileCreationInfo;
            PrevFile = prevFile;
            DeepnessInfo = deepnessInfo;
            ForceCreateNewFolder = forceCreateNewFolder;
        }
    }
}
