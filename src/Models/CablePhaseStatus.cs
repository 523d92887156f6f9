namespace MineLix.Models;

/// <summary>Polarity of the captured sweep against the reference.</summary>
public enum CablePhaseStatus
{
    Unknown,
    Normal,
    Reverse,
    NotApplicable
}
