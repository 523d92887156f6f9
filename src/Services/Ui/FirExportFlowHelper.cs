/*
 * Holds the user-facing FIR export text and the stateless rules that pick which message, route or
 * hint applies. Decide checks the prerequisites in order, then either clears an official export or
 * offers a lab preview. For the lab preview it builds the reason with CombineGateReasons and the
 * dialog text with FormatLabPreviewDialogMessage. ResolveOperatorHintLine chooses one hint line by
 * a fixed precedence and hands trust failures to FormatGateFailPreviewHint. The remaining members
 * are constants and small formatters for toasts and status text.
 */
using System;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class FirExportFlowHelper
{
    public const string NoMeasurementMessage = "No measurement. Run Measure first.";
    public const string NoRegionMessage = "No phase region selected. Drag on phase chart first.";

    public const string DelayUntrustedLockMessage = "Export locked: delay is not trusted.";

    public const string DelayUntrustedLabDialogMessage =
        "Delay is not trusted. This FIR is for DALVEVO lab testing only.\n" +
        "Run Smart Lock or Manual Delay, then Measure → Fine Phase → Auto FIR before official export.";

    public const string LabPreviewDialogTitle = "Official FIR export locked";

    public const string PhaseFailedLabPreviewDialogTitle = "Lab Preview FIR only";

    public const string LatencyTestLabPreviewDialogTitle = "Lab Latency Test FIR only";

    public const string LabLatencyTestCombinedDialogTitle = "Lab Latency Test FIR";

    public const string LabLatencyTestCombinedDialogMessage =
        "This FIR is Near Identity / Latency Test Only.\n\n" +
        "It will increase DSP latency but is not expected to improve phase.\n\n" +
        "Use it only to confirm FIR import/latency on DALVEVO.\n\n" +
        "For real phase correction:\n" +
        "1. Run Smart Lock or set Manual Delay\n" +
        "2. Measure again\n" +
        "3. Fine Phase\n" +
        "4. Select a coherent region\n" +
        "5. Auto FIR Phase until FIR Effect is Meaningful\n\n" +
        "Export lab file now?";

    public const string LabLatencyTestExportCancelledMessage =
        "Lab latency FIR export cancelled.";

    public const string LatencyTestLabPreviewSavedStatus =
        "Saved LATENCY_TEST_ONLY FIR. Import to DALVEVO for routing/latency test only — phase will not improve meaningfully.";

    public const string PhaseFailedLabPreviewSavedStatus =
        "Saved PHASE_FAILED_LAB_ONLY FIR. Import to DALVEVO for lab test, then re-measure.";

    public const string LabPreviewExportedToast =
        "Lab Preview FIR exported, but magnitude safety failed. Do not use as preset. Import only for lab verification.";

    public const string LabPreviewExportedToastTrustOnly =
        "Lab Preview FIR exported — UNTRUSTED_PREVIEW_ONLY. Import to DSP only for testing, then re-measure.";

    public const string LabPreviewSavedStatus =
        "Saved UNTRUSTED_PREVIEW_ONLY FIR. Import to DALVEVO for lab test, then re-measure.";

    /// <summary>
    /// The {0} slot is filled by FormatGateFailPreviewHint with the gate reason, after any leading
    /// "Export locked:" has been removed, so the template's own "export locked:" is not repeated.
    /// </summary>
    public const string FirPreviewReadyGateFailHint =
        "FIR preview ready, but official export locked: {0}. Use Export FIR → Lab Preview to save test file.";

    public const string FirPreviewReadyMagnitudeFailHint =
        "FIR preview generated, but magnitude safety failed. This FIR can change frequency response. Lab preview only.";

    public const string FirPreviewReadyMagnitudeSafeHint =
        "FIR preview ready — phase correction is magnitude-safe.";

    public const string FirPreviewReadyOverlayMessage =
        "FIR preview ready — green line shows predicted phase after DSP import. Measured curve is unchanged.";

    /// <summary>
    /// Abort stops with UserMessage, Official proceeds with no message, and OfferLabPreview carries
    /// the dialog text that asks whether to save a lab file.
    /// </summary>
    public enum ExportRoute
    {
        Abort,
        Official,
        OfferLabPreview
    }

    /// <summary>
    /// Decide in this class never sets DialogTitle or the two lab-export flags, so they keep their
    /// defaults (null and false) on every decision it returns.
    /// </summary>
    public sealed record ExportDecision(
        ExportRoute Route,
        bool MagnitudeFailed,
        string? UserMessage = null,
        string? GateReason = null,
        string? DialogTitle = null,
        bool IsPhaseFailedLabExport = false,
        bool IsNearIdentityLabExport = false);

    /// <summary>
    /// The checks run in a fixed order and the first failure wins. With no measurement the result
    /// is the measurement message even if the region and plan are also missing. Only after all
    /// three prerequisites hold do the gates choose between Official and OfferLabPreview.
    /// </summary>
    public static ExportDecision Decide(
        bool hasMeasurement,
        bool hasRegion,
        bool planBuilt,
        bool trustGatePass,
        bool magnitudeOfficialAllowed,
        string trustGateReason,
        string? magnitudeGateReason = null)
    {
        if (!hasMeasurement)
            return new ExportDecision(ExportRoute.Abort, false, NoMeasurementMessage, null);
        if (!hasRegion)
            return new ExportDecision(ExportRoute.Abort, false, NoRegionMessage, null);
        // Even on a plan failure the trust reason is passed through as GateReason, although the
        // user message is fixed.
        if (!planBuilt)
            return new ExportDecision(ExportRoute.Abort, false, "FIR plan build failed.", trustGateReason);

        // Both gates must pass for an official route. If either fails, the code falls through to
        // the lab preview offer.
        if (trustGatePass && magnitudeOfficialAllowed)
            return new ExportDecision(ExportRoute.Official, false, null, null);

        // Example: trust fails with "Delay drift" and magnitude is allowed, giving the reason
        // "Delay drift" and the trust/delay headline. If magnitude also fails with "Gain too
        // large", the reason becomes "Delay drift · Gain too large" and the magnitude headline is
        // used.
        var gateReason = CombineGateReasons(
            trustGatePass,
            trustGateReason,
            magnitudeOfficialAllowed,
            magnitudeGateReason);
        var message = FormatLabPreviewDialogMessage(gateReason, magnitudeOfficialAllowed);
        return new ExportDecision(
            ExportRoute.OfferLabPreview,
            MagnitudeFailed: !magnitudeOfficialAllowed,
            UserMessage: message,
            GateReason: gateReason);
    }

    /// <summary>
    /// A reason is included only when its gate failed and its text is not blank, and it is trimmed
    /// first. A failing gate with a blank reason adds nothing. When no parts remain, including the
    /// case where both gates passed, the result is "Export locked.".
    /// </summary>
    public static string CombineGateReasons(
        bool trustGatePass,
        string trustGateReason,
        bool magnitudeOfficialAllowed,
        string? magnitudeGateReason)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!trustGatePass && !string.IsNullOrWhiteSpace(trustGateReason))
            parts.Add(trustGateReason.Trim());
        if (!magnitudeOfficialAllowed && !string.IsNullOrWhiteSpace(magnitudeGateReason))
            parts.Add(magnitudeGateReason.Trim());
        return parts.Count > 0 ? string.Join(" · ", parts) : "Export locked.";
    }

    /// <summary>
    /// The headline depends only on magnitudeOfficialAllowed. When both gates fail, the magnitude
    /// headline is shown, and the trust failure appears only through the reason text.
    /// </summary>
    public static string FormatLabPreviewDialogMessage(string gateReason, bool magnitudeOfficialAllowed)
    {
        var headline = magnitudeOfficialAllowed
            ? "Official FIR export locked: trust / delay gate failed."
            : "Official FIR export locked: FIR magnitude changes are too large.";
        var reason = string.IsNullOrWhiteSpace(gateReason)
            ? "Gate / trust check failed."
            : gateReason.Trim();
        return headline + "\nReason: " + reason +
               "\n\nYou can export a LAB PREVIEW FIR for DALVEVO testing only.\nDo not use this as a final preset until verified by re-measure.";
    }

    /// <summary>
    /// The defaults (LabOnly badge, lab mode off) send callers that pass only a reason straight to
    /// the template branch, because only a Dangerous badge can block.
    /// </summary>
    public static string FormatGateFailPreviewHint(
        string gateReason,
        FirMagnitudeSafetyBadge magnitudeBadge = FirMagnitudeSafetyBadge.LabOnly,
        bool labModeEnabled = false)
    {
        // A Dangerous badge returns the blocked text only when the lab-mode policy declines the
        // hint. Otherwise the template message is still produced.
        if (magnitudeBadge == FirMagnitudeSafetyBadge.Dangerous &&
            !AutoFirLabModePolicy.ShouldShowLabPreviewHint(magnitudeBadge, labModeEnabled))
        {
            return "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";
        }

        var reason = string.IsNullOrWhiteSpace(gateReason)
            ? "Export locked"
            : gateReason;
        // Example: "Export locked: delay drift" becomes "delay drift". The blank-input fallback
        // "Export locked" has no colon, so it passes through unchanged.
        if (reason.StartsWith("Export locked:", StringComparison.OrdinalIgnoreCase))
            reason = reason["Export locked:".Length..].Trim();
        return string.Format(FirPreviewReadyGateFailHint, reason);
    }

    /// <summary>
    /// Precedence runs: no preview, then a Dangerous badge, then a failed preview quality, then a
    /// trust failure, then a message chosen by badge. An earlier match hides any later condition.
    /// </summary>
    public static string ResolveOperatorHintLine(
        bool previewActive,
        bool previewQualityPass,
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool canExportFromTrust,
        string trustGateReason,
        bool labModeEnabled)
    {
        if (!previewActive)
            return "Select region → Auto FIR to preview zero-degree correction, then Export FIR.";

        // Dangerous is checked before preview quality, so a dangerous preview never reports the
        // quality failure.
        if (magnitudeBadge == FirMagnitudeSafetyBadge.Dangerous)
        {
            if (!AutoFirLabModePolicy.ShouldShowLabPreviewHint(magnitudeBadge, labModeEnabled))
                return "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";
            return "Auto FIR magnitude is DANGEROUS — official export blocked. Lab Mode: verify in DALVEVO only if you accept risk.";
        }

        if (!previewQualityPass)
            return "Auto FIR preview failed: predicted residual phase did not improve enough.";

        // A Dangerous badge has already returned above, so FormatGateFailPreviewHint always takes
        // its template branch from here.
        if (!canExportFromTrust)
            return FormatGateFailPreviewHint(trustGateReason, magnitudeBadge, labModeEnabled);

        // Reached only when the preview passes quality and trust. Any badge other than Safe or
        // LabOnly gets the generic ready message.
        return magnitudeBadge switch
        {
            FirMagnitudeSafetyBadge.Safe =>
                "Auto FIR ready — predicted phase is near 0° in selected region.",
            FirMagnitudeSafetyBadge.LabOnly =>
                "Auto FIR preview ready, but export is lab-only. Verify in DALVEVO and re-measure.",
            _ => "FIR preview ready — click Export FIR to save DALVEVO Galbevel .fir file."
        };
    }

    /// <summary>
    /// Every badge value other than Safe and Dangerous is labelled "LAB ONLY".
    /// </summary>
    public static string ResolveMagnitudeBadgeLabel(FirMagnitudeSafetyBadge badge) =>
        badge switch
        {
            FirMagnitudeSafetyBadge.Safe => "SAFE",
            FirMagnitudeSafetyBadge.Dangerous => "DANGEROUS",
            _ => "LAB ONLY"
        };

    /// <summary>
    /// The flag has the same meaning as ExportDecision.MagnitudeFailed: true selects the magnitude
    /// warning, false selects the trust-only wording.
    /// </summary>
    public static string ResolveLabPreviewToast(bool magnitudeFailed) =>
        magnitudeFailed ? LabPreviewExportedToast : LabPreviewExportedToastTrustOnly;

    public const string LabExportFailedStatus =
        "Lab FIR export failed — file was not written. See diagnostics.";
    public const string LabExportCancelledStatus = "Lab FIR export cancelled — no file saved.";

    public static string BuildLabExportedStatusMessage(string firPath) =>
        $"Lab FIR exported: {firPath}";

    /// <summary>
    /// A blank reason yields the base status alone. Otherwise the reason is appended after a single
    /// space.
    /// </summary>
    public static string BuildLabExportFailedStatusMessage(string reason)
    {
        if (!string.IsNullOrWhiteSpace(reason))
            return $"{LabExportFailedStatus} {reason}";
        return LabExportFailedStatus;
    }
}
