namespace ArchiveCore {
/// <summary>
/// Equality compares Value only, and any other type is never equal.
/// </summary>
public class LongKey {
    public long Value;

    public LongKey(long value) {
        this.Value = value;
    }

    /// <summary>
    /// GetHashCode is not overridden, so keys with equal Values can still produce different hash
    /// codes.
    /// </summary>
    public override bool Equals(object obj) {
        if (obj is not LongKey) {
            return false;
        }

        return this.IsSameValue(((LongKey) obj));
    }

    protected bool IsSameValue(LongKey t) {
        return this.Value == t.Value;
    }
}
}
