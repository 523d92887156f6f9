namespace MineLix.Services.Analysis.RoomEq;

/// <summary>
/// How to fit the RoomEQ target curve vs the corrected measurement curve.
/// </summary>
public enum RoomEqTargetLevelFitMode
{
    /// <summary>
    /// Default: shift the target by a single dB offset, then let the solver correct only the shape.
    /// </summary>
    ShapeRelative = 0,

    /// <summary>Target points are applied absolutely.</summary>
    Absolute = 1
}
