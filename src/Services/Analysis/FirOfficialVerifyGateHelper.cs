/*
 * Gates official FIR export on a multi-pass verification that stays bound to the inputs it was run
 * with. BuildGateKey condenses the measurement, plan, safety context, delay trust and fine-phase
 * state into a FirOfficialVerifyGateKey. Once IsVerifyPassForOfficialExport accepts a result,
 * CreateVerifiedState copies the compared parts of that key into a verified state. Later calls
 * rebuild the key from current inputs, and ResolveEffectiveState uses KeysMatch to drop the state
 * back to not verified when any compared input has changed. The remaining methods turn states and
 * statuses into fixed user-facing lines.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class FirOfficialVerifyGateHelper
{
    /// <summary>
    /// Used by FormatVerifyStateLine, which appends the invalid reason after a space when one is
    /// present.
    /// </summary>
    public const string OfficialLockedVerifyRequiredMessage = "Official FIR locked: verification required.";
    public const string OfficialVerifiedReadyMessage = "Official FIR verified: ready for official export.";

    /// <summary>
    /// Only a multi-pass that ended FirWorking and whose aggregated view reports VerifyPass counts.
    /// A missing view counts as a failure.
    /// </summary>
    public static bool IsVerifyPassForOfficialExport(FirVerifyMultiPassResult? multi)
    {
        if (multi is null || multi.Status != FirVerifyMultiPassStatus.FirWorking)
        {
            return false;
        }

        return multi.AggregatedSinglePassView?.VerifyPass == true;
    }

    public static FirOfficialVerifyGateKey BuildGateKey(
        SweepMeasurementResult measurement,
        PhaseRegionBounds region,
        PhaseZeroFirPlan plan,
        FirExportSafetyContext safetyContext,
        bool delayTrusted,
        PhaseFirExportMode exportMode = PhaseFirExportMode.PhaseOnlySafe,
        bool isFinePhaseActive = false,
        FinePhaseViewState? finePhaseViewState = null)
    {
        // The safety key is built once: its formatted string becomes PlanSafetyKey, and its
        // ExportRole is copied into the gate key.
        var safetyKey = PhaseZeroFirPlanCacheKeyHelper.BuildSafetyKeyFromContext(safetyContext);
        var safetyKeyString = PhaseZeroFirPlanCacheKeyHelper.FormatSafetyCacheKey(safetyKey);
        string finePhaseSig = PhaseZeroFirPlanCacheKeyHelper.BuildFinePhaseSignature(
            isFinePhaseActive,
            finePhaseViewState);

        // The safe band falls back to the plan's correction band when the context has none. Delay
        // trust and acoustic quality are stored as strings so KeysMatch can compare them
        // ordinally.
        return new FirOfficialVerifyGateKey(
            MeasurementFingerprint: PhaseZeroFirPlanCacheKeyHelper.BuildMeasurementFingerprint(measurement),
            PlanSafetyKey: safetyKeyString,
            SafeBandStartHz: safetyContext.SafeBand?.SafeStartHz ?? plan.CorrectionBandStartHz,
            SafeBandEndHz: safetyContext.SafeBand?.SafeEndHz ?? plan.CorrectionBandEndHz,
            Taps: plan.Taps,
            SampleRateHz: plan.SampleRateHz,
            LimiterMode: safetyContext.LimiterMode,
            AcousticQualityState: safetyContext.AcousticQualityKind.ToString(),
            DelayTrustState: delayTrusted ? "Trusted" : "Untrusted",
            RegionLowHz: region.LowHz,
            RegionHighHz: region.HighHz,
            TargetPhaseDegrees: plan.TargetPhaseDegrees,
            ExportRole: safetyKey.ExportRole,
            DriverRangeSource: safetyContext.DriverRangeSource,
            FinePhaseSignature: finePhaseSig,
            ExportMode: exportMode);
    }

    /// <summary>
    /// A null or unverified state never matches. Strings compare ordinally and taps exactly, while
    /// safe-band edges may differ by under 0.5 Hz and sample rate by under 1 Hz. For example, 48000
    /// vs 48000.6 matches, but 44100 vs 48000 does not. Only the fields CreateVerifiedState stores
    /// are compared, so region, target phase, export role, driver range source and export mode are
    /// not part of the match.
    /// </summary>
    public static bool KeysMatch(FirOfficialVerifyState? state, FirOfficialVerifyGateKey current)
    {
        if (state is null || !state.IsVerified)
        {
            return false;
        }

        return string.Equals(state.VerifiedPlanSafetyKey, current.PlanSafetyKey, StringComparison.Ordinal)
               && string.Equals(state.VerifiedMeasurementFingerprint, current.MeasurementFingerprint, StringComparison.Ordinal)
               && Math.Abs(state.VerifiedSafeBandStartHz - current.SafeBandStartHz) < 0.5
               && Math.Abs(state.VerifiedSafeBandEndHz - current.SafeBandEndHz) < 0.5
               && state.VerifiedTaps == current.Taps
               && Math.Abs(state.VerifiedSampleRate - current.SampleRateHz) < 1.0
               && state.VerifiedLimiterMode == current.LimiterMode
               && string.Equals(state.VerifiedAcousticQualityState, current.AcousticQualityState, StringComparison.Ordinal)
               && string.Equals(state.VerifiedDelayTrustState, current.DelayTrustState, StringComparison.Ordinal)
               && string.Equals(state.VerifiedFinePhaseSignature, current.FinePhaseSignature, StringComparison.Ordinal);
    }

    /// <summary>
    /// Official export is allowed exactly when the stored verification still matches the current
    /// key.
    /// </summary>
    public static bool AllowsOfficialExport(FirOfficialVerifyState? state, FirOfficialVerifyGateKey current)
        => KeysMatch(state, current);

    public static FirOfficialVerifyState ResolveEffectiveState(
        FirOfficialVerifyState? stored,
        FirOfficialVerifyGateKey current)
    {
        // Returns a fresh not-verified state that keeps any earlier invalid reason (none when
        // stored is null). The stored instance is returned unchanged while its key matches;
        // otherwise a not-verified state naming the change is returned.
        if (stored is null || !stored.IsVerified)
        {
            return FirOfficialVerifyState.NotVerified(stored?.InvalidReason);
        }

        if (KeysMatch(stored, current))
        {
            return stored;
        }

        return FirOfficialVerifyState.NotVerified("Verify invalidated: plan or measurement changed.");
    }

    public static FirOfficialVerifyState CreateVerifiedState(
        FirVerifyMultiPassResult multi,
        FirOfficialVerifyGateKey key)
    {
        // Prefers the aggregated single-pass improvement and falls back to the median phase
        // improvement when the aggregated view or its value is null.
        var score = multi.AggregatedSinglePassView?.ImprovementAgainstBeforeTargetPercent
                    ?? multi.MedianPhaseImprovementPercent;

        return new FirOfficialVerifyState
        {
            IsVerified = true,
            VerifiedAtUtc = DateTime.UtcNow,
            VerifyScore = score,
            VerifyResultSummary = multi.SummaryPanelText,
            VerifiedPlanSafetyKey = key.PlanSafetyKey,
            VerifiedMeasurementFingerprint = key.MeasurementFingerprint,
            VerifiedSafeBandStartHz = key.SafeBandStartHz,
            VerifiedSafeBandEndHz = key.SafeBandEndHz,
            VerifiedTaps = key.Taps,
            VerifiedSampleRate = key.SampleRateHz,
            VerifiedLimiterMode = key.LimiterMode,
            VerifiedAcousticQualityState = key.AcousticQualityState,
            VerifiedDelayTrustState = key.DelayTrustState,
            VerifiedFinePhaseSignature = key.FinePhaseSignature,
        };
    }

    /// <summary>
    /// Builds a new not-verified state with the given reason while keeping the previous
    /// verification details for display. With a null state, those fields fall back to empty
    /// strings, zeros and the OperatorSafe limiter mode.
    /// </summary>
    public static FirOfficialVerifyState Invalidate(FirOfficialVerifyState? state, string reason)
        => new()
        {
            IsVerified = false,
            InvalidReason = reason,
            VerifiedAtUtc = state?.VerifiedAtUtc,
            VerifyScore = state?.VerifyScore ?? 0,
            VerifyResultSummary = state?.VerifyResultSummary ?? string.Empty,
            VerifiedPlanSafetyKey = state?.VerifiedPlanSafetyKey ?? string.Empty,
            VerifiedMeasurementFingerprint = state?.VerifiedMeasurementFingerprint ?? string.Empty,
            VerifiedSafeBandStartHz = state?.VerifiedSafeBandStartHz ?? 0,
            VerifiedSafeBandEndHz = state?.VerifiedSafeBandEndHz ?? 0,
            VerifiedTaps = state?.VerifiedTaps ?? 0,
            VerifiedSampleRate = state?.VerifiedSampleRate ?? 0,
            VerifiedLimiterMode = state?.VerifiedLimiterMode ?? SafeFirCorrectionLimiter.Mode.OperatorSafe,
            VerifiedAcousticQualityState = state?.VerifiedAcousticQualityState ?? string.Empty,
            VerifiedDelayTrustState = state?.VerifiedDelayTrustState ?? string.Empty,
            VerifiedFinePhaseSignature = state?.VerifiedFinePhaseSignature ?? string.Empty,
        };

    public static string FormatVerifyStateLine(
        FirOfficialVerifyState? state,
        FirOfficialVerifyGateKey current)
    {
        // Going through ResolveEffectiveState means a stale stored state reads as locked, followed
        // by the invalidation message.
        var effective = ResolveEffectiveState(state, current);
        if (!effective.IsVerified)
        {
            return OfficialLockedVerifyRequiredMessage
                   + (string.IsNullOrWhiteSpace(effective.InvalidReason)
                       ? string.Empty
                       : " " + effective.InvalidReason);
        }

        return OfficialVerifiedReadyMessage;
    }

    /// <summary>
    /// Both lab statuses are labelled Lab. Any status other than OfficialReady or a lab status reads Locked.
    /// </summary>
    public static string FormatExportTypeLine(AutoFirExportStatus exportStatus)
        => exportStatus switch
        {
            AutoFirExportStatus.OfficialReady => "Export type: Official",
            AutoFirExportStatus.LabOnly or AutoFirExportStatus.LabOnlyLatencyTest => "Export type: Lab",
            _ => "Export type: Locked",
        };

    /// <summary>
    /// Any level other than Warning or High is labelled Low.
    /// </summary>
    public static string FormatPreRingingLine(FirPreRingingGuard.PreRingingRiskLevel risk)
    {
        var label = risk switch
        {
            FirPreRingingGuard.PreRingingRiskLevel.Warning => "Warning",
            FirPreRingingGuard.PreRingingRiskLevel.High => "High",
            _ => "Low",
        };

        return "Pre-ringing risk: " + label;
    }
}
