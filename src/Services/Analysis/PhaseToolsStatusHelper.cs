/*
 * Maps one phase measurement and its trust gate to a compact badge, a short label and a tooltip
 * for the Phase Tools status display. Evaluate checks its cases in a fixed order and the first
 * match wins, so an earlier branch hides every later one: missing data, then fine preview, then
 * the export-allowed delay locks, then export-locked hints, then the trust quality.
 * FormatDelayModeLabel gives the short label for the delay-lock mode.
 */
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

public static class PhaseToolsStatusHelper
{
    /// <summary>
    /// Badge enum, the upper-case text shown on it, and the longer hover explanation.
    /// </summary>
    public sealed record StatusResult(
        PhaseToolsCompactBadge Badge,
        string BadgeText,
        string Tooltip);

    public static StatusResult Evaluate(
        SweepMeasurementResult? result,
        PhaseRegionTrustResult? trust,
        DelayLockMode delayMode,
        bool smartDelayLockActive,
        bool hasFinePreview,
        bool canExportFir,
        double? regionCoherence)
    {
        if (result is null || trust is null)
        {
            return new StatusResult(
                PhaseToolsCompactBadge.Untrusted,
                "UNTRUSTED",
                "No valid measurement. Run Measure with Magnitude + Phase.");
        }

        // A fine preview outranks every export state, so the tooltip points the user to Auto FIR
        // instead.
        if (hasFinePreview)
        {
            var corr = result.AlignmentCorrelation;
            return new StatusResult(
                PhaseToolsCompactBadge.PreviewOnly,
                "PREVIEW ONLY",
                $"Fine delay preview active. Correlation {corr:0.00}. Auto Phase does not export FIR — use Auto FIR, then Export FIR.");
        }

        var corrVal = result.AlignmentCorrelation;
        if (delayMode == DelayLockMode.SmartAuto
            && smartDelayLockActive
            && canExportFir)
        {
            // Coherence comes from the caller's value first, then the trust's region average, then
            // 0, and is scaled to a percentage, e.g. 0.82 shows as "82%".
            var coh = (regionCoherence ?? trust.RegionTrust?.AvgCoherence ?? 0d) * 100;
            return new StatusResult(
                PhaseToolsCompactBadge.RegionReady,
                "REGION READY",
                $"Smart delay lock active. Region coherence {coh:0}%. FIR export allowed.");
        }

        // Manual mode reports ready only when export is allowed and the correlation check passes.
        if (delayMode == DelayLockMode.Manual
            && canExportFir
            && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corrVal, 0.75))
        {
            var coh = (regionCoherence ?? trust.RegionTrust?.AvgCoherence ?? 0d) * 100;
            return new StatusResult(
                PhaseToolsCompactBadge.RegionReady,
                "REGION READY",
                $"Manual delay active. Region coherence {coh:0}%. FIR export allowed.");
        }

        // Export is blocked but fine preview is allowed: pick the most specific hint, moving from
        // mode advice to the trust's own tooltip to a generic message.
        if (!canExportFir && trust.CanFinePreview)
        {
            if (delayMode == DelayLockMode.SmartAuto
                && !smartDelayLockActive
                && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corrVal, 0.75))
            {
                return new StatusResult(
                    PhaseToolsCompactBadge.FirLocked,
                    "FIR LOCKED",
                    $"Correlation {corrVal:0.00}. Tap Auto Phase or Auto FIR to try Smart Auto lock.");
            }

            if (delayMode == DelayLockMode.Off
                && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corrVal, 0.75))
            {
                return new StatusResult(
                    PhaseToolsCompactBadge.FirLocked,
                    "FIR LOCKED",
                    $"Correlation {corrVal:0.00}. Switch to Smart Auto or Manual in More.");
            }

            if (!string.IsNullOrWhiteSpace(trust.ExportTooltip))
            {
                return new StatusResult(
                    PhaseToolsCompactBadge.FirLocked,
                    "FIR LOCKED",
                    trust.ExportTooltip);
            }

            return new StatusResult(
                PhaseToolsCompactBadge.FirLocked,
                "FIR LOCKED",
                "FIR export locked. Fix delay, reference, or gate and re-measure.");
        }

        // Reached only when none of the earlier branches matched; the tooltip joins at most the
        // first two block reasons with spaces.
        if (trust.Quality == PhaseRegionQuality.Untrusted)
        {
            return new StatusResult(
                PhaseToolsCompactBadge.Untrusted,
                "UNTRUSTED",
                string.Join(" ", trust.BlockReasons.Take(2)));
        }

        if (trust.Quality == PhaseRegionQuality.Warning)
        {
            // Unlike the ready branches, there is no fallback to the trust's region coherence, so
            // a null value prints as NaN, on a 0 to 1 scale rather than a percentage.
            var coh = regionCoherence ?? double.NaN;
            return new StatusResult(
                PhaseToolsCompactBadge.LowCorr,
                "LOW CORR",
                $"Region warning — coherence {coh:0.00}. Review before export.");
        }

        return new StatusResult(
            PhaseToolsCompactBadge.Ready,
            "READY",
            "Region trusted. Auto Phase can apply. FIR export available.");
    }

    /// <summary>
    /// The smartLockActive flag does not affect the label; Off and any other mode fall through to
    /// "AUTO".
    /// </summary>
    public static string FormatDelayModeLabel(DelayLockMode mode, bool smartLockActive) => mode switch
    {
        DelayLockMode.SmartAuto => "SMART",
        DelayLockMode.Manual => "MANUAL",
        DelayLockMode.HoldLastGood => "HOLD",
        _ => "AUTO"
    };
}
