using MineLix.ViewModels;

namespace MineLix.Models;

/// <summary>
/// Immutable polarity verdict. Every property is init-only, so variants are built with an
/// initializer, the Mixed/Unknown factories, or a `with` copy.
/// </summary>
public sealed record SweepPolarityResult
{
    /// <summary>
    /// The defaults describe a result with no decision: Unknown polarity, Insufficient tier,
    /// auto-apply off and decision not valid.
    /// </summary>
    public MeasuredPolarityKind DetectedPolarity { get; init; } = MeasuredPolarityKind.Unknown;

    public double NormalScore { get; init; }
    public double InvertedScore { get; init; }
    public double BestScore { get; init; }
    public double ScoreMargin { get; init; }
    public double DecisionConfidence { get; init; }

    public bool IsDecisionValid { get; init; }
    public string DecisionReason { get; init; } = string.Empty;
    public SweepPolarityConfidenceTier ConfidenceTier { get; init; } = SweepPolarityConfidenceTier.Insufficient;

    /// <summary>
    /// True only for the deterministic direct-IR crest decision. Yellow direct-IR results can be displayed
    /// and manually overridden, but — same as low-confidence and mixed — never auto-applied as invert.
    /// Telemetry / full-range ambiguous cases (MeasuredPolarityKind.Unknown) also report CanAutoApply = false.
    /// </summary>
    public bool CanAutoApply { get; init; }

    public SweepPolarityTargetMode SelectedTargetMode { get; init; } = SweepPolarityTargetMode.Auto;
    public SweepPolarityTargetMode ResolvedTargetMode { get; init; } = SweepPolarityTargetMode.FullTwoWay;
    public SweepPolarityCrossoverStatus CrossoverStatus { get; init; } = SweepPolarityCrossoverStatus.InsufficientData;

    public double PrimarySignedPeak { get; init; }
    public SweepPolarityDirectIrPreview PrimaryDirectIrPreview { get; init; } = SweepPolarityDirectIrPreview.Empty;

    public SweepPolarityTelemetry Telemetry { get; init; } = SweepPolarityTelemetry.Empty;

    /// <summary>
    /// Needs both a valid decision and a definite direction. Mixed is a valid decision but not
    /// known, and the Unknown factory never sets IsDecisionValid.
    /// </summary>
    public bool IsKnown =>
        IsDecisionValid &&
        DetectedPolarity is MeasuredPolarityKind.Normal or MeasuredPolarityKind.Inverted;

    public bool IsMixed => DetectedPolarity == MeasuredPolarityKind.Mixed;

    /// <summary>
    /// Which internal pipeline produced this DetectedPolarity.
    /// </summary>
    public SweepPolaritySourceKind PolaritySource { get; init; } = SweepPolaritySourceKind.Unknown;

    /// <summary>
    /// Direct driver-level polarity (ScoreDirectIrForBand). Unknown when not available or when
    /// the caller took the Phase-first path and the result was overridden by a singleband fallback.
    /// </summary>
    public MeasuredPolarityKind DirectIrPolarity { get; init; } = MeasuredPolarityKind.Unknown;

    /// <summary>
    /// Phase dual-window correlation score result. Populated only for telemetry / diagnostic display.
    /// Should NOT drive Mini-IR.
    /// </summary>
    public MeasuredPolarityKind PhaseDualScorePolarity { get; init; } = MeasuredPolarityKind.Unknown;

    /// <summary>
    /// Turns mini-IR waveform line color off when polarity estimate came from Phase / dual-window fallback,
    /// so teal/red reads as measurement truth.
    /// </summary>
    public bool MuteMiniIrWaveformColor =>
        PolaritySource == SweepPolaritySourceKind.PhaseFallback;

    /// <summary>
    /// Mixed is marked as a valid decision, yet it carries zero scores, the Insufficient tier and
    /// CanAutoApply false, so nothing acts on it automatically. A null preview or telemetry falls
    /// back to the shared Empty instance, so both stay non-null.
    /// </summary>
    public static SweepPolarityResult Mixed(
        string reason,
        double primarySignedPeak = 0.0,
        SweepPolarityTargetMode selected = SweepPolarityTargetMode.Auto,
        SweepPolarityTargetMode resolved = SweepPolarityTargetMode.FullTwoWay,
        SweepPolarityCrossoverStatus crossover = SweepPolarityCrossoverStatus.InsufficientData,
        SweepPolarityDirectIrPreview preview = null,
        SweepPolarityTelemetry telemetry = null) =>
        new()
        {
            DetectedPolarity = MeasuredPolarityKind.Mixed,
            NormalScore = 0.0,
            InvertedScore = 0.0,
            BestScore = 0.0,
            ScoreMargin = 0.0,
            DecisionConfidence = 0.0,
            IsDecisionValid = true,
            DecisionReason = reason,
            ConfidenceTier = SweepPolarityConfidenceTier.Insufficient,
            CanAutoApply = false,
            SelectedTargetMode = selected,
            ResolvedTargetMode = resolved,
            CrossoverStatus = crossover,
            PrimarySignedPeak = primarySignedPeak,
            PrimaryDirectIrPreview = preview ?? SweepPolarityDirectIrPreview.Empty,
            Telemetry = telemetry ?? SweepPolarityTelemetry.Empty,
            PolaritySource = SweepPolaritySourceKind.Unknown
        };

    /// <summary>
    /// Scores are kept for display, but the decision is marked invalid. BestScore and
    /// DecisionConfidence both take the larger score, and ScoreMargin is the absolute gap. For
    /// example, normal 0.62 and inverted 0.48 give 0.62 for both and a margin of 0.14.
    /// </summary>
    public static SweepPolarityResult Unknown(
        string reason,
        double normal = 0.0,
        double inverted = 0.0,
        SweepPolarityTargetMode selected = SweepPolarityTargetMode.Auto,
        SweepPolarityTargetMode resolved = SweepPolarityTargetMode.FullTwoWay,
        SweepPolarityCrossoverStatus crossover = SweepPolarityCrossoverStatus.InsufficientData,
        double primarySignedPeak = 0.0,
        SweepPolarityDirectIrPreview preview = null,
        SweepPolarityTelemetry telemetry = null) =>
        new()
        {
            DetectedPolarity = MeasuredPolarityKind.Unknown,
            NormalScore = normal,
            InvertedScore = inverted,
            BestScore = Math.Max(normal, inverted),
            ScoreMargin = Math.Abs(normal - inverted),
            DecisionConfidence = Math.Max(normal, inverted),
            IsDecisionValid = false,
            DecisionReason = reason,
            ConfidenceTier = SweepPolarityConfidenceTier.Insufficient,
            CanAutoApply = false,
            SelectedTargetMode = selected,
            ResolvedTargetMode = resolved,
            CrossoverStatus = crossover,
            PrimarySignedPeak = primarySignedPeak,
            PrimaryDirectIrPreview = preview ?? SweepPolarityDirectIrPreview.Empty,
            Telemetry = telemetry ?? SweepPolarityTelemetry.Empty,
            PolaritySource = SweepPolaritySourceKind.Unknown
        };
}
