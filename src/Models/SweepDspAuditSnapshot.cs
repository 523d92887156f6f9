/*
 * Carries the read-only audit values from one analyzed sweep take. The required members are sample
 * rate, sweep range and duration, REF/MIC sample counts, capture offset, FFT size, window type and
 * gain, peak indices, found delay, transfer formula name, compensation sign, inversion flag, valid
 * bin count and REF/MIC dBFS levels. An object initializer that omits any of these fails to
 * compile. Optional members cover delay refinement, normalization, display and polarity scoring.
 * Unset reference levels default to NaN, the decision threshold to 0.5, the auto-apply threshold
 * to 0.65 and the reason to an empty string.
 */
namespace MineLix.Models;

/// <summary>
/// DSP audit values of a single analyzed sweep take.
/// </summary>
public sealed class SweepDspAuditSnapshot
{
    public required double SampleRate { get; init; }

    public required double SweepStartHz { get; init; }

    public required double SweepEndHz { get; init; }

    public required double SweepDurationSeconds { get; init; }

    public required int RefSampleCount { get; init; }

    public required int MicSampleCount { get; init; }

    /// <summary>Integer capture offset in samples.</summary>
    public required int CaptureOffsetSamples { get; init; }

    public required int FftSize { get; init; }

    public required string WindowType { get; init; }

    public required double WindowCoherentGain { get; init; }

    public required int RefPeakIndex { get; init; }

    public required int MicPeakIndex { get; init; }

    /// <summary>
    /// Typed double so it can carry a fractional lag, unlike the integer CaptureOffsetSamples.
    /// </summary>
    public required double FoundDelaySamples { get; init; }

    public required double FoundDelayMs { get; init; }

    /// <summary>
    /// Nullable, so null means no value was supplied. FineDelayMs, by contrast, defaults to 0,
    /// which cannot be told apart from a measured zero.
    /// </summary>
    public double? InsertedDelayMs { get; init; }

    public double FineDelayMs { get; init; }

    public double? EffectiveDelayMs { get; init; }

    public required string TransferFormulaName { get; init; }

    public required string DelayCompensationSign { get; init; }

    public required bool IsPolarityInverted { get; init; }

    public required int ValidBinCount { get; init; }

    public required double RefRmsDbfs { get; init; }

    public required double MicRmsDbfs { get; init; }

    public required double RefPeakDbfs { get; init; }

    public required double MicPeakDbfs { get; init; }

    /// <summary>True when an external recorded reference was used.</summary>
    public bool UsedExternalReference { get; init; }

    public bool SoftRmsNormalizationApplied { get; init; }

    public bool DisplayMagnitudeNormalizationApplied { get; init; }

    public bool UsedDirectWienerSpectrum { get; init; }

    public double AlignmentCorrelation { get; init; }

    public double IrPeakTimeMsInWindow { get; init; }

    public SweepMagnitudeDisplayMode MagnitudeDisplayMode { get; init; }

    /// <summary>View-only offset in dB (0 = none).</summary>
    public double DisplayOnlyOffsetDb { get; init; }

    public double AbsoluteMagnitudeMedianDb { get; init; }

    public double DisplayMagnitudeMedianDb { get; init; }

    /// <summary>
    /// NaN, rather than 0, marks an unset reference, so it is not mistaken for a real 0 dB level.
    /// </summary>
    public double SoftRmsReferenceDb { get; init; } = double.NaN;

    public double PercentileReferenceDb { get; init; } = double.NaN;

    public double NormalPolarityScore { get; init; }

    public double InvertedPolarityScore { get; init; }

    public double PolarityBestScore { get; init; }

    public double PolarityScoreMargin { get; init; }

    public MeasuredPolarityKind DetectedPolarity { get; init; }

    /// <summary>
    /// Score threshold used for the polarity decision.
    /// </summary>
    public double PolarityDecisionThreshold { get; init; } = 0.5;

    /// <summary>
    /// Minimum score to treat measured polarity as inverted (policy / auto-apply).
    /// </summary>
    public double PolarityAutoApplyThreshold { get; init; } = 0.65;

    /// <summary>Human-readable reason for <see cref="DetectedPolarity"/>.</summary>
    public string PolarityDecisionReason { get; init; } = string.Empty;
}
