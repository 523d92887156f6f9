/*
 * Freezes the current delay state into a LockedAutoResult and fills gaps with fallbacks. The
 * coarse delay is 0 when none was inserted, and the fine correction counts only while inserted.
 * The effective delay comes from the state, otherwise from coarse plus fine when inserted,
 * otherwise NaN. The found delay falls back to coarse. Confidence is clamped to [0,1] with
 * non-finite values stored as 0.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Delay;

public static class DelayResultLatchService
{
    public static LockedAutoResult Capture(
        NoiseTfDelayState state,
        double lockedConfidence01,
        NoiseTfFindMode findMode,
        double findBandLoHz,
        double findBandHiHz,
        string candidateSource,
        bool fineRejectedAsComplete,
        long? utcTicks = null)
    {
        double coarse = state.InsertedDelayMs ?? 0.0;
        double fine = state.IsInserted ? state.FineCorrectionMs : 0.0;
        double eff = state.EffectiveInsertedDelayMs
            ?? (state.IsInserted ? coarse + fine : double.NaN);
        double found = state.FoundDelayMs ?? coarse;
        // The timestamp defaults to the current UTC ticks, and a null candidate source is stored
        // as an empty string.
        return new LockedAutoResult(
            FoundDelayMs: found,
            InsertedDelayMs: coarse,
            FineDelayMs: fine,
            EffectiveDelayMs: eff,
            LockedConfidence01: Clamp01(lockedConfidence01),
            LockTimestampUtcTicks: utcTicks ?? DateTimeOffset.UtcNow.UtcTicks,
            CandidateSource: candidateSource ?? "",
            FindMode: findMode,
            FindBandLoHz: findBandLoHz,
            FindBandHiHz: findBandHiHz,
            InsertConvention: state.InsertConvention,
            FineRejectedAsComplete: fineRejectedAsComplete);
    }

    private static double Clamp01(double v)
        => !double.IsFinite(v) ? 0.0 : v < 0 ? 0.0 : v > 1 ? 1.0 : v;
}
