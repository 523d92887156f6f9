namespace MineLix.Models;

/// <summary>
/// Trust of a delay by its correlation, in rising order (code compares tiers). Unreliable is
/// another name for Untrusted, Weak for Warning.
/// </summary>
public enum DelayTrustTier
{
    Untrusted = 0,
    Unreliable = Untrusted,
    Warning = 1,
    Weak = Warning,
    Trusted = 2,
    HighTrusted = 3
}
