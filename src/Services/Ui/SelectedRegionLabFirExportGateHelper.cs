/*
 * Decides whether a selected-region Lab FIR may be exported, using a phase-effect report, a
 * lock-reason string and a preview quality report. TryResolvePhaseCorrectionExport runs its checks
 * in a fixed order: missing report, near-identity or latency-only effect, weak correction against
 * a large measured phase, then the combined allowance rule. Only after all of these does it check
 * for a predicted phase spike, which asks the user through a modal Yes/No box. Every outcome that
 * has a report is logged through PhaseBuildDiagnosticLogger, and the public predicates can also be
 * called on their own.
 */
using System.Globalization;
using System.Windows;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Day 24.30h — phase-correction export gate after Fine Phase; identity/latency FIR stays blocked (24.30e).</summary>
public static class SelectedRegionLabFirExportGateHelper
{
    public const string LatencyOnlyAutoFirBlockMessage =
        "Auto FIR blocked: generated FIR is latency-only / near identity, phase will not change.";

    public const string PhaseSpikeBlockMessage =
        "Phase unwrap spike detected in selected region. Try narrower band or re-run Fine Phase.\n\n" +
        "Suggested bands:\n1000–1800 Hz\n1200–2200 Hz\n1500–3000 Hz";

    public const string PhaseSpikeBlockNoSaveHint =
        "No Save dialog — export blocked. Click OK to close.";

    public const string PhaseSpikeConfirmTitle = "Lab FIR — phase spike warning";

    public const string PhaseSpikeConfirmPrompt =
        "Predicted phase spike in selected region.\n\n" +
        "FIR shows meaningful correction — save Lab .fir anyway?\n\n" +
        "DALVEVO: verify phase after import. Prefer a narrower band if phase looks wrong.";

    public const string ExportLatencyTestButtonText = "Export Latency Test FIR";

    public const string ExportLatencyTestTooltip =
        "Export centered identity impulse for DALVEVO latency test only — not phase correction.";

    public const string WeakCorrectionDespiteHighBeforeMessage =
        "Auto FIR blocked: phase correction too weak for selected region (need ≥10° actual correction).";

    public static bool IsPhaseSpikeIssue(
        string? exportLockReason,
        string? manualRegionWarning,
        AutoFirPreviewQualityReport? quality)
    {
        // The warning text is discarded, so a spike issue comes only from the lock reason text or
        // the quality report flag.
        _ = manualRegionWarning;
        return HasPredictedPhaseSpikeLock(exportLockReason, quality);
    }

    public static bool HasPredictedPhaseSpikeLock(
        string? exportLockReason,
        AutoFirPreviewQualityReport? quality)
    {
        if (ContainsPhaseSpikeText(exportLockReason))
            return true;

        // A null quality report counts as no spike.
        return quality?.HasDangerousPredictedPhaseSpike == true;
    }

    public static bool IsNearIdentityOrLatencyOnly(FirPhaseEffectVerificationReport? report)
    {
        // A null report is treated like an identity filter. Otherwise a median actual correction
        // under 10° also counts, unless the effect is classed as meaningful correction.
        if (report is null
            || report.EffectType is FirPhaseEffectType.NearIdentity or FirPhaseEffectType.LatencyOnly)
        {
            return true;
        }

        return report.ActualFirCorrectionMedianDeg < 10d
               && report.EffectType != FirPhaseEffectType.MeaningfulPhaseCorrection;
    }

    /// <summary>Official/GALBEVEL Lab blocked unless FIR shows real fine-phase correction (24.30e).</summary>
    public static bool IsPhaseCorrectionExportAllowed(FirPhaseEffectVerificationReport? report)
    {
        // Example: a meaningful effect with 12° of actual correction passes even when the measured
        // phase before was 30°; the same report at 8° fails.
        return report is not null
               && report.EffectType == FirPhaseEffectType.MeaningfulPhaseCorrection
               && report.ActualFirCorrectionMedianDeg >= 10d
               && !(report.BeforeMedianAbsPhaseDeg > 20d
                    && report.ActualFirCorrectionMedianDeg < 10d);
    }

    /// <summary>24.30g: strong Fine Phase + meaningful FIR = export; 24.30h: spike → confirm or block.</summary>
    public static bool TryResolvePhaseCorrectionExport(
        FirPhaseEffectVerificationReport? report,
        string? exportLockReason,
        string? manualRegionWarning,
        AutoFirPreviewQualityReport? quality,
        out string blockMessage,
        out bool exportDespiteSpikeWarning)
    {
        // Outputs get defaults first so every return leaves them assigned; success paths return
        // with an empty message.
        blockMessage = string.Empty;
        exportDespiteSpikeWarning = false;
        // With no report there is no FIR to judge, and this path writes no log entry.
        if (report is null)
        {
            blockMessage = LatencyOnlyAutoFirBlockMessage;
            return false;
        }

        if (IsNearIdentityOrLatencyOnly(report))
        {
            // Appends a pointer to the latency test button, whose export is a centered identity
            // impulse rather than phase correction.
            blockMessage = string.Format(
                CultureInfo.InvariantCulture,
                "{0} Use \"{1}\" for centered identity impulse.",
                LatencyOnlyAutoFirBlockMessage,
                ExportLatencyTestButtonText);
            PhaseBuildDiagnosticLogger.LogFirBuildOutput(report, blockMessage);
            return false;
        }

        // Reached only by reports classed as meaningful correction, since any other type under 10°
        // was caught above; e.g. 25° measured and 6.2° actual adds "Measured 25° · actual 6.2°."
        if (report.BeforeMedianAbsPhaseDeg > 20d
            && report.ActualFirCorrectionMedianDeg < 10d)
        {
            blockMessage = string.Format(
                CultureInfo.InvariantCulture,
                "{0} Measured {1:0.#}° · actual {2:0.#}°.",
                WeakCorrectionDespiteHighBeforeMessage,
                report.BeforeMedianAbsPhaseDeg,
                report.ActualFirCorrectionMedianDeg);
            PhaseBuildDiagnosticLogger.LogFirBuildOutput(report, blockMessage);
            return false;
        }

        if (!IsPhaseCorrectionExportAllowed(report))
        {
            // With the preview active and no magnitude block, the reason is always "phase not
            // improved". The zero bounds and null selection are not read on that path.
            blockMessage = SelectedRegionLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                new PhaseRegionBounds(0d, 0d), null,
                autoFirPreviewActive: true, exportBlockedByMagnitudeSafety: false);
            PhaseBuildDiagnosticLogger.LogFirBuildOutput(report, blockMessage);
            return false;
        }

        // The spike test runs last, so the user is asked only about a FIR that has already passed
        // every correction check.
        if (HasPredictedPhaseSpikeLock(exportLockReason, quality))
        {
            if (TryConfirmSpikeLabExport(manualRegionWarning, exportLockReason))
            {
                // A confirmed export reports the spike warning through this flag while the block
                // message stays empty.
                exportDespiteSpikeWarning = true;
                PhaseBuildDiagnosticLogger.LogFirBuildOutput(
                    report,
                    "spike warning — user confirmed Lab export");
                return true;
            }

            // Declining the dialog blocks export with the spike text and the note that no Save
            // dialog follows.
            blockMessage = PhaseSpikeBlockMessage + "\n\n" + PhaseSpikeBlockNoSaveHint;
            PhaseBuildDiagnosticLogger.LogFirBuildOutput(report, blockMessage);
            return false;
        }

        // A clean pass is logged with no message.
        PhaseBuildDiagnosticLogger.LogFirBuildOutput(report, null);
        return true;
    }

    /// <summary>
    /// Gives the same decision without the spike flag, so a caller cannot tell a user-confirmed
    /// spike export from a clean one.
    /// </summary>
    public static bool TryResolvePhaseCorrectionExport(
        FirPhaseEffectVerificationReport? report,
        string? exportLockReason,
        string? manualRegionWarning,
        AutoFirPreviewQualityReport? quality,
        out string blockMessage)
    {
        return TryResolvePhaseCorrectionExport(
            report,
            exportLockReason,
            manualRegionWarning,
            quality,
            out blockMessage,
            out _);
    }

    private static bool TryConfirmSpikeLabExport(string? manualRegionWarning, string? exportLockReason)
    {
        // An unwrap-jump warning takes priority for the dialog text, then the lock reason, then a
        // generic sentence when both are absent.
        string reason = ContainsUnwrapJumpText(manualRegionWarning)
            ? "Region unwrap jump was suspected during validation."
            : exportLockReason ?? "Predicted phase spike exceeds safe limit.";

        // MessageBox.Show is modal and returns only once the user answers; any answer other than
        // Yes counts as refusal.
        var result = MessageBox.Show(
            reason + "\n\n" + PhaseSpikeConfirmPrompt,
            PhaseSpikeConfirmTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Null, empty and whitespace-only text never match; the match is a case-insensitive substring.
    /// </summary>
    private static bool ContainsPhaseSpikeText(string? text)
    {
        return !string.IsNullOrWhiteSpace(text)
               && text.Contains("phase spike", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsUnwrapJumpText(string? text)
    {
        return !string.IsNullOrWhiteSpace(text)
               && text.Contains("unwrap jump", StringComparison.OrdinalIgnoreCase);
    }
}
