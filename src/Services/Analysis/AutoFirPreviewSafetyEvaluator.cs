/*
 * Decides whether a planned phase-correcting FIR may be exported officially, only for lab testing,
 * only as a latency test, or not at all, and builds the status text that explains the decision.
 * Evaluate resolves the magnitude, phase and delay statuses and a phase-effect verification. It
 * passes them through the ordered gate chain in ResolveExportStatus, then builds chart lines, a
 * user summary, a multi-line combined summary and a diagnostics log entry into one snapshot.
 * DecideExportFromSafety later turns that snapshot into an export route and dialog text.
 * BuildUserSummary matches substrings of several lock messages, so their wording is part of the
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>
/// Holds no state of its own; every member works only from its arguments, so calls can come in any
/// order.
/// </summary>
public static class AutoFirPreviewSafetyEvaluator
{
    /// <summary>
    /// BuildUserSummary returns this whenever the resolution is flagged as a phase-failed lab
    /// export, ahead of every other summary rule except the delay-untrusted lock.
    /// </summary>
    public const string PhaseFailedLabExportSummary =
        "Phase failed, but FIR magnitude is safe. Lab Preview export allowed for DALVEVO testing only.";

    /// <summary>
    /// Used unchanged as the lock reason when delay is untrusted and an Ok preview has strength of
    /// at least 0.10. BuildUserSummary finds that case by the substring "delay is not trusted", and
    /// the lab-override path strips the "Export locked: " prefix from it, so rewording this text
    /// changes both.
    /// </summary>
    public const string DelayUntrustedLockMessage =
        "Export locked: delay is not trusted.";

    /// <summary>
    /// Lock reason when acoustic quality is Failed; a non-blank failure reason is appended after
    /// one space.
    /// </summary>
    public const string AcousticQualityFailedLockPrefix =
        "Export locked: acoustic measurement quality failed.";
    /// <summary>
    /// Returned as a LabOnly reason, not a lock, when every official gate passes but pre-ringing
    /// risk is High; the Warning level uses the next constant.
    /// </summary>
    public const string PreRingingHighLockMessage =
        "Official FIR locked: pre-ringing risk high — lab export only.";
    public const string PreRingingWarningLabMessage =
        "Pre-ringing risk warning — lab export only.";

    /// <summary>
    /// Always the last line of the combined summary.
    /// </summary>
    public const string SnrMetricUnavailableNote =
        "SNR metric unavailable; using level/clip/correlation fallback.";

    /// <summary>
    /// Builds the full safety snapshot for one plan. The verification computed here is handed to
    /// ResolveExportStatus, so that method's own fallback verification never runs from this path.
    /// ResolveExportStatus receives the already resolved verify state together with the gate key
    /// and resolves it again there.
    /// </summary>
    public static AutoFirPreviewSafetySnapshot Evaluate(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        AutoFirPreviewQualityReport quality,
        bool trustGatePass,
        bool planDelayTrusted,
        string trustGateReason,
        int taps,
        double sampleRateHz,
        FirExportSafetyContext? safetyContext = null,
        FirOfficialVerifyState? officialVerifyState = null,
        FirOfficialVerifyGateKey? verifyGateKey = null,
        FirPhaseEffectVerificationReport? phaseEffectVerification = null)
    {
        // A null context is replaced by OperatorDefault, as in ResolveExportStatus and
        // BuildUserSummary, so every later read of the context is on a non-null object.
        safetyContext ??= FirExportSafetyContext.OperatorDefault;

        // Maps the plan's magnitude report through its badge: Safe and Dangerous carry over, and
        // any other badge becomes LabOnly.
        var magnitudeStatus = ResolveMagnitudeSafetyStatus(plan.MagnitudeSafety);
        var phaseStatus = quality.PhasePreviewStatus;
        // Trusted only when the gate passed and the plan's delay is trusted.
        var delayStatus = ResolveDelayTrustStatus(trustGatePass, planDelayTrusted, trustGateReason);
        // A verification passed in by the caller is used as is. Otherwise it is computed against
        // a 0° target phase.
        var phaseEffect = phaseEffectVerification ?? FirPhaseEffectVerifier.Verify(plan, region, targetPhaseDeg: 0);
        // The effect report is built from the verification and the quality report's improvement
        // percent, then adjusted by the phase preview policy. ResolveExportStatus repeats these
        // two steps and keeps its rebuilt report unless only the passed one is useful.
        var firEffect = FirPhaseEffectReportAdapter.FromVerification(plan, phaseEffect, quality.ImprovementPercent);
        firEffect = ExportedFirEffectAnalyzer.ApplyPhasePreviewPolicy(firEffect, phaseStatus);
        // Without a gate key, a missing verify state counts as NotVerified; with a key, the helper
        // derives the effective state from the stored state and the key.
        var verifyState = verifyGateKey is null
            ? officialVerifyState ?? FirOfficialVerifyState.NotVerified()
            : FirOfficialVerifyGateHelper.ResolveEffectiveState(officialVerifyState, verifyGateKey);
        // The export resolution alone decides the export status. Several lines built below read
        // from it, so it must run before the formatting steps.
        var export = ResolveExportStatus(
            phaseStatus,
            magnitudeStatus,
            delayStatus,
            trustGatePass,
            planDelayTrusted,
            plan,
            quality,
            trustGateReason,
            firEffect,
            safetyContext,
            verifyState,
            verifyGateKey,
            phaseEffect);

        // The phase line can read "Not Improved" for a near-identity effect, and the export line
        // can show a latency-test label even for an OfficialReady status.
        var phaseLine = FormatPhaseChartLine(phaseStatus, firEffect);
        var magnitudeLine = FormatMagnitudeChartLine(magnitudeStatus);
        var exportLine = FormatExportChartLine(export.ExportStatus, firEffect, export.IsPhaseFailedLabExport);
        // When a gate reason is given, the delay line shows that text even if trust failed only on
        // the plan's delay flag.
        var delayLine = BuildDelayGateLine(delayStatus, trustGateReason, planDelayTrusted);
        var magnitudeDetail = BuildMagnitudeDetailLine(plan, magnitudeStatus);
        var phaseDetail = BuildPhaseDetailLine(phaseStatus, quality);
        var acousticLine = BuildAcousticQualityLine(safetyContext);
        var safeBandLine = BuildSafeBandStatusLine(safetyContext, plan);
        // With a gate key, the helper formats the line from the raw stored state and the key;
        // without one, the line rests only on the resolved state.
        var verifyLine = verifyGateKey is not null
            ? FirOfficialVerifyGateHelper.FormatVerifyStateLine(officialVerifyState, verifyGateKey)
            : verifyState.IsVerified
                ? "Official FIR verified: ready for official export."
                : "Official FIR locked: verification required.";
        // The pre-ringing and export-type lines come from the verify-gate helper, based on the
        // context's risk level and the final export status.
        var preRingingLine = FirOfficialVerifyGateHelper.FormatPreRingingLine(safetyContext.PreRingingRisk);
        var exportTypeLine = FirOfficialVerifyGateHelper.FormatExportTypeLine(export.ExportStatus);
        var officialVerifyStatusLine = verifyLine;

        // The user summary applies its own priority order over the same statuses, so it can differ
        // from the lock reason; for example, the phase-failed lab text overrides other reasons.
        var summary = BuildUserSummary(phaseStatus, magnitudeStatus, delayStatus, export, quality, firEffect, safetyContext, verifyState);
        var firEffectLine = firEffect.FormatOverlayLine();
        // The taps suggestion is shown when one is set and it is not CurrentOk.
        if (plan.TapsSuggestion is not (null or AutoFirTapsSuggestion.CurrentOk))
            firEffectLine += $" · Taps suggestion: {AutoFirSynthesisDiagnosticLogger.FormatTapsSuggestion(plan.TapsSuggestion)}";
        // Empty when the effect is useful and neither identity-like nor pure-delay-like; it is
        // then left out of the combined summary.
        var firEffectWarningLine = BuildFirEffectWarningLine(firEffect);

        var combined = new StringBuilder();
        // A requested bound of zero or less means none was recorded, so the passed region supplies
        // it. For example, requested 0–2000 with region 80–2000 prints "80–2000 Hz".
        var reqLow = plan.RequestedRegionLowHz > 0 ? plan.RequestedRegionLowHz : region.LowHz;
        var reqHigh = plan.RequestedRegionHighHz > 0 ? plan.RequestedRegionHighHz : region.HighHz;
        // A whitespace-only source becomes empty so the check further down drops it.
        var waySafeLine = string.IsNullOrWhiteSpace(safetyContext.WaySafeRangeSource)
            ? string.Empty
            : safetyContext.WaySafeRangeSource;
        var subLatencyLine = safetyContext.SubLatencyStatusLine ?? string.Empty;
        // Verified when the state resolved against the key is verified, and Mismatch when it is
        // not but the raw stored state is. Without a key it always reads Required, even when
        // verifyLine says verified.
        var verifyStateLine = verifyGateKey is not null
            ? FirOfficialVerifyGateHelper.ResolveEffectiveState(officialVerifyState, verifyGateKey)?.IsVerified == true
                ? "Verify gate: Verified"
                : officialVerifyState?.IsVerified == true ? "Verify gate: Mismatch" : "Verify gate: Required"
            : "Verify gate: Required";
        // LabOnly and LabOnlyLatencyTest both map to the Lab route; only OfficialReady maps to
        // Official.
        var exportRouteLine = FirExportRouteGuard.FormatRouteLine(
            export.ExportStatus switch
            {
                AutoFirExportStatus.OfficialReady => FirExportRouteGuard.RouteKind.Official,
                AutoFirExportStatus.Locked => FirExportRouteGuard.RouteKind.Locked,
                _ => FirExportRouteGuard.RouteKind.Lab,
            });
        // Combined order: band and taps; the optional way-safe, safe-band, sub-latency and
        // acoustic lines; the fixed pre-ringing, verify, route, export-type and verify-gate lines;
        // then lock reason, delay, magnitude, phase, limiter, optional warning and the SNR note.
        // Numbers here use the current culture, unlike the diagnostics log.
        combined.Append($"Requested FIR band: {reqLow:0}–{reqHigh:0} Hz · Taps {taps} @ {sampleRateHz:0} Hz\n");
        if (!string.IsNullOrWhiteSpace(waySafeLine))
            combined.Append(waySafeLine + "\n");
        if (!string.IsNullOrWhiteSpace(safeBandLine))
            combined.Append(safeBandLine + "\n");
        if (!string.IsNullOrWhiteSpace(subLatencyLine))
            combined.Append(subLatencyLine + "\n");
        if (!string.IsNullOrWhiteSpace(acousticLine))
            combined.Append(acousticLine + "\n");
        combined.Append(preRingingLine);
        combined.Append('\n');
        combined.Append(verifyLine);
        combined.Append('\n');
        combined.Append(exportRouteLine);
        combined.Append('\n');
        combined.Append(exportTypeLine);
        combined.Append('\n');
        combined.Append(verifyStateLine);
        // The lock reason follows the verify-gate line and is added only when non-blank, so
        // results with an empty reason omit it.
        if (!string.IsNullOrWhiteSpace(export.LockReason))
            combined.Append("\nLock reason: ").Append(export.LockReason);
        combined.Append('\n');
        combined.Append(delayLine);
        combined.Append('\n');
        combined.Append(magnitudeDetail);
        combined.Append('\n');
        combined.Append(phaseDetail);
        // Limiter values print to one decimal, so a max boost of 6.04 dB shows as 6.0.
        if (plan.LimiterApplied)
        {
            combined.Append($"\nLimiter applied: max boost {plan.MaxBoostDbApplied:0.0} dB · max cut {plan.MaxCutDbApplied:0.0} dB");
        }
        else
        {
            combined.Append("\nLimiter applied: no");
        }
        if (!string.IsNullOrWhiteSpace(firEffectWarningLine))
            combined.Append('\n').Append(firEffectWarningLine);
        combined.Append('\n');
        combined.Append(SnrMetricUnavailableNote);

        // Logs once per evaluation with the final statuses, after all text is built.
        LogDiagnostics(plan, phaseStatus, magnitudeStatus, delayStatus, export, firEffect, phaseEffect);

        // The snapshot carries both the structured statuses and every formatted line, so
        // DecideExportFromSafety can pick a route from it without re-running the gates.
        return new AutoFirPreviewSafetySnapshot
        {
            PhasePreviewStatus = phaseStatus,
            MagnitudeSafetyStatus = magnitudeStatus,
            DelayTrustStatus = delayStatus,
            ExportStatus = export.ExportStatus,
            ExportLockReason = export.LockReason,
            IsPhaseFailedLabExport = export.IsPhaseFailedLabExport,
            IsNearIdentityLabExport = export.IsNearIdentityLabExport,
            PhaseChartLine = phaseLine,
            MagnitudeChartLine = magnitudeLine,
            ExportChartLine = exportLine,
            UserSummaryLine = summary,
            DelayGateTrustLine = delayLine,
            MagnitudeSafetyLine = magnitudeDetail,
            PhaseImprovementLine = phaseDetail,
            CombinedSummaryLine = combined.ToString(),
            FirEffectReport = firEffect,
            PhaseEffectVerification = phaseEffect,
            FirEffectChartLine = firEffectLine,
            FirEffectWarningLine = firEffectWarningLine,
            AcousticQualityLine = acousticLine,
            SafeBandStatusLine = safeBandLine,
            VerifyStateLine = verifyLine,
            PreRingingRiskLine = preRingingLine,
            ExportTypeLine = exportTypeLine,
            OfficialVerifyStatusLine = officialVerifyStatusLine,
            WaySafeRangeLine = waySafeLine,
            SubLatencyStatusLine = subLatencyLine
        };
    }

    /// <summary>
    /// The first match wins: already flat, then a near-identity or latency-test status, then pure
    /// delay, then identity-like or no meaningful correction. An FIR with meaningful correction
    /// that is not delay-like gets an empty line.
    /// </summary>
    private static string BuildFirEffectWarningLine(ExportedFirEffectReport firEffect)
    {
        if (firEffect.IsAlreadyFlat)
            return "Phase already near target. No FIR correction needed.";

        if (firEffect.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly)
            return "DALVEVO will receive this FIR and delay will increase, but phase correction is too small to be useful.";

        if (firEffect.IsPureDelayLike)
            return "Exported FIR behaves like pure delay in the selected region. Phase correction may not be present in DALVEVO.";

        if (firEffect.IsIdentityLike || !firEffect.HasMeaningfulPhaseCorrection)
            return "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.";

        return string.Empty;
    }

    /// <summary>
    /// The quality evaluator takes the magnitude status alongside the plan and region, so that
    /// status is resolved first.
    /// </summary>
    public static AutoFirPreviewQualityReport EvaluateQuality(PhaseZeroFirPlan plan, PhaseRegionBounds region)
    {
        var magnitudeStatus = ResolveMagnitudeSafetyStatus(plan.MagnitudeSafety);
        return AutoFirPreviewQualityEvaluator.Evaluate(plan, region, magnitudeStatus);
    }

    public static AutoFirPhasePreviewStatus ResolvePhasePreviewStatus(AutoFirPreviewQualityReport quality)
        => quality.PhasePreviewStatus;

    /// <summary>
    /// Only a Safe badge yields Safe; any badge other than Safe or Dangerous maps to LabOnly.
    /// </summary>
    public static AutoFirMagnitudeSafetyStatus ResolveMagnitudeSafetyStatus(FirMagnitudeSafetyReport? report)
    {
        return FirMagnitudeSafetyAnalyzer.ResolveBadge(report) switch
        {
            FirMagnitudeSafetyBadge.Safe => AutoFirMagnitudeSafetyStatus.Safe,
            FirMagnitudeSafetyBadge.Dangerous => AutoFirMagnitudeSafetyStatus.Dangerous,
            _ => AutoFirMagnitudeSafetyStatus.LabOnly,
        };
    }

    public static AutoFirDelayTrustStatus ResolveDelayTrustStatus(
        bool trustGatePass,
        bool planDelayTrusted,
        string? trustGateReason)
    {
        if (trustGatePass && planDelayTrusted)
            return AutoFirDelayTrustStatus.Trusted;

        return AutoFirDelayTrustStatus.Untrusted;
    }

    /// <summary>
    /// An ordered gate chain in which the first matching check returns, so moving a check changes
    /// which reason is shown and can change the status. Hard locks come first: IR peak, acoustic
    /// failure, invalid safe band, dangerous magnitude, treble bypass loss, identity deviation,
    /// coefficient range and phase spike. Then come the phase-failed lab allowance, delay and gate
    /// trust, the already-flat latency test, the official gate, the near-identity, pure-delay and
    /// not-useful downgrades, and the lab and lock fallbacks.
    /// </summary>
    public static ExportResolution ResolveExportStatus(
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        AutoFirDelayTrustStatus delayStatus,
        bool trustGatePass,
        bool planDelayTrusted,
        PhaseZeroFirPlan plan,
        AutoFirPreviewQualityReport quality,
        string? trustGateReason,
        ExportedFirEffectReport? firEffect = null,
        FirExportSafetyContext? safetyContext = null,
        FirOfficialVerifyState? officialVerifyState = null,
        FirOfficialVerifyGateKey? verifyGateKey = null,
        FirPhaseEffectVerificationReport? phaseEffect = null)
    {
        safetyContext ??= FirExportSafetyContext.OperatorDefault;
        // Resolved here on its own. The verification step further down reads both this resolved
        // state and, when a key is present, the raw argument.
        var verifyState = verifyGateKey is null
            ? officialVerifyState ?? FirOfficialVerifyState.NotVerified()
            : FirOfficialVerifyGateHelper.ResolveEffectiveState(officialVerifyState, verifyGateKey);

        // An unstable IR peak locks before any other check, so its reason wins even when an
        // acoustic or magnitude problem also applies.
        if (safetyContext.IrPeakUnstable)
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                safetyContext.IrPeakBlockReason ?? "Export locked: IR peak unstable.");
        }

        if (safetyContext.AcousticQualityKind == AcousticResponseQualityGateHelper.QualityKind.Failed)
        {
            var lockReason = string.IsNullOrWhiteSpace(safetyContext.AcousticQualityFailureReason)
                ? AcousticQualityFailedLockPrefix
                : $"{AcousticQualityFailedLockPrefix} {safetyContext.AcousticQualityFailureReason}";
            return new ExportResolution(AutoFirExportStatus.Locked, lockReason);
        }

        var safeBand = safetyContext.SafeBand;
        // Only a band that is present and marked invalid locks; a null band skips this check.
        if (safeBand is { IsBandValid: false })
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: Safe FIR band too narrow after clamp.");
        }

        if (magnitudeStatus == AutoFirMagnitudeSafetyStatus.Dangerous)
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: FIR magnitude dangerous.");
        }

        // Treble bypass loss is tested before the broader identity check, so its more specific
        // reason wins when both match.
        if (HasTrebleBypassLoss(plan))
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: treble bypass lost.");
        }

        if (HasSevereIdentityParityFailure(plan))
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: magnitude deviates from DALVEVO Identity reference.");
        }

        // A peak of 1.0000005 after normalizing passes within the 1e-6 tolerance, while 1.00001
        // locks; any NaN or infinite coefficient also locks.
        if (!CoefficientsAreSafe(plan))
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: FIR coefficients exceed ±1.0.");
        }

        // The spike flag comes from the quality report, so this lock applies even when the phase
        // status is Ok.
        if (quality.HasDangerousPredictedPhaseSpike)
        {
            return new ExportResolution(
                AutoFirExportStatus.Locked,
                "Export locked: predicted phase spike exceeds safe limit in selected region.");
        }

        // The lab allowance comes after all hard locks, so a failed phase with dangerous magnitude
        // or a spike has already returned Locked.
        if (CanAllowPhaseFailedLabPreview(phaseStatus, magnitudeStatus, plan, quality, planDelayTrusted, safetyContext))
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnly,
                "Phase preview failed — lab-only export.",
                IsPhaseFailedLabExport: true);
        }

        // When the caller gives no verification, it is computed here against a 0° target phase.
        // The region comes from the plan's own bounds, not from the region passed to
        // Evaluate.
        phaseEffect ??= FirPhaseEffectVerifier.Verify(plan, RegionFromPlan(plan), targetPhaseDeg: 0);
        var phaseEffectFir = FirPhaseEffectReportAdapter.FromVerification(plan, phaseEffect, quality.ImprovementPercent);
        phaseEffectFir = ExportedFirEffectAnalyzer.ApplyPhasePreviewPolicy(phaseEffectFir, phaseStatus);
        firEffect ??= phaseEffectFir;
        // A passed-in effect report is kept only when it is useful for correction and the rebuilt
        // one is not. In every other case the report rebuilt from the verification replaces it.
        if (!firEffect.UsefulForPhaseCorrection || phaseEffectFir.UsefulForPhaseCorrection)
            firEffect = phaseEffectFir;

        // Without an operator override, an untrusted delay is handled by phase status: an Ok
        // preview with strength of at least 0.10 locks; a Weak one with that strength and a
        // Meaningful effect becomes LabOnly. Every other case falls through to the gate check; for
        // example, Ok at strength 0.08 falls through. With the override, any of the three phase
        // statuses gives LabOnly.
        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && magnitudeStatus is AutoFirMagnitudeSafetyStatus.Safe or AutoFirMagnitudeSafetyStatus.LabOnly
            && !planDelayTrusted)
        {
            if (safetyContext.AllowsLabExportDespiteDelayUntrusted)
            {
                return new ExportResolution(
                    AutoFirExportStatus.LabOnly,
                    $"{DelayUntrustedLockMessage.Replace("Export locked: ", string.Empty, StringComparison.Ordinal)} Lab export only — confirm in dialog.");
            }

            if (phaseStatus == AutoFirPhasePreviewStatus.Ok && plan.CorrectionStrengthUsed >= 0.10)
            {
                return new ExportResolution(AutoFirExportStatus.Locked, DelayUntrustedLockMessage);
            }

            if (phaseStatus == AutoFirPhasePreviewStatus.Weak
                && plan.CorrectionStrengthUsed >= 0.10
                && firEffect.EffectStatus == FirEffectStatus.Meaningful)
            {
                return new ExportResolution(AutoFirExportStatus.LabOnly,
                    "Delay is not trusted — lab export only for phase-weak preview.");
            }
        }

        // Reached with trusted delay or with an untrusted case that fell through. A failed gate
        // gives LabOnly with the gate reason, minus any "Export locked:" prefix.
        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && magnitudeStatus is AutoFirMagnitudeSafetyStatus.Safe or AutoFirMagnitudeSafetyStatus.LabOnly
            && !trustGatePass)
        {
            var reason = NormalizeGateReason(trustGateReason);
            return new ExportResolution(
                AutoFirExportStatus.LabOnly,
                string.IsNullOrWhiteSpace(reason) ? "Gate/trust check failed." : reason);
        }

        // A verification that finds the phase already flat, with strength below 0.10 or no useful
        // correction, becomes a latency-test export. A flat result with strong, useful correction
        // goes on to the official gate.
        if (phaseEffect.IsAlreadyFlat && (plan.CorrectionStrengthUsed < 0.10 || !firEffect.UsefulForPhaseCorrection))
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnlyLatencyTest,
                "Phase already near target. No FIR correction needed.",
                IsNearIdentityLabExport: true);
        }

        // Official gate. UsefulForPhaseCorrection is required on its own, so each "strength >=
        // 0.10 && useful" alternative reduces to strength of at least 0.10. A flat verification, a
        // refused default lab export or a non-Meaningful effect each still pass with that
        // strength. Magnitude must be exactly Safe, parity must have passed (a null report fails),
        // and an acoustic Warning blocks this gate.
        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && magnitudeStatus == AutoFirMagnitudeSafetyStatus.Safe
            && trustGatePass
            && planDelayTrusted
            && plan.OfficialExportAllowed
            && (plan.MagnitudeSafety?.IdentityParityPass ?? false)
            && (!phaseEffect!.IsAlreadyFlat
                || (plan.CorrectionStrengthUsed >= 0.10 && firEffect.UsefulForPhaseCorrection))
            && (phaseEffect.AllowsDefaultLabExport
                || (plan.CorrectionStrengthUsed >= 0.10 && firEffect.UsefulForPhaseCorrection))
            && (firEffect.EffectStatus == FirEffectStatus.Meaningful
                || (plan.CorrectionStrengthUsed >= 0.10 && firEffect.UsefulForPhaseCorrection))
            && firEffect.UsefulForPhaseCorrection
            && (!firEffect.IsPureDelayLike || phaseStatus == AutoFirPhasePreviewStatus.AlreadyFlat)
            && safetyContext.AcousticQualityKind != AcousticResponseQualityGateHelper.QualityKind.Warning)
        {
            // Inside the gate, the remaining checks downgrade to LabOnly, never Locked, in this
            // order: sub linear-phase latency, High and then Warning pre-ringing, verification,
            // polarity.
            if (safetyContext.SubLinearPhaseOfficialBlocked)
            {
                return new ExportResolution(
                    AutoFirExportStatus.LabOnly,
                    "Sub linear-phase requires high latency; official live export locked.");
            }

            if (safetyContext.PreRingingRisk == FirPreRingingGuard.PreRingingRiskLevel.High)
            {
                return new ExportResolution(AutoFirExportStatus.LabOnly, PreRingingHighLockMessage);
            }

            if (safetyContext.PreRingingRisk == FirPreRingingGuard.PreRingingRiskLevel.Warning)
            {
                return new ExportResolution(AutoFirExportStatus.LabOnly, PreRingingWarningLabMessage);
            }

            // Fails on the resolved state or, when a gate key is present, when the helper refuses
            // the raw state for that key.
            if (!verifyState.IsVerified
                || (verifyGateKey is not null && !FirOfficialVerifyGateHelper.AllowsOfficialExport(officialVerifyState, verifyGateKey)))
            {
                return new ExportResolution(
                    AutoFirExportStatus.LabOnly,
                    "Official FIR locked: verification required.");
            }

            // A non-null block reason from the polarity helper downgrades to LabOnly with that
            // text.
            var polarityBlock = PolarityOfficialGateHelper.ResolveOfficialBlockReason(
                safetyContext.MeasuredPolarity,
                safetyContext.PolarityChangedSinceLastStable);
            if (polarityBlock is not null)
                return new ExportResolution(AutoFirExportStatus.LabOnly, polarityBlock);

            // OfficialReady carries an empty lock reason; the summary and route lines work from
            // the status instead.
            return new ExportResolution(AutoFirExportStatus.OfficialReady, string.Empty);
        }

        // Shares the near-identity conditions with the next check. It runs first so that, when the
        // verification refuses default lab export, the verification's own block reason is shown.
        if (phaseEffect is not null && !phaseEffect.AllowsDefaultLabExport
            && firEffect.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly
            && phaseStatus != AutoFirPhasePreviewStatus.AlreadyFlat
            && plan.CorrectionStrengthUsed < 0.10
            && !firEffect.UsefulForPhaseCorrection)
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnlyLatencyTest,
                string.IsNullOrEmpty(phaseEffect.BlockReason)
                    ? "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase."
                    : phaseEffect.BlockReason,
                IsNearIdentityLabExport: true);
        }

        // The same near-identity latency test with the fixed message, for a verification that
        // allows default lab export.
        if (firEffect.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly
            && phaseStatus != AutoFirPhasePreviewStatus.AlreadyFlat
            && plan.CorrectionStrengthUsed < 0.10
            && !firEffect.UsefulForPhaseCorrection)
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnlyLatencyTest,
                "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.",
                IsNearIdentityLabExport: true);
        }

        // A pure-delay-like effect that was not already flat stays LabOnly rather than a latency
        // test, so IsNearIdentityLabExport stays false.
        if (firEffect.IsPureDelayLike && phaseStatus != AutoFirPhasePreviewStatus.AlreadyFlat)
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnly,
                "Exported FIR behaves like pure delay in the selected region. Phase correction may not be present in DALVEVO.");
        }

        // Catches Ok or Weak previews with no useful correction that the near-identity checks
        // missed, for example at strength 0.10 or more; AlreadyFlat previews skip it.
        if (!firEffect.UsefulForPhaseCorrection && phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak
            && phaseStatus != AutoFirPhasePreviewStatus.AlreadyFlat)
        {
            return new ExportResolution(
                AutoFirExportStatus.LabOnlyLatencyTest,
                "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.",
                IsNearIdentityLabExport: true);
        }

        // Lab fallback for previews that passed the phase check but missed the official gate.
        // Magnitude is Safe or LabOnly here because Dangerous returned earlier. At most two
        // acoustic warnings are listed, joined by " · ".
        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && magnitudeStatus is AutoFirMagnitudeSafetyStatus.Safe or AutoFirMagnitudeSafetyStatus.LabOnly)
        {
            if (safetyContext.AcousticQualityKind == AcousticResponseQualityGateHelper.QualityKind.Warning)
            {
                var warn = safetyContext.AcousticQualityWarnings.Count > 0
                    ? string.Join(" · ", safetyContext.AcousticQualityWarnings.Take(2))
                    : "acoustic quality warning";
                return new ExportResolution(
                    AutoFirExportStatus.LabOnly,
                    $"Acoustic quality warning — lab export only. {warn}");
            }

            // When the plan bars official export or magnitude is lab-only, the reason names
            // magnitude. Otherwise the result is LabOnly with an empty reason, which
            // BuildUserSummary may replace with generic text if no earlier rule matches.
            if (!plan.OfficialExportAllowed || magnitudeStatus == AutoFirMagnitudeSafetyStatus.LabOnly)
            {
                return new ExportResolution(
                    AutoFirExportStatus.LabOnly,
                    "FIR magnitude exceeds official safe limits.");
            }

            return new ExportResolution(AutoFirExportStatus.LabOnly, string.Empty);
        }

        if (phaseStatus != AutoFirPhasePreviewStatus.Failed)
        {
            _ = quality.PreviewPass;
        }

        // Reached only for a phase status other than Ok, Weak and AlreadyFlat, since magnitude is
        // Safe or LabOnly by now. This is the lock for a failed preview that the lab allowance
        // refused.
        return new ExportResolution(AutoFirExportStatus.Locked, BuildPhaseExportLockReason(quality));
    }

    /// <summary>
    /// Phase=Failed allowed only when magnitude is safe or lab-only, not dangerous, and delay trusted (or operator override for lab).
    /// </summary>
    public static bool CanAllowPhaseFailedLabPreview(
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        PhaseZeroFirPlan plan,
        AutoFirPreviewQualityReport quality,
        bool planDelayTrusted,
        FirExportSafetyContext safetyContext)
    {
        // DangerousPreview is checked apart from the status, so a LabOnly magnitude with that flag
        // set is refused; a null magnitude report does not block.
        if (phaseStatus == AutoFirPhasePreviewStatus.Failed
            && magnitudeStatus is AutoFirMagnitudeSafetyStatus.Safe or AutoFirMagnitudeSafetyStatus.LabOnly
            && plan.MagnitudeSafety is not { DangerousPreview: true }
            && !quality.HasDangerousPredictedPhaseSpike)
        {
            return planDelayTrusted || safetyContext.AllowsLabExportDespiteDelayUntrusted;
        }

        return false;
    }

    /// <summary>
    /// Inverse of ResolveMagnitudeSafetyStatus; any status other than Safe or Dangerous maps to the
    /// LabOnly badge.
    /// </summary>
    public static FirMagnitudeSafetyBadge ToMagnitudeBadge(AutoFirMagnitudeSafetyStatus status)
    {
        return status switch
        {
            AutoFirMagnitudeSafetyStatus.Safe => FirMagnitudeSafetyBadge.Safe,
            AutoFirMagnitudeSafetyStatus.Dangerous => FirMagnitudeSafetyBadge.Dangerous,
            _ => FirMagnitudeSafetyBadge.LabOnly,
        };
    }

    /// <summary>
    /// AlreadyFlat and Failed keep their fixed text whatever the effect; only other statuses with a
    /// near-identity or latency-test effect read "Not Improved".
    /// </summary>
    public static string FormatPhaseChartLine(
        AutoFirPhasePreviewStatus status,
        ExportedFirEffectReport? firEffect = null)
    {
        if (status == AutoFirPhasePreviewStatus.AlreadyFlat)
            return FormatPhaseChartLine(status);

        if (status == AutoFirPhasePreviewStatus.Failed)
            return "Phase: Failed";

        if (firEffect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly)
            return "Phase: Not Improved";

        return FormatPhaseChartLine(status);
    }

    /// <summary>
    /// Any status other than the three named here reads as Failed.
    /// </summary>
    public static string FormatPhaseChartLine(AutoFirPhasePreviewStatus status)
    {
        return status switch
        {
            AutoFirPhasePreviewStatus.AlreadyFlat => "Phase: OK — already near target",
            AutoFirPhasePreviewStatus.Ok => "Phase: OK",
            AutoFirPhasePreviewStatus.Weak => "Phase: Weak",
            _ => "Phase: Failed",
        };
    }

    public static string FormatMagnitudeChartLine(AutoFirMagnitudeSafetyStatus status)
    {
        return status switch
        {
            AutoFirMagnitudeSafetyStatus.Safe => "FIR Mag: SAFE",
            AutoFirMagnitudeSafetyStatus.Dangerous => "FIR Mag: DANGEROUS",
            _ => "FIR Mag: LAB ONLY",
        };
    }

    public static string FormatExportChartLine(
        AutoFirExportStatus status,
        ExportedFirEffectReport? firEffect = null,
        bool isPhaseFailedLabExport = false)
    {
        // A phase-failed lab export keeps "Lab Only". Otherwise a near-identity or latency-test
        // effect shows "Lab Latency Test Only" even when the status is OfficialReady, but not when
        // it is Locked.
        if (isPhaseFailedLabExport && status == AutoFirExportStatus.LabOnly)
            return "Export: Lab Only";

        if (status == AutoFirExportStatus.LabOnlyLatencyTest
            || (status != AutoFirExportStatus.Locked
                && firEffect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly))
        {
            return "Export: Lab Latency Test Only";
        }

        return FormatExportChartLine(status);
    }

    /// <summary>
    /// Called directly, this overload has no case for LabOnlyLatencyTest and shows "Export:
    /// Locked"; the three-argument overload labels that status before falling back here.
    /// </summary>
    public static string FormatExportChartLine(AutoFirExportStatus status)
    {
        return status switch
        {
            AutoFirExportStatus.OfficialReady => "Export: Official",
            AutoFirExportStatus.LabOnly => "Export: Lab Only",
            _ => "Export: Locked",
        };
    }

    /// <summary>
    /// The first match wins. Delay-untrusted locks and phase-failed lab exports come first; then
    /// dangerous magnitude, delay or gate distrust, near-identity effects and failed phase; then
    /// lab-only magnitude, already flat, official, verification required, and finally the lock
    /// reason.
    /// </summary>
    public static string BuildUserSummary(
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        AutoFirDelayTrustStatus delayStatus,
        ExportResolution export,
        AutoFirPreviewQualityReport quality,
        ExportedFirEffectReport? firEffect = null,
        FirExportSafetyContext? safetyContext = null,
        FirOfficialVerifyState? officialVerifyState = null)
    {
        safetyContext ??= FirExportSafetyContext.OperatorDefault;
        // Matches the text of DelayUntrustedLockMessage, so only that lock path returns its reason
        // unchanged here.
        if (export.ExportStatus == AutoFirExportStatus.Locked &&
            export.LockReason.Contains("delay is not trusted", StringComparison.OrdinalIgnoreCase))
        {
            return export.LockReason;
        }

        if (export.IsPhaseFailedLabExport)
            return PhaseFailedLabExportSummary;

        // Weak with Safe magnitude reports lab export as allowed for either lab status, ahead of
        // any delay or effect message.
        if (phaseStatus == AutoFirPhasePreviewStatus.Weak
            && magnitudeStatus == AutoFirMagnitudeSafetyStatus.Safe
            && export.ExportStatus is AutoFirExportStatus.LabOnly or AutoFirExportStatus.LabOnlyLatencyTest)
        {
            return "Phase: Weak, FIR magnitude safe — Lab Export allowed.";
        }

        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak
            && magnitudeStatus == AutoFirMagnitudeSafetyStatus.Dangerous)
        {
            return "Phase OK, but FIR magnitude is dangerous.";
        }

        // Ok or Weak with Dangerous magnitude returned just above, so this covers distrust with
        // Safe or LabOnly magnitude, or AlreadyFlat with any magnitude.
        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && delayStatus == AutoFirDelayTrustStatus.Untrusted)
        {
            return "Phase OK, official export locked: delay/gate untrusted.";
        }

        // Ok, Weak and AlreadyFlat with untrusted delay have already returned, so the inner branch
        // is reached only for other phase statuses such as Failed.
        if (firEffect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly)
        {
            if (delayStatus == AutoFirDelayTrustStatus.Untrusted)
            {
                return "Delay/gate untrusted. Apply Manual Delay or run Smart Lock to allow stronger FIR correction.";
            }

            return "DALVEVO will receive this FIR and delay will increase, but phase correction is too small to be useful.";
        }

        // A failed preview not flagged as a phase-failed lab export gets an explanation based on
        // its failure category.
        if (phaseStatus == AutoFirPhasePreviewStatus.Failed)
        {
            if (export.IsPhaseFailedLabExport)
                return PhaseFailedLabExportSummary;
            return BuildPhaseFailedUserSummary(quality, magnitudeStatus);
        }

        if (phaseStatus is AutoFirPhasePreviewStatus.Ok or AutoFirPhasePreviewStatus.Weak or AutoFirPhasePreviewStatus.AlreadyFlat
            && magnitudeStatus == AutoFirMagnitudeSafetyStatus.LabOnly
            && export.ExportStatus != AutoFirExportStatus.Locked)
        {
            return "Phase OK, FIR is lab-only. Export Lab Preview for DALVEVO test.";
        }

        // AlreadyFlat reaching here has trusted delay and no near-identity effect; the text leaves
        // the export kind to the gates.
        if (phaseStatus == AutoFirPhasePreviewStatus.AlreadyFlat)
        {
            return "Phase already near target — Lab or Official export depends on delay/magnitude/verify gates.";
        }

        if (export.ExportStatus == AutoFirExportStatus.OfficialReady)
            return "Official FIR verified: ready for official export.";

        // Finds the official gate's "verification required" reason by substring, in any case.
        if (export.ExportStatus is AutoFirExportStatus.LabOnly or AutoFirExportStatus.LabOnlyLatencyTest
            && export.LockReason.Contains("verification required", StringComparison.OrdinalIgnoreCase))
        {
            return "Official FIR locked: verification required. Lab export allowed for DSP verify.";
        }

        // A LabOnly status with an empty reason gets generic text; LabOnlyLatencyTest and Locked
        // return their lock reason as is.
        return export.ExportStatus == AutoFirExportStatus.LabOnly
            ? string.IsNullOrWhiteSpace(export.LockReason)
                ? "Auto FIR preview ready, but export is lab-only. Verify in DALVEVO and re-measure."
                : export.LockReason
            : export.LockReason;
    }

    public static string BuildPhaseFailedUserSummary(
        AutoFirPreviewQualityReport quality,
        AutoFirMagnitudeSafetyStatus magnitudeStatus)
    {
        // Safe magnitude with a measured RMS error of 10° in the region returns the "predicted
        // phase worse" text whatever the category; at 12.5° the category decides.
        if (magnitudeStatus == AutoFirMagnitudeSafetyStatus.Safe
            && quality.MeasuredRmsErrorDegInRegion <= 12.0)
        {
            return "Export locked: predicted phase worse than measured in selected region.";
        }

        return quality.FailureCategory switch
        {
            AutoFirPreviewFailureCategory.StrengthTooLow =>
                "Auto FIR failed: safe correction strength is too low. Increase taps or narrow the region.",
            AutoFirPreviewFailureCategory.ResidualTooLarge =>
                "Auto FIR failed: residual phase is too large in selected region.",
            AutoFirPreviewFailureCategory.NoImprovement =>
                "Export locked: predicted phase worse than measured in selected region.",
            _ =>
                "Auto FIR preview failed: predicted residual phase did not improve enough.",
        };
    }

    /// <summary>
    /// OfficialReady maps to Official, both lab statuses to OfferLabPreview with a dialog, and
    /// anything else to Abort. Lab routes show the snapshot's lock reason as the gate reason, or
    /// the caller's trust reason when that is blank. For the LabOnly title, the phase-failed flag
    /// outranks near-identity; otherwise the title says official export is locked.
    /// </summary>
    public static FirExportFlowHelper.ExportDecision DecideExportFromSafety(
        AutoFirPreviewSafetySnapshot safety,
        string? trustGateReason,
        bool magnitudeOfficialAllowed)
    {
        // MagnitudeFailed for lab routes comes from the caller's flag, not from the snapshot.
        // The abort route uses the snapshot's magnitude status.
        return safety.ExportStatus switch
        {
            AutoFirExportStatus.OfficialReady => new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Official,
                MagnitudeFailed: false),
            AutoFirExportStatus.LabOnly => new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.OfferLabPreview,
                MagnitudeFailed: !magnitudeOfficialAllowed,
                UserMessage: BuildLabPreviewDialogMessage(safety, trustGateReason, magnitudeOfficialAllowed),
                GateReason: string.IsNullOrWhiteSpace(safety.ExportLockReason) ? trustGateReason : safety.ExportLockReason,
                DialogTitle: safety.IsPhaseFailedLabExport
                    ? "Lab Preview FIR only"
                    : safety.IsNearIdentityLabExport
                        ? "Lab Latency Test FIR only"
                        : "Official FIR export locked",
                IsPhaseFailedLabExport: safety.IsPhaseFailedLabExport,
                IsNearIdentityLabExport: safety.IsNearIdentityLabExport),
            AutoFirExportStatus.LabOnlyLatencyTest => new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.OfferLabPreview,
                MagnitudeFailed: !magnitudeOfficialAllowed,
                UserMessage: BuildLabPreviewDialogMessage(safety, trustGateReason, magnitudeOfficialAllowed),
                GateReason: string.IsNullOrWhiteSpace(safety.ExportLockReason) ? trustGateReason : safety.ExportLockReason,
                DialogTitle: "Lab Latency Test FIR only",
                IsNearIdentityLabExport: true),
            _ => new FirExportFlowHelper.ExportDecision(
                FirExportFlowHelper.ExportRoute.Abort,
                MagnitudeFailed: safety.MagnitudeSafetyStatus == AutoFirMagnitudeSafetyStatus.Dangerous,
                UserMessage: string.IsNullOrWhiteSpace(safety.ExportLockReason)
                    ? "Auto FIR preview failed: predicted residual phase did not improve enough."
                    : safety.ExportLockReason,
                GateReason: safety.ExportLockReason),
        };
    }

    /// <summary>
    /// The first match wins: near-identity, then untrusted delay with a LabOnly status, then
    /// phase-failed, then Weak with Safe magnitude, else the shared formatter with the lock reason
    /// or the trust reason. Only the near-identity and delay texts end with the Yes/Cancel prompt
    /// line.
    /// </summary>
    private static string BuildLabPreviewDialogMessage(
        AutoFirPreviewSafetySnapshot safety,
        string? trustGateReason,
        bool magnitudeOfficialAllowed)
    {
        if (safety.IsNearIdentityLabExport)
        {
            return "FIR is magnitude-safe but correction is too small. It may only add latency and will not noticeably change phase.\n\n" +
                   "Export Lab Latency Test FIR = Yes · Cancel = No";
        }

        if (safety.DelayTrustStatus == AutoFirDelayTrustStatus.Untrusted
            && safety.ExportStatus == AutoFirExportStatus.LabOnly)
        {
            return "Delay is not trusted. This FIR is for DALVEVO lab testing only.\n" +
                   "Run Smart Lock or Manual Delay, then Measure → Fine Phase → Auto FIR before official export.\n\n" +
                   "Export Lab Preview FIR = Yes · Cancel = No";
        }

        if (safety.IsPhaseFailedLabExport)
        {
            return "Phase preview failed, but FIR magnitude is safe.\n" +
                   "You may export this FIR for DALVEVO lab testing only.\n" +
                   "Do not use as final Galbevel preset until re-measured.";
        }

        if (safety.PhasePreviewStatus == AutoFirPhasePreviewStatus.Weak
            && safety.MagnitudeSafetyStatus == AutoFirMagnitudeSafetyStatus.Safe)
        {
            return "Phase preview is weak but FIR magnitude is safe.\n" +
                   "You can export a LAB PREVIEW FIR for DALVEVO testing only.\n" +
                   "Do not use this as a final preset until verified by re-measure.";
        }

        return FirExportFlowHelper.FormatLabPreviewDialogMessage(
            string.IsNullOrWhiteSpace(safety.ExportLockReason) ? trustGateReason : safety.ExportLockReason,
            magnitudeOfficialAllowed);
    }

    /// <summary>
    /// Checked in order: Failed, then Warning with at least one listed warning, then an unstable IR
    /// peak; at most two warnings are shown.
    /// </summary>
    private static string BuildAcousticQualityLine(FirExportSafetyContext context)
    {
        if (context.AcousticQualityKind == AcousticResponseQualityGateHelper.QualityKind.Failed)
        {
            return string.IsNullOrWhiteSpace(context.AcousticQualityFailureReason)
                ? "Acoustic quality: FAILED"
                : $"Acoustic quality: FAILED — {context.AcousticQualityFailureReason}";
        }

        if (context.AcousticQualityKind == AcousticResponseQualityGateHelper.QualityKind.Warning
            && context.AcousticQualityWarnings.Count > 0)
        {
            return $"Acoustic quality: WARNING — {string.Join(" · ", context.AcousticQualityWarnings.Take(2))}";
        }

        // The IR peak text appears only when acoustic quality neither failed nor warned with
        // listed warnings.
        if (context.IrPeakUnstable)
            return context.IrPeakBlockReason ?? "IR peak unstable";

        // Trusted shows nothing. Any other kind reaching this point shows a bare warning, including
        // Warning with an empty list when the IR peak is stable.
        return context.AcousticQualityKind == AcousticResponseQualityGateHelper.QualityKind.Trusted
            ? string.Empty
            : "Acoustic quality: WARNING";
    }

    /// <summary>
    /// A plan-supplied summary wins over the safe band. With neither, the result is empty and the
    /// driver profile note is not shown either.
    /// </summary>
    private static string BuildSafeBandStatusLine(FirExportSafetyContext context, PhaseZeroFirPlan plan)
    {
        string line;
        if (!string.IsNullOrWhiteSpace(plan.SafeBandSummaryLine))
        {
            line = plan.SafeBandSummaryLine!;
        }
        else
        {
            var safeBand = context.SafeBand;
            if (safeBand is null)
                return string.Empty;
            // Requested bounds of zero or less fall back to the plan's own region fields, whereas
            // Evaluate falls back to the passed region.
            var reqL = plan.RequestedRegionLowHz > 0 ? plan.RequestedRegionLowHz : plan.RegionLowHz;
            var reqH = plan.RequestedRegionHighHz > 0 ? plan.RequestedRegionHighHz : plan.RegionHighHz;
            line = safeBand.FormatClampStatusLines(reqL, reqH);
        }

        if (!string.IsNullOrWhiteSpace(context.DriverProfileNote))
            line += "\n" + context.DriverProfileNote;
        return line;
    }

    /// <summary>
    /// Failure categories other than the three named here use the quality report's failure reason,
    /// or a generic text when that is blank.
    /// </summary>
    private static string BuildPhaseExportLockReason(AutoFirPreviewQualityReport quality)
    {
        return quality.FailureCategory switch
        {
            AutoFirPreviewFailureCategory.StrengthTooLow =>
                "Export locked: safe correction strength is too low.",
            AutoFirPreviewFailureCategory.ResidualTooLarge =>
                "Export locked: residual phase is too large in selected region.",
            AutoFirPreviewFailureCategory.NoImprovement =>
                "Export locked: predicted phase worse than measured in selected region.",
            _ =>
                string.IsNullOrWhiteSpace(quality.FailureReason)
                    ? "Export locked: phase preview failed."
                    : $"Export locked: {quality.FailureReason}",
        };
    }

    /// <summary>
    /// Needs a report with parity failed and a warning containing "Treble bypass" in any case; a
    /// null report never matches.
    /// </summary>
    private static bool HasTrebleBypassLoss(PhaseZeroFirPlan plan)
    {
        var warnings = plan.MagnitudeSafety?.Warnings ?? new List<string>();
        return plan.MagnitudeSafety is { IdentityParityPass: false }
               && warnings.Any(w => w.Contains("Treble bypass", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the preview is flagged dangerous, or when parity failed with a full-band deviation
    /// above 18 dB, so 18.0 dB does not lock but 18.1 dB does. "&amp;&amp;" binds tighter than "||"
    /// here.
    /// </summary>
    private static bool HasSevereIdentityParityFailure(PhaseZeroFirPlan plan)
    {
        return (plan.MagnitudeSafety?.DangerousPreview ?? false)
               || plan.MagnitudeSafety is { IdentityParityPass: false, DangerousPreview: false }
                && plan.MagnitudeSafety.MaxAbsDeviationFromIdentityDbFullband > 18.0;
    }

    /// <summary>
    /// An empty coefficient list satisfies All, so in that case only the peak decides.
    /// </summary>
    private static bool CoefficientsAreSafe(PhaseZeroFirPlan plan)
    {
        return plan.FirCoefficients.All(c => double.IsFinite(c))
               && plan.FirPeakAfterNormalize <= 1.0 + 1e-6;
    }

    /// <summary>
    /// Trusted delay gives a fixed line. Otherwise a non-blank reason is shown after normalizing:
    /// as a gate problem if it contains "gate" in any case, else as a delay problem. With no
    /// reason, the plan flag picks between two fixed texts.
    /// </summary>
    private static string BuildDelayGateLine(AutoFirDelayTrustStatus delayStatus, string? trustGateReason, bool planDelayTrusted)
    {
        if (delayStatus == AutoFirDelayTrustStatus.Trusted)
            return "Delay/Gate trust: Trusted";

        if (!string.IsNullOrWhiteSpace(trustGateReason))
        {
            var reason = NormalizeGateReason(trustGateReason);
            if (reason.Contains("gate", StringComparison.OrdinalIgnoreCase))
                return $"Delay/Gate trust: Gate suspected — {reason}";
            return $"Delay/Gate trust: Delay untrusted — {reason}";
        }

        if (!planDelayTrusted)
            return "Delay/Gate trust: Delay untrusted";

        return "Delay/Gate trust: Gate or region trust check failed";
    }

    private static string BuildMagnitudeDetailLine(
        PhaseZeroFirPlan plan,
        AutoFirMagnitudeSafetyStatus status)
    {
        var report = plan.MagnitudeSafety;
        // With no report, the chart text is reused without its "FIR Mag: " prefix, giving for
        // example "FIR magnitude safety: LAB ONLY".
        if (report is null)
            return "FIR magnitude safety: " + FormatMagnitudeChartLine(status).Replace("FIR Mag: ", string.Empty, StringComparison.Ordinal);

        return status switch
        {
            AutoFirMagnitudeSafetyStatus.Safe =>
                $"FIR magnitude safety: SAFE (region avg {report.AvgMagnitudeDbInRegion:0.0} dB)",
            AutoFirMagnitudeSafetyStatus.Dangerous =>
                "FIR magnitude safety: Magnitude Dangerous — extreme deviation in selected region",
            _ =>
                $"FIR magnitude safety: LAB ONLY vs Identity (Δ {report.MaxAbsDeviationFromIdentityDbInRegion:0.0} dB in region)",
        };
    }

    private static string BuildPhaseDetailLine(
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirPreviewQualityReport quality)
    {
        // Failed and any unlisted status show the failure reason and suggestion, with the summary
        // in parentheses.
        var summary = quality.SummaryLine;
        return phaseStatus switch
        {
            AutoFirPhasePreviewStatus.AlreadyFlat => $"Phase preview: Already near target — {summary}",
            AutoFirPhasePreviewStatus.Ok => $"Phase preview: OK — {summary}",
            AutoFirPhasePreviewStatus.Weak => $"Phase preview: Weak — {summary}",
            _ => $"Phase preview: Failed — {quality.FailureReason}. {quality.Suggestion} ({summary})",
        };
    }

    /// <summary>
    /// "  Export locked: gate window short " becomes "gate window short". The prefix match ignores
    /// case, and the prefix length is the same in any case, so the slice is exact.
    /// </summary>
    private static string NormalizeGateReason(string? trustGateReason)
    {
        if (string.IsNullOrWhiteSpace(trustGateReason))
            return string.Empty;

        var text = trustGateReason.Trim();
        if (text.StartsWith("Export locked:", StringComparison.OrdinalIgnoreCase))
            text = text["Export locked:".Length..].Trim();
        return text;
    }

    /// <summary>
    /// Writes one line of key=value pairs to the diagnostics log. Verification, effect and
    /// magnitude fields are added only when those objects are present.
    /// </summary>
    private static void LogDiagnostics(
        PhaseZeroFirPlan plan,
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        AutoFirDelayTrustStatus delayStatus,
        ExportResolution export,
        ExportedFirEffectReport? firEffect = null,
        FirPhaseEffectVerificationReport? phaseEffect = null)
    {
        // Invariant culture keeps "." as the decimal point in the log in any locale; "0.#" prints
        // 12.34 as 12.3 and 12.0 as 12.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(inv, $"[AutoFIR] phasePreviewStatus={phaseStatus}");
        sb.Append(inv, $" magnitudeStatus={magnitudeStatus}");
        sb.Append(inv, $" delayTrustStatus={delayStatus}");
        sb.Append(inv, $" exportStatus={export.ExportStatus}");
        if (phaseEffect is not null)
        {
            sb.Append(inv, $" phaseReferenceUsed={phaseEffect.PhaseReferenceUsed}");
            sb.Append(inv, $" beforeMedianAbsPhaseDeg={phaseEffect.BeforeMedianAbsPhaseDeg:0.#}");
            sb.Append(inv, $" requiredCorrectionMedianDeg={phaseEffect.RequiredCorrectionMedianDeg:0.#}");
            sb.Append(inv, $" actualFirCorrectionMedianDeg={phaseEffect.ActualFirCorrectionMedianDeg:0.#}");
            sb.Append(inv, $" predictedResidualMedianDeg={phaseEffect.PredictedAfterFirResidualDeg:0.#}");
            sb.Append(inv, $" firEffectClass={phaseEffect.FirEffectClass}");
            sb.Append(inv, $" isAlreadyFlat={phaseEffect.IsAlreadyFlat}");
            sb.Append(inv, $" isSuspiciousIdentity={phaseEffect.IsSuspiciousIdentity}");
        }
        if (firEffect is not null)
        {
            sb.Append(inv, $" firEffect={firEffect.FormatEffectLabel()}");
            sb.Append(inv, $" phaseCorrectionRms={firEffect.PhaseCorrectionRmsDegInRegion:0.0}");
            sb.Append(inv, $" identityLike={firEffect.IsIdentityLike}");
            sb.Append(inv, $" pureDelayLike={firEffect.IsPureDelayLike}");
        }
        if (export.IsPhaseFailedLabExport)
            sb.Append(" phaseFailedLabExport=true");
        // The lock reason is quoted because it contains spaces.
        if (!string.IsNullOrWhiteSpace(export.LockReason))
            sb.Append(inv, $" exportLockReason=\"{export.LockReason}\"");

        var mag = plan.MagnitudeSafety;
        if (mag is not null)
        {
            sb.Append(inv, $" maxBoost={mag.MaxBoostDbInRegion:0.0}");
            sb.Append(inv, $" maxCut={mag.MaxCutDbInRegion:0.0}");
            sb.Append(inv, $" ripple={mag.RipplePeakToPeakDbInRegion:0.0}");
            sb.Append(inv, $" hfRollOff={mag.HasHighFrequencyRollOff}");
            sb.Append(inv, $" deepNotch={mag.HasDeepNotch}");
            sb.Append(inv, $" fullbandBoost={mag.MaxBoostDbFullband:0.0}");
            sb.Append(inv, $" fullbandCut={mag.MaxCutDbFullband:0.0}");
        }

        ZenveTecDiag.Log(sb.ToString());
    }

    /// <summary>
    /// Uses the plan's own region fields, which can differ from the requested bounds.
    /// </summary>
    private static PhaseRegionBounds RegionFromPlan(PhaseZeroFirPlan plan)
        => new(plan.RegionLowHz, plan.RegionHighHz);

    /// <summary>
    /// Result of ResolveExportStatus. The two flags mark a lab export taken for a failed phase
    /// preview and one for a near-identity or latency-test FIR; they drive dialog titles and
    /// summaries.
    /// </summary>
    public sealed record ExportResolution(
        AutoFirExportStatus ExportStatus,
        string LockReason,
        bool IsPhaseFailedLabExport = false,
        bool IsNearIdentityLabExport = false);
}
