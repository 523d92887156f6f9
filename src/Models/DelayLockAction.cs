namespace MineLix.Models;

/// <summary>What the delay trust policy does with a delay candidate.</summary>
public enum DelayLockAction
{
    AcceptCandidate,
    AcceptWithWarning,
    HoldLastGood,
    UseManual,
    RejectUntrusted
}
