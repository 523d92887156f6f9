/*
 * Turns Auto FIR preview results into status text and export decisions for the UI, and holds no
 * state. ResolvePreviewStatusMessage picks the status line after a preview. CanEnableExportFir and
 * CanTechnicianExportFirCorrection gate the export controls using busy flags, preview state and a
 * safety snapshot. DecideWithPreviewGate sends an export request through ordered checks to an
 * Abort, Official or OfferLabPreview route, reusing the message constants.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

public static class AutoFirPreviewWorkflowHelper
{
    public const string RunAutoFirFirstMessage = "Run Auto FIR first. Export requires a predicted phase preview.";
    public const string PreviewFailedMessage = "Auto FIR preview failed: predicted residual phase did not improve enough.";
    public const string StrengthTooLowFailedMessage = "Auto FIR failed: safe correction strength is too low. Increase taps or narrow the region.";
    public const string ResidualTooLargeFailedMessage = "Auto FIR failed: residual phase is too large in selected region.";

    public const string PreviewFailedStatusMessage = "Auto FIR failed: phase cannot be safely flattened in this region. Narrow the region or increase taps.";

    public const string SafeReadyMessage = "Auto FIR ready — predicted phase is near 0° in selected region.";

    public const string LabOnlyReadyMessage =
        "Auto FIR preview ready, but export is lab-only. Verify in DALVEVO and re-measure.";

    public const string DangerousBlockedMessage =
        "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";

    public const string DangerousLabModeHintMessage =
        "Auto FIR magnitude is DANGEROUS — official export blocked. Lab Mode: verify in DALVEVO only if you accept risk.";

    /// <summary>
    /// A Dangerous badge is checked first, so a dangerous plan reports the magnitude block even
    /// when the preview also failed. SafeReadyMessage needs a passing preview, a Safe badge and
    /// trustCanExport together. Any other passing combination gets LabOnlyReadyMessage.
    /// </summary>
    public static string ResolvePreviewStatusMessage(
        bool previewPass,
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool trustCanExport,
        bool labModeEnabled = false)
    {
        if (magnitudeBadge == FirMagnitudeSafetyBadge.Dangerous)
        {
            return AutoFirLabModePolicy.ShouldShowLabPreviewHint(magnitudeBadge, labModeEnabled)
                ? DangerousLabModeHintMessage
                : DangerousBlockedMessage;
        }

        if (!previewPass)
            return PreviewFailedStatusMessage;

        return magnitudeBadge == FirMagnitudeSafetyBadge.Safe && trustCanExport
            ? SafeReadyMessage
            : LabOnlyReadyMessage;
    }

    /// <summary>
    /// Export stays disabled while work is running, or until a preview has produced a cached plan.
    /// </summary>
    public static bool CanEnableExportFir(bool isBusy, bool previewActive, bool hasCachedPlan) =>
        !isBusy && previewActive && hasCachedPlan;

    /// <summary>
    /// Returns false on a null snapshot, a busy flag or a missing preview or plan. It then rejects
    /// a Dangerous magnitude status or a Locked export status, and returns
    /// FirVerifyStrongerRebuildPolicy's answer unchanged for every other case.
    /// </summary>
    public static bool CanTechnicianExportFirCorrection(
        bool isFirVerifyRunning,
        bool isPhaseToolsBusy,
        bool autoFirPreviewActive,
        bool hasCachedPlan,
        AutoFirPreviewSafetySnapshot? safety)
    {
        if (isFirVerifyRunning || isPhaseToolsBusy ||
            !autoFirPreviewActive || !hasCachedPlan || safety == null)
            return false;
        if (safety.MagnitudeSafetyStatus == AutoFirMagnitudeSafetyStatus.Dangerous)
            return false;
        if (safety.ExportStatus == AutoFirExportStatus.Locked)
            return false;
        return FirVerifyStrongerRebuildPolicy.AllowsLabFirExport(
            safety.FirEffectReport,
            safety.MagnitudeSafetyStatus);
    }

    /// <summary>
    /// The first failing check decides the route. A missing measurement, region or plan aborts, and
    /// a Dangerous badge aborts ahead of the preview-quality check. Only a Safe badge with both
    /// gates passing goes Official, and everything else is offered as a lab preview. The second
    /// ExportDecision argument is true only on the dangerous abort and, in the lab route, when
    /// magnitude blocks official export.
    /// </summary>
    public static FirExportFlowHelper.ExportDecision DecideWithPreviewGate(
        bool hasMeasurement,
        bool hasRegion,
        bool hasPreviewPlan,
        bool previewQualityPass,
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool trustGatePass,
        bool magnitudeOfficialAllowed,
        string? trustGateReason,
        string? magnitudeGateReason,
        string? previewGateReason)
    {
        if (!hasMeasurement)
        {
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                false,
                "No measurement. Run Measure first.");
        }

        if (!hasRegion)
        {
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                false,
                "No phase region selected. Drag on phase chart first.");
        }

        if (!hasPreviewPlan)
        {
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                false,
                RunAutoFirFirstMessage,
                RunAutoFirFirstMessage);
        }

        if (magnitudeBadge == FirMagnitudeSafetyBadge.Dangerous)
        {
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                true,
                DangerousBlockedMessage,
                DangerousBlockedMessage);
        }

        if (!previewQualityPass)
        {
            // A null previewGateReason falls back to the generic preview failure text.
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                false,
                PreviewFailedMessage,
                previewGateReason ?? PreviewFailedMessage);
        }

        if (trustGatePass && magnitudeOfficialAllowed && magnitudeBadge == FirMagnitudeSafetyBadge.Safe)
        {
            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Official,
                false);
        }

        // The Official branch was skipped, so at least one of the trust gate, the magnitude gate
        // or the Safe badge failed. Both reasons and their pass flags are merged into one text for
        // the dialog and the decision.
        if (magnitudeBadge == FirMagnitudeSafetyBadge.LabOnly || !magnitudeOfficialAllowed || !trustGatePass)
        {
            var combinedReason = FirExportFlowHelper.CombineGateReasons(
                trustGatePass,
                trustGateReason,
                magnitudeOfficialAllowed,
                magnitudeGateReason);

            return new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.OfferLabPreview,
                !magnitudeOfficialAllowed,
                FirExportFlowHelper.FormatLabPreviewDialogMessage(combinedReason, magnitudeOfficialAllowed),
                combinedReason);
        }

        // This is reached only when both gates pass but the badge is neither Safe, LabOnly nor
        // Dangerous. The plan is still offered as a lab preview, with a fixed locked reason.
        return new FirExportFlowHelper.ExportDecision(
            FirExportFlowHelper.ExportRoute.OfferLabPreview,
            false,
            FirExportFlowHelper.FormatLabPreviewDialogMessage("Export locked.", true),
            "Export locked.");
    }
}
