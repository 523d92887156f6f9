namespace MineLix.Models;

/// <summary>
/// Semantic colour of an operator status pill, row or meter. Unknown is zero, so an unset status
/// reads as not yet known.
/// </summary>
public enum OperatorStatusKind
{
    Unknown,
    Pending,
    WaitingSoft,
    Neutral,
    Ready,
    Warning,
    Fail
}
