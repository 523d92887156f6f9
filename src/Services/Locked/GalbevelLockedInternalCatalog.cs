using MineLix.Models;

namespace MineLix.Services.Locked;

/// <summary>Canonical opaque Hi-Fi reference data — sealed core constants (not user-editable).</summary>
internal static class GalbevelLockedInternalCatalog
{
    // One validated reference payload version for the locked core.
    public const int PresetVersion = 1;

    /// <summary>
    /// Exposed as the provider's HpfFrequencyHz.
    /// </summary>
    public const double DesignHpfHz = 72;

    /// <summary>
    /// Fixed base bands read through the provider; HiddenTargetAnchors below are 0 dB at 1 kHz and
    /// ascending in frequency.
    /// </summary>
    public static readonly EqPeqBand[] InternalBaseEqBands =
    [
        new(125, 0.35, 1.15, "PEQ"),
        new(2400, 0.45, 1.05, "PEQ")
    ];

    /// <summary>Anchor set for the locked hidden target.</summary>
    public static readonly (double FreqHz, double GainDb)[] HiddenTargetAnchors =
    [
        (20, -0.15),
        (63, 0.85),
        (125, 1.35),
        (250, 1.05),
        (500, 0.45),
        (1000, 0),
        (2000, 0.42),
        (4000, 0.68),
        (8000, 0.55),
        (12000, 1.12),
        (16000, 0.95),
        (20000, 0.6)
    ];
}
