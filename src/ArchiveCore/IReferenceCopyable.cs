namespace ArchiveCore
{
  /// <summary>
  /// Disposable object that can hand out referenced copies of itself.
  /// </summary>
  public interface IReferenceCopyable : System.IDisposable
  {
    /// <summary>
    /// Creates a referenced copy
    /// </summary>
    IReferenceCopyable CreateReferencedCopy();
  }
}
