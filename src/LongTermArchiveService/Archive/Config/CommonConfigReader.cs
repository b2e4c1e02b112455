namespace LongTermArchiveService.Archive.Config
{
    /// <summary>
    /// The archive's common config file. Nothing rewrites it while the service runs, so the change
    /// events are never raised.
    /// </summary>
    public class CommonConfigReader : ICommonConfigReader
    {
        private readonly string _configFilePath;

        public CommonConfigReader(string configFilePath)
        {
            _configFilePath = configFilePath;
        }

        public event Action ConfigOnServerChangedCritical;

        public event Action ConfigOnServerChanged;

        public bool ConfigExists => File.Exists(_configFilePath);
    }
}
