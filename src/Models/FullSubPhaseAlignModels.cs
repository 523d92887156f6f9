/*
 * Holds the two immutable models for a full-range versus sub phase alignment. One is a validated
 * frequency band; the other carries the outcome for the inspector: the delay and which side gets
 * it, polarity, phase difference before and after, coverage and confidence. TryCreate builds a
 * band from two endpoints and returns null, rather than throwing, when the band is unusable.
 */
using System.Collections.Generic;
using MineLix.Services.Analysis;

namespace MineLix.Models;

#region FX-B17 — Full vs Sub cycle-aware phase align (project-only analyzer)

/// <summary>Selection del tần số trong project analyzer cho bài Full↔Sub align.</summary>
public sealed class FullSubPhaseAlignSelection
{
    public double LowHz { get; init; }
    public double HighHz { get; init; }

    public static FullSubPhaseAlignSelection? TryCreate(double aHz, double bHz)
    {
        // NaN or infinity is rejected first, because Min, Max and Clamp would otherwise carry it
        // into the band.
        if (!double.IsFinite(aHz) || !double.IsFinite(bHz))
        {
            return null;
        }

        // Endpoints may come in either order, for example (200, 80) gives lo 80 and hi 200.
        double lo = Math.Min(aHz, bHz);
        double hi = Math.Max(aHz, bHz);
        // Both ends are clamped to 31.5–20000 Hz, so two inputs above 20000 both become 20000 and
        // fail the check below.
        lo = Math.Clamp(lo, 31.5, 20000.0);
        hi = Math.Clamp(hi, 31.5, 20000.0);
        // The band must span at least 3%, for example 100 and 102 Hz gives 1.02 and returns null,
        // while 100 and 104 Hz passes.
        if (hi <= lo || hi / lo < 1.03)
        {
            return null;
        }

        return new FullSubPhaseAlignSelection { LowHz = lo, HighHz = hi };
    }
}

/// <summary>Kết quả cycle-aware phase align cho inspector (analyzer-only).</summary>
public sealed class FullSubPhaseAlignResult
{
    public bool Success { get; init; }
    public string FullName { get; init; } = "";
    public string SubName { get; init; } = "";
    public string ErrorKey { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public double LowHz { get; init; }
    public double HighHz { get; init; }
    public Guid FullSnapshotId { get; init; }
    public Guid SubSnapshotId { get; init; }
    public string RelativeResultLine { get; init; } = "";
    public double RecommendedDelayMs { get; init; }
    public bool ApplyDelayToFullInstead { get; init; }
    public double ApplyDelayMs { get; init; }
    public FullSubPolarityRecommendation Polarity { get; init; }
    public double MeanAbsDiffBeforeDeg { get; init; }
    public double MeanAbsDiffAfterDeg { get; init; }
    public double Coverage { get; init; }
    /// <summary>0–100, relative confidence display.</summary>
    public double ConfidencePercent { get; init; }
    public FullSubConfidenceTier ConfidenceTier { get; init; }
    public string PracticalAdviceLine { get; init; } = "";
    public bool HasCycleAmbiguity { get; init; }
    public bool DiffersFromDelayPrior { get; init; }
    public IReadOnlyList<FullSubPhaseAlignCandidate> TopCandidates { get; init; } = Array.Empty<FullSubPhaseAlignCandidate>();
    public FullSubPhaseAlignCandidate? NormalCandidate { get; init; }
    public FullSubPhaseAlignCandidate? InvertCandidate { get; init; }
    public string ReasonKey { get; init; } = "";
    public bool LargeDelayWarning { get; init; }
    public bool VeryLargeDelayWarning { get; init; }
    /// <summary>Prior arrival (ms) từ KH_LINE_GEOMETRY / restrict guide — có thể null.</summary>
    public double? ArrivalPriorMs { get; init; }
    public PhaseCompensationConvention ConventionUsed { get; init; }
}
#endregion
