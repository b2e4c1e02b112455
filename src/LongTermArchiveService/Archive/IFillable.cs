namespace LongTermArchiveService.Archive
{
  /// <summary>
  /// Object that can be filled with data.
  /// </summary>
  /// <typeparam name="TInfo">Type of filling data.</typeparam>
  public interface IFillable<in TInfo>
  {
    /// <summary>
    /// Fills the object.
    /// </summary>
    /// <param name="filledData">Parameters for filling.</param>
    void Fill(TInfo filledData);
  }
}
