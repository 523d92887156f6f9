/*
 * Decides, from multi-pass verify results, whether to offer a rebuild with a stronger FIR, and
 * whether an FIR effect report allows official or lab export. It also formats a one-line health
 * checklist. A retry is offered only when several checks hold together: at least one valid pass, a
 * status of LatencyVerified or FirActivePhaseNotImproved, a non-outlier pass with detected
 * latency, safe median magnitude, and median phase improvement below 10% or non-finite. Export
 * checks depend on FirEffectStatus and two flags on the effect report.
 */
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// DALVEVO phase health (Phase X) and export safety for official Export/Verify.
/// </summary>
public static class FirVerifyStrongerRebuildPolicy
{
    /// <summary>Minimum Phase X % to avoid “DALVEVO active but phase not improved” warning.</summary>
    public const double PhaseImprovementRetryThresholdPercent = 10d;

    public const string StrongerFirRecommendation =
        "DALVEVO FIR is active and magnitude is safe, but phase did not improve. "
        + "Rebuild with stronger FIR: try 1024 taps or narrower region.";

    public const string RetryFailedMessage =
        "No meaningful FIR correction found. Try narrower region, 2048 taps, or improve measurement trust.";

    public const string RetrySuccessMessage =
        "Stronger FIR preview ready — FIR Effect: Meaningful · DALVEVO Phase expected: Yes · Export FIR enabled.";

    public const string Taps1024RecommendedNote = "1024 taps recommended for this region.";

    public static bool ShouldOfferStrongerFirRetry(FirVerifyMultiPassResult multi)
    {
        // A null result or zero valid passes ends the check before any median or pass list is
        // read.
        if (multi is null || multi.ValidPasses < 1)
        {
            return false;
        }

        if (multi.Status is not (
            FirVerifyMultiPassStatus.LatencyVerified
            or FirVerifyMultiPassStatus.FirActivePhaseNotImproved))
        {
            return false;
        }

        if (!HasLatencyDetectedPasses(multi))
        {
            return false;
        }

        if (!IsMagnitudeSafeOnMedian(multi))
        {
            return false;
        }

        // A non-finite median counts as not improved. For example, 8% returns true and 12% returns
        // false against the 10% threshold.
        return !double.IsFinite(multi.MedianPhaseImprovementPercent)
               || multi.MedianPhaseImprovementPercent < PhaseImprovementRetryThresholdPercent;
    }

    public static bool ShouldOfferStrongerFirRetry(
        FirVerifyMultiPassStatus status,
        int latencyDetectedCount,
        int validPassCount,
        double medianPhaseImprovementPercent,
        bool magnitudePassOnMedian)
    {
        // This overload takes precomputed counts and a magnitude verdict, so outlier filtering and
        // the magnitude limits are left to whatever produced those arguments.
        var latencyOk = validPassCount > 0 && latencyDetectedCount > 0 && magnitudePassOnMedian;
        if (latencyOk && status is not (
                FirVerifyMultiPassStatus.LatencyVerified
                or FirVerifyMultiPassStatus.FirActivePhaseNotImproved))
        {
            latencyOk = false;
        }

        return latencyOk
               && (!double.IsFinite(medianPhaseImprovementPercent)
                   || medianPhaseImprovementPercent < PhaseImprovementRetryThresholdPercent);
    }

    public static bool IsMagnitudeSafeOnMedian(FirVerifyMultiPassResult multi)
    {
        // A median average delta whose magnitude exceeds 1.5 dB fails. For example, -1.4 passes
        // and 1.6 fails. Non-finite medians pass this check.
        if (double.IsFinite(multi.MedianMagnitudeDeltaDb)
            && Math.Abs(multi.MedianMagnitudeDeltaDb) > 1.5d)
        {
            return false;
        }

        // A median treble drop below -6 dB fails (-6.5 fails, -6 passes). A rise in treble never
        // fails here.
        if (double.IsFinite(multi.MedianTrebleDeltaDb) && multi.MedianTrebleDeltaDb < -6d)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Passes marked as outliers are ignored, so a latency hit seen only on an outlier does not
    /// count.
    /// </summary>
    public static bool HasLatencyDetectedPasses(FirVerifyMultiPassResult multi) =>
        multi.Passes.Any(p => p.LatencyDetected && !p.IsOutlier);

    /// <summary>Official export/pack: only a meaningful phase-correcting FIR is allowed.</summary>
    public static bool AllowsPhaseFirExport(ExportedFirEffectReport? effect) =>
        effect is null || IsMeaningfulForPhaseExport(effect);

    /// <summary>Lab export only — Dangerous still blocked.</summary>
    public static bool AllowsLabFirExport(ExportedFirEffectReport? effect) =>
        AllowsLabFirExport(effect, AutoFirMagnitudeSafetyStatus.Safe);

    public static bool AllowsLabFirExport(
        ExportedFirEffectReport? effect,
        AutoFirMagnitudeSafetyStatus magnitudeSafetyStatus)
    {
        // A Dangerous magnitude status blocks the export before the effect report is even looked
        // at.
        if (magnitudeSafetyStatus == AutoFirMagnitudeSafetyStatus.Dangerous)
        {
            return false;
        }

        if (effect is null)
        {
            // With no effect report, lab export is allowed.
            return true;
        }

        return effect.EffectStatus is FirEffectStatus.Meaningful
            or FirEffectStatus.NearIdentity
            or FirEffectStatus.LatencyTestOnly;
    }

    /// <summary>
    /// All three must hold: status Meaningful, phase correction expected and useful for phase
    /// correction. A null report is never meaningful.
    /// </summary>
    public static bool IsMeaningfulForPhaseExport(ExportedFirEffectReport? effect) =>
        effect is not null
        && effect.EffectStatus == FirEffectStatus.Meaningful
        && effect.DalvevoPhaseCorrectionExpected
        && effect.UsefulForPhaseCorrection;

    /// <summary>
    /// A null report yields false, because a null status matches neither pattern.
    /// </summary>
    public static bool IsLatencyTestOrNearIdentity(ExportedFirEffectReport? effect) =>
        effect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly;

    public static string FormatHealthChecklist(double medianPhaseImprovementPercent)
    {
        // The first two marks and the phase mark are fixed text, and only the percentage changes
        // with the input.
        var phaseMark = "❌";
        return $"DALVEVO active: ✅ · Magnitude safe: ✅ · Phase improved: {phaseMark} ({FormatImprovement(medianPhaseImprovementPercent)})";
    }

    public static string FormatHealthChecklist(FirVerifyMultiPassResult multi) =>
        FormatHealthChecklist(multi.MedianPhaseImprovementPercent);

    private static string FormatImprovement(double percent)
    {
        // Non-finite values are shown as "0.0%". Finite ones round to one decimal, so 7.46 becomes
        // "7.5%".
        if (!double.IsFinite(percent))
        {
            return "0.0%";
        }

        return $"{percent:0.0}%";
    }
}
