namespace MineLix.Models;

/// <summary>Kind of source the phase display detected; Unknown until stable.</summary>
public enum PhaseDisplaySourceKind
{
    Unknown,
    LfLimited,
    Broadband
}
