/*
 * Builds the user-facing strings for exporting a FIR from a manually selected phase region: the
 * region line, status and warning texts, and the failure message shown when no exportable plan
 * exists. ResolveExportPlanFailureMessage picks one reason in order: magnitude safety, then an
 * active preview, then the tap selection's outcome. It appends the suggested-bands hint unless
 * magnitude safety decided the message.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Day 24.30 — UI copy for Selected Region → Lab FIR (identity fallback blocked).
/// Day 24.30h — WEAK Fine Phase export uses official workflow message instead of identity blocker.
/// </summary>
public static class SelectedRegionLabFirWorkflowHelper
{
    /// <summary>Primary Lab export button when manual phase region is valid.</summary>
    public const string SelectedRegionButtonText = "Auto FIR Selected Region";

    /// <summary>Secondary / fallback — does not silently export identity.</summary>
    public const string SmartRegionButtonText = "Auto FIR Smart Region";

    public const string NoSelectedRegionMessage =
        "Select a FIR region first, or use Auto FIR Smart Region.";

    public const string RegionSuggestionHint =
        "Try 1000–2500 Hz, 1200–2800 Hz, or 1500–3000 Hz.";

    public static string BuildSelectedRegionLine(PhaseRegionBounds? bounds)
    {
        // A null or invalid region shows a placeholder asking the user to drag on the phase chart.
        if (bounds is null || !bounds.IsValid)
            return "Selected Region: — (drag on phase chart)";

        return $"Selected Region: {ManualLabFirWorkflowHelper.FormatRegionBand(bounds)}";
    }

    public static string BuildWeakFinePhaseWarning(PhaseRegionBounds bounds)
    {
        // Uses invariant culture with no decimals, so 1199.6–2800 Hz reads "1200–2800 Hz".
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Manual selected region {0:0}–{1:0} Hz exported as Lab Preview — Fine Phase weak; verify required.",
            bounds.LowHz,
            bounds.HighHz);
    }

    public static string BuildExportedStatusMessage(PhaseRegionBounds bounds, string? extraWarning = null)
    {
        // A high edge below 1 kHz keeps Hz; otherwise both edges switch to kHz with one decimal,
        // so 800–990 gives "800–990 Hz" and 1500–3000 gives "1.5–3.0 kHz". These interpolations
        // use the current culture's number format.
        string band = !(bounds.HighHz >= 1000d)
            ? $"{bounds.LowHz:0}–{bounds.HighHz:0} Hz"
            : $"{bounds.LowHz / 1000d:0.0}–{bounds.HighHz / 1000d:0.0} kHz";

        string core = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Selected Region Lab FIR exported — {0}. {1}",
            band,
            "Official DALVEVO locked until OfficialPass + Verify PASS.");

        // Null, empty or whitespace extra warnings are dropped instead of leaving a trailing
        // space.
        if (string.IsNullOrWhiteSpace(extraWarning))
            return core;

        return core + " " + extraWarning;
    }

    /// <summary>Never mentions silent identity fallback — Day 24.30 policy.</summary>
    public static string ResolveExportPlanFailureMessage(
        PhaseRegionBounds? bounds,
        OperatorAutoTapSelection? tapSelection,
        bool autoFirPreviewActive,
        bool exportBlockedByMagnitudeSafety)
    {
        if (exportBlockedByMagnitudeSafety)
            return "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";

        string reason = ResolvePlanFailureReason(tapSelection, autoFirPreviewActive);

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Selected Region FIR failed — no exportable FIR plan. Reason: {0}. {1}",
            reason,
            RegionSuggestionHint);
    }

    private static string ResolvePlanFailureReason(OperatorAutoTapSelection? tapSelection, bool previewActive)
    {
        // Without a preview, the tap selection's outcome picks the reason; a null selection or an
        // unlisted outcome falls back to the selection's own message, then to "plan build failed".
        if (!previewActive)
            return tapSelection?.Outcome switch
            {
                OperatorFirOutcomeKind.NoUsefulFir => "near identity",
                OperatorFirOutcomeKind.TryNarrowerRegion => "region unstable",
                OperatorFirOutcomeKind.MeasurementWeak => "measurement weak",
                OperatorFirOutcomeKind.LatencyTestOnly => "correction too small / latency test only",
                OperatorFirOutcomeKind.Meaningful => "taps suggestion needed",
                _ => tapSelection?.Message ?? "plan build failed",
            };

        return "phase not improved";
    }
}
