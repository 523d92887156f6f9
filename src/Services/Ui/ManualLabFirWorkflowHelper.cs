/*
 * Builds the operator prompts, status lines and go/no-go checks for the manual-region Lab FIR
 * path, and keeps no state. CanProceedToManualLabFirBuild gates the build: fine phase and the DSP
 * Lab pass come first, then an operator delay lock, and only after that the correlation trust
 * test. Region bands are formatted through SmartAutoLabFirWorkflowHelper, so both workflows show
 * the same label. Export failures report magnitude safety first, and otherwise give a short reason
 * taken from the tap-selection outcome.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Pure helpers for split Smart Auto Lab vs Manual Region FIR for DALVEVO Lab (v2.03).
/// </summary>
public static class ManualLabFirWorkflowHelper
{
    public const string ManualRegionButtonText = "Manual Region FIR for DALVEVO Lab";
    public const string ApplyManualRegionButtonText = "Apply Manual FIR Region";
    public const string NoSelectedRegionMessage =
        "Manual Region FIR blocked — select or apply a FIR region first.";
    public const string RegionSuggestionHint = "Try 1000–2500 Hz, 1200–2800 Hz, or 1500–3000 Hz.";
    public const string UseSelectedRegionPromptTitle = "Use selected region for Lab FIR?";

    /// <summary>
    /// The caller maps the dialog result: Yes keeps the manual region and No runs the Auto region
    /// picker, as the prompt text says.
    /// </summary>
    public static string BuildUseSelectedRegionPrompt(PhaseRegionBounds bounds) =>
        $"Use selected region {FormatRegionBand(bounds)} for Lab FIR?\n\n" +
        "Yes = keep your manual region.\n" +
        "No = run Auto region picker.";

    public static string FormatRegionBand(PhaseRegionBounds bounds) =>
        SmartAutoLabFirWorkflowHelper.FormatRegionBandLabel(bounds);

    /// <summary>Smart button should offer Manual path when a valid region exists (even if Smart ran).</summary>
    public static bool ShouldOfferManualRegionOnAutoLabButton(bool hasValidRegion) => hasValidRegion;

    public static bool CanProceedToManualLabFirBuild(
        bool isFinePhaseActive,
        bool isDspLabPass,
        double alignmentCorrelation,
        MeasuredDelayLockTrust delayLockTrust)
    {
        // Both flags are required even when a delay lock exists, so a lock alone never lets the
        // build proceed.
        if (!isFinePhaseActive || !isDspLabPass)
            return false;

        // R10: operator INSERT DELAY locks delay for Lab FIR — do not block solely on raw loopback |r|.
        if (delayLockTrust != MeasuredDelayLockTrust.None)
            return true;

        // With no operator lock, the raw alignment correlation decides through the shared TF trust
        // policy.
        return DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorrelation);
    }

    public static string BuildManualReadyStatusMessage(
        PhaseRegionBounds bounds,
        double correlation,
        double delayMs,
        string? manualWarning)
    {
        string band = FormatRegionBand(bounds);
        // The invariant culture keeps a '.' decimal separator, and "0.##" drops trailing zeros:
        // 12.345 prints as "12.35" and 5.0 as "5".
        string core = string.Create(CultureInfo.InvariantCulture,
            $"Manual Lab FIR exported — region {band}, delay strength {AlignmentCorrelationSemantics.FormatAbs(correlation)}, delay {delayMs:0.##} ms. " +
            $"Official DALVEVO locked until OfficialPass + Verify PASS.");
        // A null or blank warning leaves the core message unchanged; otherwise it is appended
        // after one space.
        return string.IsNullOrWhiteSpace(manualWarning) ? core : core + " " + manualWarning;
    }

    public static string ResolveExportPlanFailureMessage(
        PhaseRegionBounds bounds,
        OperatorAutoTapSelection? tapSelection,
        bool autoFirPreviewActive,
        bool exportBlockedByMagnitudeSafety)
    {
        // Magnitude safety takes priority over any plan reason, so the tap selection is not
        // consulted in this case.
        if (exportBlockedByMagnitudeSafety)
        {
            return "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";
        }

        string reason = ResolvePlanFailureReason(tapSelection, autoFirPreviewActive);
        return string.Create(CultureInfo.InvariantCulture,
            $"Manual Region FIR failed — Auto FIR did not produce exportable plan. Reason: {reason}. {RegionSuggestionHint}");
    }

    public static string ResolveFinePhaseStatusLabel(bool isFinePhaseActive, bool isFinePhaseTrusted, string? warningLine)
    {
        // Order matters: an inactive fine phase reports "NotRun" even when the trusted flag is
        // true.
        if (!isFinePhaseActive)
            return "NotRun";
        if (isFinePhaseTrusted)
            return "Trusted";
        if (!string.IsNullOrWhiteSpace(warningLine))
            return "Weak: " + warningLine;
        return "Weak";
    }

    /// <summary>Short plan-failure reason; never returns null. Covers Reject / blocked / unknown branches.</summary>
    private static string ResolvePlanFailureReason(OperatorAutoTapSelection? tapSelection, bool previewActive)
    {
        // Without an active preview, the reason comes from the tap outcome. A null selection or
        // any other outcome falls back to the selection's own message, then to "plan build
        // failed".
        if (!previewActive)
        {
            return tapSelection?.Outcome switch
            {
                OperatorFirOutcomeKind.NoUsefulFir => "near identity",
                OperatorFirOutcomeKind.TryNarrowerRegion => "region too unstable",
                OperatorFirOutcomeKind.MeasurementWeak => "measurement weak",
                OperatorFirOutcomeKind.LatencyTestOnly => "latency test only",
                _ => tapSelection?.Message ?? "plan build failed",
            };
        }

        // An active preview that still produced no plan is reported as a phase or preview problem,
        // whatever the tap outcome was.
        return "phase not improved / preview not exportable";
    }
}
