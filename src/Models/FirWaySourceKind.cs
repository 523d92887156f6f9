namespace MineLix.Models;

/// <summary>Where the speaker way of a FIR safe range came from.</summary>
public enum FirWaySourceKind
{
    Default,
    Preset,
    Region,
    Explicit
}
