namespace LongTermArchiveService.Tests
{
    /// <summary>
    /// A working directory of its own for one test, removed when the test ends.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("lta-test-").FullName;

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
