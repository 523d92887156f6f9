/*
 * Data shapes for aligning two speaker traces. A request bundles two trace snapshots with a
 * frequency band and the pair kind, mode and anchor choices. A result carries success or an error
 * message, per-speaker delays, the time delta, residuals before and after, confidence, ranked
 * delay and polarity candidates, and ready-made text lines. Every property is init-only, so values
 * are fixed once the object is built.
 */
namespace MineLix.Models;

public sealed class AlignTraceSnapshot
{
    public required Guid SourceId { get; init; }
    public required string DisplayName { get; init; }
    public required MeasurementSnapshot Payload { get; init; }
    /// <summary>
    /// Both delays are nullable, so a trace may carry neither; HasPhase, HasMagnitude and
    /// HasRawPhase record which data the payload holds.
    /// </summary>
    public double? EffectiveDelayMs { get; init; }
    public double? FoundOrDelayMs { get; init; }
    public long? SessionId { get; init; }
    public bool HasPhase { get; init; }
    public bool HasMagnitude { get; init; }
    public bool HasRawPhase { get; init; }
}

public sealed class AlignFrequencyBand
{
    public double LowHz { get; init; }
    public double HighHz { get; init; }
    /// <summary>
    /// The 0.# format keeps at most one decimal and drops a zero one, so LowHz 80 and HighHz 120.5
    /// give "80–120.5 Hz".
    /// </summary>
    public string Display => $"{LowHz:0.#}–{HighHz:0.#} Hz";
}

public sealed class DelayPolarityCandidate
{
    public double DelayMs { get; init; }
    public bool InvertPolarity { get; init; }
    public double MeanAbsDiffDeg { get; init; }
    public double Score { get; init; }
    public double Confidence01 { get; init; }
}

public sealed class TwoSpeakerAlignRequest
{
    public required AlignTraceSnapshot Speaker1 { get; init; }
    public required AlignTraceSnapshot Speaker2 { get; init; }
    public required AlignFrequencyBand Band { get; init; }
    public TwoSpeakerAlignPairKind PairKind { get; init; }
    public TwoSpeakerAlignMode Mode { get; init; }
    public TwoSpeakerAlignAnchor Anchor { get; init; }
}

public sealed class TwoSpeakerAlignResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Speaker1Name { get; init; } = "";
    public string Speaker2Name { get; init; } = "";
    /// <summary>
    /// Numeric outputs default to NaN rather than zero, so a failed or partial result cannot be
    /// read as a real zero delay, residual or confidence.
    /// </summary>
    public double Speaker1EffectiveDelayMs { get; init; } = double.NaN;
    public double Speaker2EffectiveDelayMs { get; init; } = double.NaN;
    public double TimeDeltaMs { get; init; } = double.NaN;
    public string RecommendationLine { get; init; } = "";
    public string PolarityLine { get; init; } = "";
    public double ResidualBeforeDeg { get; init; } = double.NaN;
    public double ResidualAfterDeg { get; init; } = double.NaN;
    public double ConfidencePercent { get; init; } = double.NaN;
    public string ConfidenceLabel { get; init; } = "";
    public string StatusLine { get; init; } = "";
    public string SpeakText { get; init; } = "";
    public string CopyText { get; init; } = "";
    public AlignFrequencyBand? Band { get; init; }
    public FullSubPhaseAlignResult? EngineResult { get; init; }
    public IReadOnlyList<DelayPolarityCandidate> TopCandidates { get; init; } = Array.Empty<DelayPolarityCandidate>();
}
