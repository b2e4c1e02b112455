namespace ArchiveCore {

/// <summary>
///     The class pairs a rule with the scope it applies to.
/// </summary>
public class RuleScopePair {
    public readonly FileOptions Rule;

    public readonly RetentionPolicy Scope;

    /// <summary>
    ///     Initializes a new instance of a class.
    /// </summary>
    public RuleScopePair(
        FileOptions rule,
        RetentionPolicy scope) {
        this.Rule = rule;
        this.Scope = scope;
    }

    /// <summary>
    /// Shared fallback instance whose fields are readonly, so it cannot be reassigned.
    /// </summary>
    public static readonly RuleScopePair Default =
        new RuleScopePair(
            FileOptions.Unlimited, RetentionPolicy.ReadWrite);
}
}
