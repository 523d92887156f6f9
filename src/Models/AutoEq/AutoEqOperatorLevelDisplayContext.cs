namespace MineLix.Models.AutoEq;

/// <summary>
/// UI context for the operator-level (Adjust to Target) action.
/// </summary>
public sealed class AutoEqOperatorLevelDisplayContext
{
    public bool IsPreflightBusy { get; init; }
    public bool RefIsInternal { get; init; }
    public bool IsReferenceChannel { get; init; }
    public bool PreflightAttempted { get; init; }

    /// <summary>
    /// One shared instance with every flag false; init-only properties stop it changing after
    /// creation.
    /// </summary>
    public static AutoEqOperatorLevelDisplayContext Default { get; } = new();
}
