namespace LongTermArchiveService.Archive.Frames;
/// <summary>
/// Класс описывающий "сырые" данные, т.е. данные в формате в котором их передала камера.
/// </summary>
[Serializable]
public abstract class RawFrame
{
    /// <summary>
    /// This field is excluded from binary serialization. A deserialized frame keeps TimeStamp but
    /// has a null payload.
    /// </summary>
    [NonSerialized]
    private IReferencedBytes _refData;

    public DateTime TimeStamp;

    public IReferencedBytes UndecodedRefData
    {
        get { return _refData; }
        set { _refData = value; }
    }
}
