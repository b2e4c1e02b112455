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
    /// GetHashCode is derived from Value, so keys with equal Values produce the same hash
    /// code.
    /// </summary>
    public override bool Equals(object obj) {
        if (obj is not LongKey) {
            return false;
        }

        return this.IsSameValue(((LongKey) obj));
    }

    public override int GetHashCode() {
        return this.Value.GetHashCode();
    }

    protected bool IsSameValue(LongKey t) {
        return this.Value == t.Value;
    }
}
}
