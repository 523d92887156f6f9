/*
 * Turns a snapshot of the Smart FIR workflow into one recommendation record for the UI. The record
 * holds a workflow state, a title and message, primary and secondary actions with labels, a
 * warning level, seven badge strings, trace rows, an info line, a phase metrics line and
 * capability flags. Evaluate first derives the badges, trace rows and text lines from the Input.
 * It then picks one outcome through a first-match chain and passes those precomputed pieces to
 * Base, SuccessState, CautionState or WarningState, which build the record. The class keeps no
 * state, and two public helpers let callers confirm before exporting a FIR the policy classes as
 * latency-test or near-identity.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// UI-only recommender (V1.8). Does not compute FIR math or measurements.
/// </summary>
public static class SmartFirRecommendationEngine
{
    /// <summary>
    /// Every path returns a record. The final Idle return catches measured states no earlier branch
    /// matches: for example, HasMeasurement true, HasFinePhasePreview false, AutoFirPreviewActive
    /// true and no effect report fails every check from the preview branch down.
    /// </summary>
    public static SmartFirRecommendation Evaluate(Input input)
    {
        // Null when either PreviewSafety or its report is missing, and the checks below treat a
        // null effect as having no preview to judge.
        ExportedFirEffectReport? effect = input.PreviewSafety?.FirEffectReport;
        FirVerifyMultiPassResult? verify = input.VerifyResult;
        // Badges, traces and both text lines are built once, before any outcome is chosen, so
        // every branch shows the same values. The only change later is the Dalvevo badge, which
        // two branches override.
        BadgeSet badges = BuildBadges(input, effect, verify);
        IReadOnlyList<SmartFirTraceSnapshot> traceSnapshots = BuildTraceSnapshots(input, effect, verify);
        string workflowInfo = BuildWorkflowInfoLine(input, effect);
        // Only some outcomes receive this line; the others fall back to an empty phase metrics
        // line through the parameter defaults.
        string phaseMetrics = BuildPhaseMetricsLine(input, verify);

        // The checks below run in priority order and the first match wins. A running verify hides
        // everything else, then any verify result, then the DALVEVO hand-off, then delay trust, then
        // the preview, then the earlier workflow steps. Reordering them changes which advice shows
        // when several conditions hold at once.
        if (input.IsFirVerifyRunning)
        {
            // While verify runs, no action is offered, canVerify is false and phase metrics are
            // blanked even though they were computed above.
            return Base(
                SmartFirWorkflowState.VerifyRunning,
                "Verify FIR — Running",
                "Multi-pass verify in progress. Keep mic fixed.",
                SmartFirPrimaryAction.None,
                string.Empty,
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input,
                canVerify: false,
                phaseMetrics: string.Empty);
        }

        // Every case in this switch returns, so all later branches run only when there is no
        // verify result.
        if (verify != null)
        {
            switch (verify.Status)
            {
                case FirVerifyMultiPassStatus.FirWorking:
                    // FirWorking and LatencyVerified both map to the FirWorking state with the
                    // Export Verified Pack action. They differ only in title and message, and the
                    // customer pack flag is copied from the verify result in both.
                    return SuccessState(
                        SmartFirWorkflowState.FirWorking,
                        "Official Verified",
                        "Verify After PASS — Verified After phase improved. Official FIR export is ready.",
                        SmartFirPrimaryAction.ExportVerifiedPack,
                        "Export Verified Pack",
                        badges,
                        traceSnapshots,
                        workflowInfo,
                        input,
                        canExportCustomerPack: verify.CustomerPresetPackAllowed,
                        phaseMetrics: phaseMetrics);
                case FirVerifyMultiPassStatus.LatencyVerified:
                    return SuccessState(
                        SmartFirWorkflowState.FirWorking,
                        "LATENCY VERIFIED",
                        "DALVEVO latency verified. Verified After phase is unchanged.",
                        SmartFirPrimaryAction.ExportVerifiedPack,
                        "Export Verified Pack",
                        badges,
                        traceSnapshots,
                        workflowInfo,
                        input,
                        canExportCustomerPack: verify.CustomerPresetPackAllowed,
                        phaseMetrics: phaseMetrics);
                // Passes an explicit null, so CautionState shows no suggested tap count here
                // whatever the cached plan says.
                case FirVerifyMultiPassStatus.FirActivePhaseNotImproved:
                    return CautionState(
                        SmartFirWorkflowState.VerifyInconclusive,
                        "FIR active — phase not improved",
                        "Verified After phase did not improve. Try 1024 taps or narrower region.",
                        SmartFirPrimaryAction.RetryStrongerFir,
                        "Retry Stronger FIR",
                        SmartFirPrimaryAction.VerifyFir,
                        "Re-verify FIR",
                        badges,
                        traceSnapshots,
                        workflowInfo,
                        input,
                        suggestedTaps: null,
                        phaseMetrics: phaseMetrics);
                // Goes through WarningState, so no export or verify flag is set and the phase
                // metrics line is empty.
                case FirVerifyMultiPassStatus.MagnitudeChanged:
                    return WarningState(
                        SmartFirWorkflowState.MagnitudeChanged,
                        "Magnitude changed",
                        "Do not use this FIR as a customer preset. Check region and correction strength.",
                        SmartFirPrimaryAction.RetryStrongerFir,
                        "Retry Stronger FIR",
                        badges,
                        traceSnapshots,
                        workflowInfo,
                        input);
                // Covers every other status. The message is the verify result's own Recommendation
                // text rather than a fixed string.
                default:
                    return WarningState(
                        SmartFirWorkflowState.VerifyInvalid,
                        "Verify invalid",
                        verify.Recommendation,
                        SmartFirPrimaryAction.VerifyFir,
                        "Verify FIR",
                        badges,
                        traceSnapshots,
                        workflowInfo,
                        input);
            }
        }

        // Reached only when verify is null. Until DALVEVO import is acknowledged, no verify action is
        // offered. The Dalvevo badge is forced to "Waiting" here and to "Ready to verify" in the next
        // branch, overriding what BuildBadges computed.
        if (input.VerifySession != null && !input.DalvevoImportAcknowledged && input.VerifyResult is null)
        {
            // Sets RequiresDalvevoImportAck so the UI can ask for the checklist acknowledgement,
            // and leaves CanVerify false.
            return Base(
                SmartFirWorkflowState.ExportedWaitingForDalvevo,
                "Import Candidate FIR into DALVEVO",
                "Complete the DALVEVO import checklist, then verify for Official.",
                SmartFirPrimaryAction.None,
                string.Empty,
                SmartFirWarningLevel.Caution,
                badges with { Dalvevo = "Waiting" },
                traceSnapshots,
                workflowInfo,
                input,
                requiresDalvevoAck: true);
        }

        // Reached once a session exists and the import is acknowledged, which makes verify the
        // primary action.
        if (input.VerifySession != null && input.VerifyResult is null)
        {
            return Base(
                SmartFirWorkflowState.ExportedWaitingForDalvevo,
                "Import Candidate FIR into DALVEVO",
                "Candidate FIR exported. Import to DALVEVO, STORE, turn FIR ON, then verify for Official.",
                SmartFirPrimaryAction.VerifyFir,
                "Verify FIR",
                SmartFirWarningLevel.Info,
                badges with { Dalvevo = "Ready to verify" },
                traceSnapshots,
                workflowInfo,
                input,
                canVerify: true);
        }

        // Fires only when a region and a measurement are both present, and the effect report is
        // either missing or classed as near-identity. A meaningful preview skips this branch even
        // with an untrusted delay and reaches the preview branch below.
        if (!input.DelayTrusted && input.HasRegion && input.HasMeasurement &&
            (effect is null || FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect)))
        {
            return CautionState(
                SmartFirWorkflowState.RegionSelected,
                "Delay not trusted",
                "Apply Manual Delay or Smart Lock before trusting Auto FIR export.",
                SmartFirPrimaryAction.ApplyManualDelay,
                "Apply Manual Delay",
                SmartFirPrimaryAction.AutoFir,
                "Auto FIR Phase",
                badges,
                traceSnapshots,
                workflowInfo,
                input);
        }

        // Needs both the active flag and an effect report. An active preview without a report
        // falls through to the later step checks.
        if (input.AutoFirPreviewActive && effect != null)
        {
            // Checked before near-identity, so a report the policy calls meaningful never gets the
            // "too weak" caution. Official export also needs the preview status to be
            // OfficialReady, while lab export is always allowed here.
            if (FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(effect))
            {
                return Base(
                    SmartFirWorkflowState.FirMeaningfulReady,
                    "FIR correction is meaningful",
                    "DALVEVO Phase expected: Yes. Export Candidate FIR, import to DALVEVO, verify, then Official.",
                    SmartFirPrimaryAction.ExportFir,
                    "Export FIR",
                    SmartFirWarningLevel.Success,
                    badges,
                    traceSnapshots,
                    workflowInfo,
                    input,
                    canExportOfficial: input.PreviewSafety?.ExportStatus == AutoFirExportStatus.OfficialReady,
                    canExportLab: true);
            }

            if (FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect))
            {
                // With no cached plan the current tap count is taken as 512.
                int currentTaps = input.CachedPlan?.Taps ?? 512;
                // A count of 512 or less suggests 1024, and anything above suggests 2048. For
                // example, 256 gives 1024 and 1024 gives 2048.
                int suggestedTaps = currentTaps <= 512 ? 1024 : 2048;
                // The message and the secondary action both switch on HasFinePhasePreview. Without
                // Fine Phase, the user is sent back to Fine Phase instead of a rebuild.
                string message = input.HasFinePhasePreview
                    ? "This FIR may only add latency. Try 1024 taps or a narrower region."
                    : "Run Fine Phase first, then Auto FIR Phase. This FIR may only add latency.";
                return CautionState(
                    SmartFirWorkflowState.FirNearIdentity,
                    "FIR is safe but too weak",
                    message,
                    SmartFirPrimaryAction.RetryStrongerFir,
                    "Retry Stronger FIR",
                    input.HasFinePhasePreview ? SmartFirPrimaryAction.AutoFir : SmartFirPrimaryAction.FinePhase,
                    input.HasFinePhasePreview ? "Rebuild Auto FIR" : "Fine Phase",
                    badges,
                    traceSnapshots,
                    workflowInfo,
                    input,
                    suggestedTaps: suggestedTaps);
            }

            // The preview is neither meaningful nor near-identity. The message prefers the
            // preview's own summary line and uses the fixed text only when that line is null.
            return Base(
                SmartFirWorkflowState.FirPreviewReady,
                "Auto FIR preview ready",
                input.PreviewSafety?.UserSummaryLine ?? "Review predicted phase before export.",
                SmartFirPrimaryAction.ExportFir,
                "Export FIR",
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input,
                canExportLab: true);
        }

        // Reaching this point means either the preview is inactive or it had no effect report. The
        // !AutoFirPreviewActive test limits this step to the inactive case.
        if (input.HasRegion && input.HasFinePhasePreview && !input.AutoFirPreviewActive)
        {
            return Base(
                SmartFirWorkflowState.FinePhaseReady,
                "Step 4 — Auto FIR Phase",
                "Fine Phase ON — Auto FIR uses fine residual phase. Run Auto FIR Phase next.",
                SmartFirPrimaryAction.AutoFir,
                "Auto FIR Phase",
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input,
                secondary: SmartFirPrimaryAction.FinePhase,
                secondaryLabel: "Re-run Fine Phase");
        }

        // Measurement and Fine Phase are done, but no region is selected yet.
        if (input.HasMeasurement && input.HasFinePhasePreview && !input.HasRegion)
        {
            return Base(
                SmartFirWorkflowState.NeedRegion,
                "Step 3 — Select Region",
                "Right-drag on the phase chart to select the correction band.",
                SmartFirPrimaryAction.SelectRegion,
                "Select Region",
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input,
                secondary: SmartFirPrimaryAction.FinePhase,
                secondaryLabel: "Re-run Fine Phase");
        }

        // Measured, but Fine Phase has not run. An active preview without a report skips this
        // step.
        if (input.HasMeasurement && !input.HasFinePhasePreview && !input.AutoFirPreviewActive)
        {
            return Base(
                SmartFirWorkflowState.NeedFinePhase,
                "Step 2 — Fine Phase",
                "Run Fine Phase to flatten display near 0° before selecting a region.",
                SmartFirPrimaryAction.FinePhase,
                "Fine Phase",
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input);
        }

        // Both states show the same text. IsMeasuring only chooses NeedMeasurement over Idle.
        if (!input.HasMeasurement)
        {
            return Base(
                input.IsMeasuring ? SmartFirWorkflowState.NeedMeasurement : SmartFirWorkflowState.Idle,
                "Step 1 — Measure Before",
                "Run an acoustic sweep before Auto FIR and verify.",
                SmartFirPrimaryAction.Measure,
                "Measure",
                SmartFirWarningLevel.Info,
                badges,
                traceSnapshots,
                workflowInfo,
                input);
        }

        return Base(
            SmartFirWorkflowState.Idle,
            "Smart FIR Assistant",
            "Measure → Fine Phase → Select Region → Auto FIR → Export Candidate → Verify → Official.",
            SmartFirPrimaryAction.Measure,
            "Measure",
            SmartFirWarningLevel.Info,
            badges,
            traceSnapshots,
            workflowInfo,
            input);
    }

    /// <summary>
    /// True exactly when a report exists and the policy classes it as latency-test or
    /// near-identity, the same test that drives the "too weak" caution in Evaluate.
    /// </summary>
    public static bool ShouldConfirmNearIdentityExport(ExportedFirEffectReport? effect) =>
        effect != null && FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect);

    /// <summary>
    /// Fixed prompt text meant to pair with ShouldConfirmNearIdentityExport.
    /// </summary>
    public static string NearIdentityExportDialogMessage =>
        "This FIR is latency-test only. It will not improve phase meaningfully. Continue only for lab test?";

    /// <summary>
    /// Fixes the Success level and CanVerify true, and leaves lab and official export false. Only
    /// the customer pack flag and the phase metrics line vary by caller.
    /// </summary>
    private static SmartFirRecommendation SuccessState(
        SmartFirWorkflowState state,
        string title,
        string message,
        SmartFirPrimaryAction primary,
        string primaryLabel,
        BadgeSet badges,
        IReadOnlyList<SmartFirTraceSnapshot> traces,
        string workflowInfo,
        Input input,
        bool canExportCustomerPack = false,
        string phaseMetrics = "") =>
        Base(state, title, message, primary, primaryLabel, SmartFirWarningLevel.Success, badges, traces, workflowInfo, input,
            canExportLab: false, canVerify: true, requiresDalvevoAck: false, canExportCustomerPack: canExportCustomerPack,
            phaseMetrics: phaseMetrics);

    /// <summary>
    /// Built directly rather than through Base. CanExportLab and CanVerify come from the input, not
    /// from arguments. Lab export needs an OfficialReady or LabOnly preview, and verify needs
    /// a session plus acknowledged import. SuggestedTaps is exactly the argument, so passing null
    /// shows no suggestion.
    /// </summary>
    private static SmartFirRecommendation CautionState(
        SmartFirWorkflowState state,
        string title,
        string message,
        SmartFirPrimaryAction primary,
        string primaryLabel,
        SmartFirPrimaryAction secondary,
        string secondaryLabel,
        BadgeSet badges,
        IReadOnlyList<SmartFirTraceSnapshot> traces,
        string workflowInfo,
        Input input,
        int? suggestedTaps = null,
        string phaseMetrics = "") =>
        new()
        {
            State = state,
            Title = title,
            Message = message,
            PrimaryAction = primary,
            PrimaryActionLabel = primaryLabel,
            SecondaryAction = secondary,
            SecondaryActionLabel = secondaryLabel,
            WarningLevel = SmartFirWarningLevel.Caution,
            RefMicBadge = badges.RefMic,
            DelayBadge = badges.Delay,
            RegionBadge = badges.Region,
            FirMagBadge = badges.FirMag,
            FirEffectBadge = badges.FirEffect,
            DalvevoBadge = badges.Dalvevo,
            VerifyBadge = badges.Verify,
            CanExportLab = input.PreviewSafety?.ExportStatus is AutoFirExportStatus.OfficialReady or AutoFirExportStatus.LabOnly,
            CanVerify = input.VerifySession != null && input.DalvevoImportAcknowledged,
            SuggestedTaps = suggestedTaps,
            WorkflowInfoLine = workflowInfo,
            PhaseMetricsLine = phaseMetrics,
            DalvevoChecklistLines = BuildDalvevoChecklist(),
            TraceSnapshots = traces,
            WorkflowSteps = input.WorkflowSteps ?? Array.Empty<SmartFirWorkflowStep>()
        };

    /// <summary>
    /// Only fixes the Warning level. All capability flags stay false and phase metrics stay empty
    /// through Base's defaults.
    /// </summary>
    private static SmartFirRecommendation WarningState(
        SmartFirWorkflowState state,
        string title,
        string message,
        SmartFirPrimaryAction primary,
        string primaryLabel,
        BadgeSet badges,
        IReadOnlyList<SmartFirTraceSnapshot> traces,
        string workflowInfo,
        Input input) =>
        Base(state, title, message, primary, primaryLabel, SmartFirWarningLevel.Warning, badges, traces, workflowInfo, input);

    /// <summary>
    /// Central builder for most outcomes. SuggestedTaps here is 1024 only when the cached plan's
    /// suggestion is Try1024, otherwise null. SuggestedRegionLine is filled only here, and a null
    /// WorkflowSteps becomes an empty array.
    /// </summary>
    private static SmartFirRecommendation Base(
        SmartFirWorkflowState state,
        string title,
        string message,
        SmartFirPrimaryAction primary,
        string primaryLabel,
        SmartFirWarningLevel warningLevel,
        BadgeSet badges,
        IReadOnlyList<SmartFirTraceSnapshot> traces,
        string workflowInfo,
        Input input,
        bool canExportOfficial = false,
        bool canExportLab = false,
        bool canVerify = false,
        bool canExportCustomerPack = false,
        bool requiresDalvevoAck = false,
        string phaseMetrics = "",
        SmartFirPrimaryAction secondary = SmartFirPrimaryAction.None,
        string secondaryLabel = "") =>
        new()
        {
            State = state,
            Title = title,
            Message = message,
            PrimaryAction = primary,
            PrimaryActionLabel = primaryLabel,
            SecondaryAction = secondary,
            SecondaryActionLabel = secondaryLabel,
            WarningLevel = warningLevel,
            RefMicBadge = badges.RefMic,
            DelayBadge = badges.Delay,
            RegionBadge = badges.Region,
            FirMagBadge = badges.FirMag,
            FirEffectBadge = badges.FirEffect,
            DalvevoBadge = badges.Dalvevo,
            VerifyBadge = badges.Verify,
            CanExportOfficial = canExportOfficial,
            CanExportLab = canExportLab,
            CanVerify = canVerify,
            CanExportCustomerPack = canExportCustomerPack,
            RequiresDalvevoImportAck = requiresDalvevoAck,
            SuggestedTaps = input.CachedPlan?.TapsSuggestion == AutoFirTapsSuggestion.Try1024 ? 1024 : null,
            SuggestedRegionLine = FormatRegion(input.Region),
            WorkflowInfoLine = workflowInfo,
            PhaseMetricsLine = phaseMetrics,
            DalvevoChecklistLines = BuildDalvevoChecklist(),
            TraceSnapshots = traces,
            WorkflowSteps = input.WorkflowSteps ?? Array.Empty<SmartFirWorkflowStep>()
        };

    private static BadgeSet BuildBadges(
        Input input,
        ExportedFirEffectReport? effect,
        FirVerifyMultiPassResult? verify)
    {
        // Stays "—" when no measurement is present.
        string refMic = "—";
        if (input.Measurement is { } m)
        {
            // The weaker channel decides. Either RMS below 1e-6 gives MISS, either below 0.01
            // gives LOW, otherwise OK. For example, ref 0.5 and mic 0.005 gives LOW.
            if (m.RefRmsLinear < 1e-6 || m.MicRmsLinear < 1e-6) refMic = "MISS";
            else if (m.RefRmsLinear < 0.01 || m.MicRmsLinear < 0.01) refMic = "LOW";
            else refMic = "OK";
        }

        // A trusted delay shows the caller's mode label as given.
        string delay = input.DelayTrusted ? input.DelayModeLabel : "Untrusted";
        // Quality Good maps to Ready and Warning maps to Weak. Any other quality, or a missing
        // trust result, shows Selected, and no region shows Not selected.
        string region = input.HasRegion
            ? input.Trust?.Quality is { } q
                ? q switch
                {
                    PhaseRegionQuality.Good => "Ready",
                    PhaseRegionQuality.Warning => "Weak",
                    _ => "Selected"
                }
                : "Selected"
            : "Not selected";

        // "—" when no preview is active. With a preview, a null PreviewSafety or any status other
        // than Safe or Dangerous shows LAB ONLY.
        string firMag = !input.AutoFirPreviewActive
            ? "—"
            : input.PreviewSafety?.MagnitudeSafetyStatus switch
            {
                AutoFirMagnitudeSafetyStatus.Safe => "SAFE",
                AutoFirMagnitudeSafetyStatus.Dangerous => "DANGEROUS",
                _ => "LAB ONLY"
            };

        // Uses the report's own label, or "—" with no report.
        string firEffect = effect?.FormatEffectLabel() ?? "—";

        // Active when verify reports FirWorking or any pass detected latency. Otherwise the badge
        // is "—" without a session and Waiting with one, and Evaluate may still override it.
        string dalvevo = verify is null || verify.Status != FirVerifyMultiPassStatus.FirWorking
            ? (verify?.Passes.Any(p => p.LatencyDetected) == true ? "Active" : input.VerifySession == null ? "—" : "Waiting")
            : "Active";

        // Running takes precedence. After that, only FirWorking counts as Passed, so every other
        // status, including LatencyVerified, shows Failed.
        string verifyBadge = input.IsFirVerifyRunning
            ? "Running"
            : verify is null
                ? "Not run"
                : verify.Status == FirVerifyMultiPassStatus.FirWorking
                    ? "Passed"
                    : "Failed";

        return new BadgeSet(refMic, delay, region, firMag, firEffect, dalvevo, verifyBadge);
    }

    /// <summary>
    /// A new array on every call. The order follows the DALVEVO steps named in the hand-off messages.
    /// </summary>
    private static IReadOnlyList<string> BuildDalvevoChecklist() =>
        new[]
        {
            "[ ] Import .fir",
            "[ ] STORE",
            "[ ] FIR ON",
            "[ ] Correct OUT",
            "[ ] Then click Verify FIR"
        };

    /// <summary>
    /// Produces up to three rows in a fixed order: Before, Predicted, Verified After. Each row is
    /// added only when its source object exists, so the list can be empty.
    /// </summary>
    private static IReadOnlyList<SmartFirTraceSnapshot> BuildTraceSnapshots(
        Input input,
        ExportedFirEffectReport? effect,
        FirVerifyMultiPassResult? verify)
    {
        List<SmartFirTraceSnapshot> list = [];

        FirVerifySnapshot? before = input.VerifySession?.Before;
        if (before != null)
        {
            // The stored UTC timestamp is shown in local time as hours, minutes and seconds.
            list.Add(new SmartFirTraceSnapshot
            {
                Label = "Before FIR",
                DelayLine = $"{before.DelayBeforeMs:0.00} ms",
                PhaseRmsLine = $"{before.BeforeResidualRmsDeg:0.0}°",
                MagnitudeLine = $"{before.BeforeMagnitudeAvgDb:0.0} dB avg",
                TimestampLine = before.TimestampUtc.ToLocalTime().ToString("HH:mm:ss"),
                PassBadge = "BASE"
            });
        }

        PhaseZeroFirPlan? plan = input.CachedPlan;
        if (plan != null)
        {
            // The badge is OK only for a Meaningful effect status. A missing report, or any other
            // status, shows WEAK, and flatness shows "—" without a value.
            list.Add(new SmartFirTraceSnapshot
            {
                Label = "Predicted FIR",
                DelayLine = $"{plan.LatencyMs:0.00} ms latency",
                PhaseRmsLine = $"{plan.PhaseRmsAfterDeg:0.0}° after",
                MagnitudeLine = effect?.MagnitudeFlatnessDb is { } flat
                    ? $"{flat:0.0} dB flatness"
                    : "—",
                TimestampLine = "Preview",
                PassBadge = effect?.EffectStatus == FirEffectStatus.Meaningful ? "OK" : "WEAK"
            });
        }

        // A non-null aggregated view implies verify is non-null, which the null-forgiving use
        // below relies on.
        FirVerifyResult? agg = verify?.AggregatedSinglePassView;
        if (agg != null)
        {
            string confidence = verify!.ConfidenceLabel;
            // Valid over completed passes, for example "3/4 valid".
            string passes = $"{verify.ValidPasses}/{verify.CompletedPasses} valid";
            list.Add(new SmartFirTraceSnapshot
            {
                Label = "Verified After FIR",
                DelayLine = $"{agg.MeasuredDelayAfterMs:0.00} ms",
                PhaseRmsLine = $"{agg.AfterResidualRmsDeg:0.0}°",
                MagnitudeLine = $"{agg.ImprovementPercent:0}% · {confidence} · {passes}",
                TimestampLine = "Verify",
                PassBadge = verify.Status == FirVerifyMultiPassStatus.FirWorking ? "PASS" : "FAIL"
            });
        }

        return list;
    }

    /// <summary>
    /// Tries three sources in order: the verified-after view state, then the verify aggregate
    /// paired with the session's Before snapshot, then the cached plan. It returns empty when none
    /// applies.
    /// </summary>
    private static string BuildPhaseMetricsLine(Input input, FirVerifyMultiPassResult? verify)
    {
        VerifiedAfterPhaseViewState? v = input.VerifiedAfter;
        // The pattern needs a non-null view with HasVerifiedAfterPhase set. A missing predicted
        // RMS prints "—".
        if (v is { HasVerifiedAfterPhase: true })
        {
            return $"Before RMS {v.BeforeRmsDeg:0.0}° · " +
                   $"Predicted RMS {(v.PredictedRmsDeg.HasValue ? $"{v.PredictedRmsDeg.Value:0.0}°" : "—")} · " +
                   $"Verified After RMS {v.VerifiedAfterRmsDeg:0.0}° · " +
                   $"Improvement {v.ImprovementPercent:0}%";
        }

        // The aggregate is used only when a Before snapshot also exists. Otherwise control falls
        // through to the plan line.
        FirVerifyResult? agg = verify?.AggregatedSinglePassView;
        if (agg != null)
        {
            FirVerifySnapshot? before = input.VerifySession?.Before;
            if (before != null)
            {
                return $"Before RMS {before.BeforeResidualRmsDeg:0.0}° · " +
                       $"Verified After RMS {agg.AfterResidualRmsDeg:0.0}° · " +
                       $"Improvement {agg.ImprovementPercent:0}%";
            }
        }

        PhaseZeroFirPlan? plan = input.CachedPlan;
        if (plan != null)
            return $"Before RMS {plan.PhaseRmsBeforeDeg:0.0}° · Predicted RMS {plan.PhaseRmsAfterDeg:0.0}°";
        return string.Empty;
    }

    /// <summary>
    /// Returns empty when the region is missing or invalid, even if a plan exists.
    /// </summary>
    private static string BuildWorkflowInfoLine(Input input, ExportedFirEffectReport? effect)
    {
        PhaseRegionBounds? region = input.Region;
        if (region is not { IsValid: true })
            return string.Empty;

        // Taps show 0 without a plan. The sample rate falls back from the plan to the measurement,
        // then to 48000.
        int taps = input.CachedPlan?.Taps ?? 0;
        double sr = input.CachedPlan?.SampleRateHz ?? input.Measurement?.SampleRate ?? 48000;
        // NaN marks "no plan" and is printed as "—" by the IsFinite check below.
        double latency = input.CachedPlan?.LatencyMs ?? double.NaN;
        // Yes only when the report exists and says a DALVEVO phase correction is expected; a
        // missing report gives No.
        string dalvevoExpected = effect?.DalvevoPhaseCorrectionExpected == true ? "Yes" : "No";

        return $"Region: {region.LowHz:0} Hz → {region.HighHz:0} Hz · Taps: {taps} · SR: {sr:0} Hz · " +
               $"FIR latency: {(double.IsFinite(latency) ? $"{latency:0.00} ms" : "—")} · DALVEVO Phase expected: {dalvevoExpected}";
    }

    /// <summary>
    /// Returns null for a missing or invalid region. The unit choice depends only on HighHz, and
    /// the low bound stays in Hz. For example, 20 to 800 gives "20–800 Hz" and 100 to 2500 gives
    /// "100–2.5 kHz".
    /// </summary>
    private static string? FormatRegion(PhaseRegionBounds? region)
    {
        if (region is not { IsValid: true } r)
            return null;
        return r.HighHz < 1000
            ? $"{r.LowHz:0}–{r.HighHz:0} Hz"
            : $"{r.LowHz:0}–{r.HighHz / 1000.0:0.##} kHz";
    }

    /// <summary>
    /// Caller-built snapshot that Evaluate reads flags and nullable results from. The last three
    /// parameters have defaults, so callers may omit them.
    /// </summary>
    public sealed record Input(
        bool HasMeasurement,
        bool HasRegion,
        bool IsMeasuring,
        bool IsPhaseToolsBusy,
        bool IsFirVerifyRunning,
        bool AutoFirPreviewActive,
        bool HasFinePhasePreview,
        bool DalvevoImportAcknowledged,
        bool DelayTrusted,
        string DelayModeLabel,
        PhaseRegionTrustResult? Trust,
        PhaseRegionAnalysisResult? RegionAnalysis,
        PhaseRegionBounds? Region,
        SweepMeasurementResult? Measurement,
        PhaseZeroFirPlan? CachedPlan,
        AutoFirPreviewSafetySnapshot? PreviewSafety,
        AutoFirPreviewQualityReport? PreviewQuality,
        FirVerifySession? VerifySession,
        FirVerifyMultiPassResult? VerifyResult,
        VerifiedAfterPhaseViewState? VerifiedAfter = null,
        bool IsOperatorMode = true,
        IReadOnlyList<SmartFirWorkflowStep>? WorkflowSteps = null);

    /// <summary>
    /// Carries the seven badge strings from BuildBadges to the builders. Evaluate's
    /// with-expressions make a copy that changes only Dalvevo.
    /// </summary>
    private sealed record BadgeSet(
        string RefMic,
        string Delay,
        string Region,
        string FirMag,
        string FirEffect,
        string Dalvevo,
        string Verify);
}
