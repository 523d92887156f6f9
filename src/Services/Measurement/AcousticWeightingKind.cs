namespace MineLix.Services.Measurement;

/// <summary>Weighting for console-style band SPL snapshots.</summary>
public enum AcousticWeightingKind
{
    /// <summary>
    /// Z, the flat unweighted curve, is zero and so the default weighting.
    /// </summary>
    Z = 0,
    A = 1,
    C = 2
}
