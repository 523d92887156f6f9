/*
 * Holds fixed settings for analyzing one captured sweep take. All properties are init-only, so an
 * instance cannot change after construction. The static factory methods return ready-made
 * combinations. Internal-reference presets use a correlation threshold of 0.058 and external ones
 * use 0.045. The two forced-delay presets set the threshold to 0 and skip the gate entirely. Every
 * preset pairs Relative display with soft RMS normalization on and display normalization not
 * skipped, and pairs Absolute display with the opposite.
 */
using System;

namespace MineLix.Models;

/// <summary>
/// Options for analyzing a captured sweep take (reference source, gates, display mode).
/// </summary>
public sealed class SweepAnalyzeOptions
{
    public bool ReferenceIsExternal { get; init; }

    public double MinAlignmentCorrelation { get; init; }

    public bool ApplySoftRmsNormalization { get; init; }

    /// <summary>
    /// Null in every preset except ForExternalReferenceGalbevelLocked, which sets 0.018.
    /// </summary>
    public float? MinHfMagnitudeCoherenceMean { get; init; }

    public bool SkipAlignmentCorrelationGate { get; init; }

    /// <summary>
    /// Stays null unless a forced-delay preset sets it. Those presets clamp the argument with
    /// Math.Max, so a request of -12 becomes 0 while 480 stays 480.
    /// </summary>
    public int? ForcedAlignmentDelaySamples { get; init; }

    public bool RelaxMidbandSpectralFillCheck { get; init; }

    public SweepMagnitudeDisplayMode MagnitudeDisplayMode { get; init; }

    /// <summary>
    /// No preset assigns the five properties from here on, so they always keep these initializer
    /// values. A caller who needs other values must set them in its own object initializer.
    /// </summary>
    public bool ApplyDcRemoval { get; init; } = true;

    public float MinRefRmsFs { get; init; } = 8e-05f;

    public float MinMicRmsFs { get; init; } = 0.00045f;

    public float RefClipThresholdFs { get; init; } = 0.985f;

    public bool SkipDisplayMagnitudeNormalization { get; init; } = true;

    public static SweepAnalyzeOptions ForInternalReference() => new()
    {
        ReferenceIsExternal = false,
        MinAlignmentCorrelation = 0.058,
        MinHfMagnitudeCoherenceMean = null,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Absolute,
        ApplySoftRmsNormalization = false,
        SkipDisplayMagnitudeNormalization = true,
    };

    /// <summary>
    /// Same as ForInternalReference except for the Relative display pairing.
    /// </summary>
    public static SweepAnalyzeOptions ForInternalReferenceRelativeDisplay() => new()
    {
        ReferenceIsExternal = false,
        MinAlignmentCorrelation = 0.058,
        MinHfMagnitudeCoherenceMean = null,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Relative,
        ApplySoftRmsNormalization = true,
        SkipDisplayMagnitudeNormalization = false,
    };

    public static SweepAnalyzeOptions ForExternalReference() => new()
    {
        ReferenceIsExternal = true,
        MinAlignmentCorrelation = 0.045,
        MinHfMagnitudeCoherenceMean = null,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Absolute,
        ApplySoftRmsNormalization = false,
        SkipDisplayMagnitudeNormalization = true,
    };

    /// <summary>
    /// Same as ForExternalReference except for the Relative display pairing.
    /// </summary>
    public static SweepAnalyzeOptions ForExternalReferenceRelativeDisplay() => new()
    {
        ReferenceIsExternal = true,
        MinAlignmentCorrelation = 0.045,
        MinHfMagnitudeCoherenceMean = null,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Relative,
        ApplySoftRmsNormalization = true,
        SkipDisplayMagnitudeNormalization = false,
    };

    public static SweepAnalyzeOptions ForExternalReferenceGalbevelLocked() => new()
    {
        ReferenceIsExternal = true,
        MinAlignmentCorrelation = 0.045,
        MinHfMagnitudeCoherenceMean = 0.018f,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Absolute,
        ApplySoftRmsNormalization = false,
        SkipDisplayMagnitudeNormalization = true,
    };

    /// <summary>
    /// A threshold of 0 together with SkipAlignmentCorrelationGate stops correlation from deciding
    /// the take. The caller's delay is stored instead, with negative values clamped to 0.
    /// </summary>
    public static SweepAnalyzeOptions ForExternalTfDsp(int forcedAlignmentDelaySamples) => new()
    {
        ReferenceIsExternal = true,
        MinAlignmentCorrelation = 0.0,
        SkipAlignmentCorrelationGate = true,
        ForcedAlignmentDelaySamples = Math.Max(0, forcedAlignmentDelaySamples),
        MinHfMagnitudeCoherenceMean = null,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Absolute,
        ApplySoftRmsNormalization = false,
        SkipDisplayMagnitudeNormalization = true,
    };

    /// <summary>
    /// Produces the same values as ForExternalTfDsp; only the order of assignments differs.
    /// </summary>
    public static SweepAnalyzeOptions ForAcousticTf(int forcedAlignmentDelaySamples) => new()
    {
        ReferenceIsExternal = true,
        MinAlignmentCorrelation = 0.0,
        SkipAlignmentCorrelationGate = true,
        ForcedAlignmentDelaySamples = Math.Max(0, forcedAlignmentDelaySamples),
        ApplySoftRmsNormalization = false,
        SkipDisplayMagnitudeNormalization = true,
        MagnitudeDisplayMode = SweepMagnitudeDisplayMode.Absolute,
        MinHfMagnitudeCoherenceMean = null,
    };
}
