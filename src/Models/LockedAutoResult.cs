using System;
using MineLix.Services.Analysis;

namespace MineLix.Models;

/// <summary>
/// Immutable snapshot of the board's <b>Locked (Auto)</b> solver state.
/// </summary>
public sealed record LockedAutoResult(
    double FoundDelayMs,
    double InsertedDelayMs,
    double FineDelayMs,
    double EffectiveDelayMs,
    double LockedConfidence01,
    long LockTimestampUtcTicks,
    string CandidateSource,
    NoiseTfFindMode FindMode,
    double FindBandLoHz,
    double FindBandHiHz,
    PhaseCompensationConvention? InsertConvention,
    bool FineRejectedAsComplete)
{
    /// <summary>True iff <see cref="EffectiveDelayMs"/> is a usable finite, non-negative delay.</summary>
    public bool HasFiniteEffective =>
        double.IsFinite(EffectiveDelayMs) && EffectiveDelayMs >= 0.0;

    /// <summary>
    /// Locked confidence as a 0..100 integer percentage (clamped).
    /// </summary>
    public int LockedConfidencePercent =>
        double.IsFinite(LockedConfidence01)
            ? (int)Math.Round(Math.Clamp(LockedConfidence01, 0.0, 1.0) * 100.0,
                MidpointRounding.AwayFromZero)
            : 0;
}
