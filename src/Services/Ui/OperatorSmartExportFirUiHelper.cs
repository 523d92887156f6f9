/*
 * Decides, from plain flags and analysis results, what the Smart FIR export button says, whether
 * it can be clicked, what its tooltip shows and which step an export click takes next.
 * ResolvePreExportStep checks measurement, then region, then FIR plan. ResolveButtonLabel ranks
 * lock, official readiness, pending verification and lab-only status. ResolveButtonTooltip takes
 * the label that call produced and refines it with the lock reason or polarity.
 * ApplyPreExportStatusNotices reports preview safety problems through caller-supplied callbacks,
 * so no WPF type is touched, and every method is static and depends only on its arguments.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Pure Smart FIR export UI rules for <see cref="MainWindow"/> (testable without WPF).</summary>
public static class OperatorSmartExportFirUiHelper
{
    public const string NoMeasurementMessage = "Measure first, then select a phase region.";
    public const string NoRegionPromptTitle = "No region selected";
    public const string NoRegionPromptMessage = "No region selected. Use Auto Region?";
    public const string NoRegionDeclinedMessage = "Select a phase region, then Export FIR.";
    public const string AutoFirFailedMessage = "Auto FIR Phase did not produce an exportable FIR plan.";
    public const string LatencyTestWarningMessage =
        "This FIR is latency-test only. It may not improve phase. Export for lab test?";

    public const string BuildFirFirstLabel = "Build FIR first";
    public const string ExportCandidateFirLabel = "Export Candidate FIR";
    public const string LabExportFirLabel = "Lab Export FIR";
    public const string VerifyAfterRequiredLabel = "Verify After Required";
    public const string ExportOfficialFirLabel = "Export Official FIR";
    public const string ExportLockedLabel = "Export Locked";
    public const string ExportFirLabel = "Export FIR";
    /// <summary>
    /// Same string as the official label, so any comparison treats both constant names as one
    /// value.
    /// </summary>
    public const string ExportReadyLabel = ExportOfficialFirLabel;
    public const string LabExportBlockedNearIdentityMessage =
        "FIR correction too weak for DSP. Lock delay (Smart Lock / Manual), re-Measure, Fine Phase, then Auto FIR.";
    public const string LabExportConfirmHint =
        "Latency-test only. This file can test DALVEVO FIR import/latency but will not improve phase.";
    public const string NearIdentityPreExportMessage =
        "FIR preview is Near Identity. Official DSP export is not ready. " +
        "You can export a LATENCY_TEST_ONLY lab file, but it will not improve phase. " +
        "Lock delay with Smart Lock or Manual Delay for Official export.";
    public const string DelayUntrustedPreExportMessage =
        "Delay/gate untrusted. Apply Smart Lock or Manual Delay, then Measure → Fine Phase → Auto FIR again.";
    public const string PolarityInvertedTooltip =
        "Measurement OK, Official FIR locked until polarity is corrected and re-measured.";
    public const string VerificationRequiredTooltip =
        "Export Candidate FIR, import into DALVEVO, then run Verify After.";
    public const string OfficialReadyTooltip =
        "Verified pack is ready for official export.";
    public const string ExportLockedDefaultTooltip =
        "Export locked — delay untrusted, magnitude dangerous, acoustic quality failed, or preview failed.";
    public const string ExportCandidateTooltip =
        "Export a Candidate/Lab FIR for DALVEVO import and Verify After — not Official until verify passes.";

    /// <summary>
    /// The FIR plan is not checked here, so the button can be enabled before a plan exists;
    /// ResolvePreExportStep then routes the click to RunAutoFir.
    /// </summary>
    public static bool CanClickExportFir(
        bool hasMeasurement,
        bool isMeasuring,
        bool isPhaseToolsBusy,
        bool isFirVerifyRunning) =>
        hasMeasurement && !isMeasuring && !isPhaseToolsBusy && !isFirVerifyRunning;

    /// <summary>
    /// Returns the first missing prerequisite. For example, a measurement with no region yields
    /// PromptAutoRegion even when hasFirPlan is true, and only all three true yields Export.
    /// </summary>
    public static PreExportStep ResolvePreExportStep(
        bool hasMeasurement,
        bool hasRegion,
        bool hasFirPlan)
    {
        if (!hasMeasurement)
            return PreExportStep.AbortNoMeasurement;
        if (!hasRegion)
            return PreExportStep.PromptAutoRegion;
        if (!hasFirPlan)
            return PreExportStep.RunAutoFir;
        return PreExportStep.Export;
    }

    public static string ResolveButtonLabel(ExportButtonLabelInput input)
    {
        // A missing region or plan outranks every other state, including a Dangerous badge.
        // HasMeasurement is never read by this method.
        if (!input.HasRegion || !input.HasFirPlan)
            return BuildFirFirstLabel;

        // Checked before OfficialReady, so a Dangerous magnitude badge hides an official-ready
        // status.
        if (input.MagnitudeBadge == FirMagnitudeSafetyBadge.Dangerous ||
            input.ExportStatus == AutoFirExportStatus.Locked)
            return ExportLockedLabel;

        if (input.ExportStatus == AutoFirExportStatus.OfficialReady)
            return ExportOfficialFirLabel;

        // VerifyComplete is not consulted, so a verify that finished but failed gives the same
        // label as one never run.
        if (input.HasExportedCandidate && !input.VerifyPassed)
            return VerifyAfterRequiredLabel;

        // A null Effect skips the policy check. Otherwise a non-lab status with an effect that
        // FirVerifyStrongerRebuildPolicy classes as latency-test or near identity still yields Lab
        // Export FIR.
        if (input.ExportStatus == AutoFirExportStatus.LabOnlyLatencyTest ||
            (input.Effect is { } effect &&
             FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect)))
            return LabExportFirLabel;

        if (input.ExportStatus == AutoFirExportStatus.LabOnly)
            return LabExportFirLabel;

        // Reached for a null status or any status not matched above.
        return ExportCandidateFirLabel;
    }

    /// <summary>Legacy test overload without verify status or lock reason.</summary>
    public static string ResolveButtonLabel(
        bool hasMeasurement,
        bool hasRegion,
        bool hasFirPlan,
        ExportedFirEffectReport? effect,
        FirMagnitudeSafetyBadge magnitudeBadge,
        AutoFirExportStatus? exportStatus = null) =>
        ResolveButtonLabel(new ExportButtonLabelInput(
            hasMeasurement,
            hasRegion,
            hasFirPlan,
            effect,
            magnitudeBadge,
            exportStatus));

    /// <summary>
    /// Takes the label from ResolveButtonLabel rather than recomputing it, so both calls need the
    /// same input for label and tooltip to agree.
    /// </summary>
    public static string ResolveButtonTooltip(ExportButtonLabelInput input, string buttonLabel)
    {
        if (buttonLabel == ExportLockedLabel)
        {
            // A null, empty or whitespace lock reason falls back to the generic locked tooltip.
            if (!string.IsNullOrWhiteSpace(input.ExportLockReason))
                return input.ExportLockReason;
            return ExportLockedDefaultTooltip;
        }

        // Negative polarity replaces the tooltip only for the three labels that still lead to an
        // export. Build FIR First and Export Official FIR keep their own text.
        if (input.PolarityKind == MeasuredPolarityKind.Negative &&
            (buttonLabel == LabExportFirLabel ||
             buttonLabel == ExportCandidateFirLabel ||
             buttonLabel == VerifyAfterRequiredLabel))
            return PolarityInvertedTooltip;

        // The locked label never reaches this switch, so the default arm serves only label strings
        // not listed here.
        return buttonLabel switch
        {
            BuildFirFirstLabel => "Build FIR plan with Auto FIR Phase, then export.",
            ExportCandidateFirLabel => VerificationRequiredTooltip,
            LabExportFirLabel => LabExportConfirmHint,
            VerifyAfterRequiredLabel => VerificationRequiredTooltip,
            ExportOfficialFirLabel => OfficialReadyTooltip,
            _ => ExportCandidateTooltip,
        };
    }

    /// <summary>
    /// Input with no lock reason and Unknown polarity, so a locked label gets the default tooltip
    /// and the polarity override never applies.
    /// </summary>
    public static string ResolveButtonTooltip(string buttonLabel) =>
        ResolveButtonTooltip(
            new ExportButtonLabelInput(
                false,
                false,
                false,
                null,
                FirMagnitudeSafetyBadge.Safe,
                null,
                HasExportedCandidate: false,
                VerifyComplete: false,
                VerifyPassed: false,
                PolarityKind: MeasuredPolarityKind.Unknown),
            buttonLabel);

    public static void ApplyPreExportStatusNotices(
        AutoFirPreviewSafetySnapshot? safety,
        Action<string> setStatusMessage,
        Action<string> pushToast)
    {
        // Without a safety snapshot nothing is reported.
        if (safety is null)
            return;

        // Set by the LabOnlyLatencyTest status or by an effect report whose status is
        // NearIdentity. A null report counts as false.
        bool nearIdentity =
            safety.ExportStatus == AutoFirExportStatus.LabOnlyLatencyTest ||
            safety.FirEffectReport is { EffectStatus: FirEffectStatus.NearIdentity };
        if (nearIdentity)
        {
            setStatusMessage(NearIdentityPreExportMessage);
            pushToast(NearIdentityPreExportMessage);
        }

        // Independent of the near-identity check, so both can fire: two toasts are pushed, and the
        // delay text overwrites the status message.
        if (safety.DelayTrustStatus == AutoFirDelayTrustStatus.Untrusted)
        {
            setStatusMessage(DelayUntrustedPreExportMessage);
            pushToast(DelayUntrustedPreExportMessage);
        }
    }

    /// <summary>
    /// Only the Dangerous badge blocks; every other badge value passes.
    /// </summary>
    public static bool ShouldBlockDangerousExport(FirMagnitudeSafetyBadge magnitudeBadge) =>
        magnitudeBadge == FirMagnitudeSafetyBadge.Dangerous;

    /// <summary>
    /// Shared by the label and tooltip resolvers. The defaults let callers omit export status,
    /// verify state, polarity and lock reason.
    /// </summary>
    public sealed record ExportButtonLabelInput(
        bool HasMeasurement,
        bool HasRegion,
        bool HasFirPlan,
        ExportedFirEffectReport? Effect,
        FirMagnitudeSafetyBadge MagnitudeBadge,
        AutoFirExportStatus? ExportStatus = null,
        bool HasExportedCandidate = false,
        bool VerifyComplete = false,
        bool VerifyPassed = false,
        MeasuredPolarityKind PolarityKind = MeasuredPolarityKind.Unknown,
        string? ExportLockReason = null);

    /// <summary>
    /// Ordered like the checks in ResolvePreExportStep, from the earliest missing prerequisite to
    /// ready.
    /// </summary>
    public enum PreExportStep
    {
        AbortNoMeasurement,
        PromptAutoRegion,
        RunAutoFir,
        Export,
    }
}
