namespace MineLix.Models;

/// <summary>
/// Result of one IO Test Center channel probe (MIC, OUT or REF). NotTested is zero, so a fresh
/// probe field reads as not tested.
/// </summary>
public enum IoTestCenterChannelProbeState
{
    NotTested = 0,
    Idle,
    Testing,
    Ok,
    Warning,
    Fail,
    Timeout
}
