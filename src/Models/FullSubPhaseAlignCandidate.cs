using System;

namespace MineLix.Models;

/// <summary>
/// Single fit produced by <c>SubPhaseAlignService.FitFullSubAlign</c>.
/// The convention matches <c>SubPhaseAlignService.ComputeResidual</c>:
/// residual = compensated * (+1 or -1) - intercept - slope*f, then wrapped to
/// ±180°. <see cref="InvertPolarity"/> = true means the residual was computed
/// against the negated measured phase, so <c>+1</c> in the convention multiplies
/// to <c>-1</c>.
/// </summary>
public sealed class FullSubPhaseAlignCandidate
{
    /// <summary>Extra delay added on top of the fine-align reference, in ms.</summary>
    public double DelayMs { get; init; }

    /// <summary>True when the residual was computed against negated measured phase.</summary>
    public bool InvertPolarity { get; init; }

    /// <summary>
    /// Sort key — lower is better. Equal to <see cref="PracticalCost"/> after the
    /// practical scorer runs (<see cref="PhaseCost"/> after wrap to ±180° + Huber
    /// + light slope regularization + required-delay penalty).
    /// Kept here under the same name so callers / diagnostics that read it
    /// continue to see the chosen winner's score.
    /// </summary>
    public double Score { get; init; }

    /// <summary>Mean of <c>|wrapped residual|</c> in degrees across all candidates.</summary>
    public double MeanAbsDiffDeg { get; init; }

    /// <summary>Median of <c>|wrapped residual|</c> in degrees (kept for diagnostics).</summary>
    public double MedianAbsDiffDeg { get; init; }

    /// <summary>75th percentile of <c>|wrapped residual|</c> in degrees. Used as the practical p75 metric.</summary>
    public double P75AbsDiffDeg { get; init; }

    /// <summary>Fraction (0..1) of frequency samples in the safe band with usable coherence.</summary>
    public double Coverage { get; init; }

    /// <summary>
    /// Robust phase-residual cost including <c>wrap-to-±180°</c> + small-residual
    /// Huber + a tiny slope regularization. <b>Excludes</b> required-delay
    /// penalty and ambiguity penalty (those are applied downstream by SubMove).
    /// COVER is intentionally NOT folded into this cost — it is surfaced as a
    /// separate rejection flag so a tight fit at high |delay| cannot win just
    /// because it covers few bins.
    /// </summary>
    public double PhaseCost { get; init; }

    /// <summary>
    /// Each penalty is stored on its own for diagnostics. PracticalCost, mirrored in Score, is the
    /// value that ranks candidates.
    /// </summary>
    public double TrendPenalty { get; init; }

    /// <summary>
    /// Direction is dropped: −0.8 ms and +0.8 ms both give 0.8.
    /// </summary>
    public double AbsoluteDelayMs => Math.Abs(DelayMs);

    public double DelayPenalty { get; init; }

    public double PriorPenalty { get; init; }

    /// <summary>
    /// Kept apart from PhaseCost, which excludes the ambiguity and required-delay penalties.
    /// </summary>
    public double AmbiguityPenalty { get; init; }

    /// <summary>Practical full-sub cost. Lower is better. See <see cref="Score"/>.</summary>
    public double PracticalCost { get; init; }

    /// <summary>
    /// Display-only normalized confidence in <c>[0..1]</c>. Derived from the
    /// practical cost and the wrap-aware ambiguity margin; never used for ranking.
    /// </summary>
    public double Confidence01 { get; init; }
}
