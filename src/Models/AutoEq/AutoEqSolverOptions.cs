/*
 * Default limits and tuning values for the PEQ solver; every member is init-only with a default,
 * so a caller overrides only the values it sets.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// Tunable options for the AutoEq workspace chain PEQ solver.
/// </summary>
public sealed class AutoEqSolverOptions
{
    public double MinFrequencyHz { get; init; } = 80.0;

    public double MaxFrequencyHz { get; init; } = 12000.0;

    public string Smoothing { get; init; } = "1/6 oct";

    public int MaxFilters { get; init; } = 8;

    public double MaxBoostDb { get; init; } = 3.0;

    /// <summary>
    /// Cut limit is stored as a negative dB value, so -9.0 allows cuts of up to 9 dB.
    /// </summary>
    public double MaxCutDb { get; init; } = -9.0;

    public double MaxQ { get; init; } = 6.0;

    public double PreferredQMin { get; init; } = 1.0;

    public double PreferredQMax { get; init; } = 4.0;

    public double CorrectionStrength { get; init; } = 0.7;

    public double MinErrorDb { get; init; } = 1.0;

    public double DeepDipThresholdDb { get; init; } = 6.0;

    public double DeepDipMaxBoostDb { get; init; } = 1.0;

    public double NarrowDipBandwidthOctaves { get; init; } = 0.35;

    public double SafetyHeadroomMarginDb { get; init; } = 1.0;

    public double SampleRate { get; init; } = 48000.0;

    public int GridPointCount { get; init; } = 96;

    /// <summary>
    /// 1.0 / 3.0 gives a merge window of a third of an octave, about 0.333 octaves.
    /// </summary>
    public double MergeWithinOctaves { get; init; } = 1.0 / 3.0;
}
