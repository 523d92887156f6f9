/*
 * Declares two init-only data carriers: a captured SubAlign measurement trace and the result of
 * analysing such measurements. Neither type contains logic, so values are fixed once an object
 * initializer finishes, and all computation lives in the code that creates them.
 */
using System;

namespace MineLix.Models;

/// <summary>
/// The four array properties are marked required, so the compiler rejects any object initializer
/// that omits them, while the scalar and string properties are optional and keep their defaults.
/// </summary>
public sealed class SubAlignTrace
{
    public Guid Id { get; init; }
    public DateTime CapturedUtc { get; init; }
    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    public required double[] PhaseRadians { get; init; }
    public required double[] CoherenceGamma2 { get; init; }
    public double DelayMs { get; init; }
    public double AlignmentCorrelation { get; init; }
    public bool PolarityInverted { get; init; }
    public int ValidBinCount { get; init; }
    /// <summary>
    /// The strings start empty rather than null, and an initializer that leaves out QualityKind
    /// leaves the trace marked Pass.
    /// </summary>
    public string Label { get; init; } = "";
    public string MeasurementMode { get; init; } = "";
    public string PolarityLine { get; init; } = "";
    public LastMeasurementQualityKind QualityKind { get; init; } = LastMeasurementQualityKind.Pass;
}

/// <summary>
/// As a record, this type gets value equality and with-expressions for copying with changes. Its
/// array properties take part in that equality by reference, so two results holding equal but
/// separate arrays do not compare equal.
/// </summary>
public sealed record SubAlignAnalysisResult
{
    public double BandLowHz { get; init; }
    public double BandHighHz { get; init; }
    public double CoherenceMin { get; init; }
    public int BinsUsed { get; init; }
    public double MatchFrequencyHz { get; init; }
    public double FullPhaseDeg { get; init; }
    public double SubPhaseDeg { get; init; }
    public double PhaseDifferenceDeg { get; init; }
    public double MeasuredDelayDeltaMs { get; init; }
    public double FullArrivalMs { get; init; }
    public double SubArrivalMs { get; init; }
    public double RecommendedDelayMs { get; init; }
    public SubAlignDelayTarget RecommendedDelayTarget { get; init; }
    public SubAlignPolarityRecommendation PolarityRecommendation { get; init; }
    public string RecommendationSummary { get; init; } = "";
    public string AlternativeSummary { get; init; } = "";
    public double AlternativeDelayMs { get; init; }
    public SubAlignDelayTarget AlternativeDelayTarget { get; init; }
    public SubAlignPolarityRecommendation AlternativePolarity { get; init; }
    public double CurrentSumDb { get; init; }
    public double PredictedSumDb { get; init; }
    public double SumGainDb { get; init; }
    public double NormalPolarityScore { get; init; }
    public double InvertedPolarityScore { get; init; }
    public SubAlignMatchStatus Status { get; init; }
    public SubAlignConfidence Confidence { get; init; }
    public string ConfidenceReason { get; init; } = "";
    public double SubBandCoherenceMean { get; init; }
    public double PhaseDifferenceSpreadDeg { get; init; }
    public bool VirtualDelayApplied { get; init; }
    public double VirtualDelayMs { get; init; }
    public SubAlignDelayTarget VirtualDelayTarget { get; init; }
    public SubAlignPolarityRecommendation VirtualPolarity { get; init; }
    /// <summary>
    /// Unlike the trace's arrays, the overlay arrays are neither required nor initialized, so they
    /// stay null unless the producer sets them, and code reading them must allow for that.
    /// </summary>
    public double[] OverlayFrequenciesHz { get; init; }
    public double[] OverlayFullPhaseDeg { get; init; }
    public double[] OverlaySubPhaseDeg { get; init; }
    public double[] OverlayAlignedPhaseDeg { get; init; }
    public double[] OverlayCurrentSumDb { get; init; }
    public double[] OverlayPredictedSumDb { get; init; }
}
