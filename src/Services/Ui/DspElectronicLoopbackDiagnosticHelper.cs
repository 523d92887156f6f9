/*
 * Decides whether a measured delay may be trusted for locking, insertion or an overlay, and builds
 * the loopback diagnostic text. EvaluateDelayCandidateTrust runs ordered checks and returns the
 * first failing reason in a DelayCandidateTrust record. The order is: channels present, no
 * clipping, finite positive delay, known polarity, delay strength against 0.7, then the
 * filtered-DUT policy. EvaluateAcousticDelayInsertTrust sends DSP loopback modes to those rules
 * and other modes to AcousticDelayInsertGate. EvaluateOverlayDelayTrust applies looser
 * correlation-or-coherence rules to acoustic transfer functions. BuildLoopbackDiagnostic combines
 * filter-shape detection with the trust result to choose the phase status text.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// DSP electronic loopback (OUT1 → DSP → OUT2 REF → IN1; DSP OUT → IN2 MIC) — integrated delay candidate vs official lock.
/// </summary>
public static class DspElectronicLoopbackDiagnosticHelper
{
    /// <summary>
    /// Delay-strength bar for a trusted lock. It is also quoted in the insert-blocked and
    /// below-threshold messages.
    /// </summary>
    public const double MinLockDelayCorrelation = 0.7;
    /// <summary>
    /// Higher bar, used only to call a trusted loopback clean with phase near 0°.
    /// </summary>
    public const double CleanLoopbackMinCorrelation = 0.95;

    public const string WiringHint =
        "DSP Electronic Loopback: OUT1 → DSP input · DSP OUT → IN2 measure · OUT2 → IN1 REF";

    public const string FilterActiveWarning =
        "DSP filter detected: HPF/LPF/crossover may rotate phase. Bypass DSP filters for flat loopback test.";

    public const string LockBlockedStatus =
        "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";

    public const string NoTrustedDelayCandidateButton = "No trusted delay candidate";
    public const string NoTrustedAcousticDelayCandidate = "No trusted acoustic delay candidate";

    /// <summary>
    /// Both ElectricalLoopback and ExternalTfDsp count; null or any other mode does not.
    /// </summary>
    public static bool IsDspElectronicLoopbackContext(SweepTestMeasurementMode? mode) =>
        mode is SweepTestMeasurementMode.ElectricalLoopback or SweepTestMeasurementMode.ExternalTfDsp;

    /// <summary>
    /// Trust for the Insert button: DSP loopback contexts use the delay-candidate rules; other modes go through
    /// <see cref="Services.Analysis.AcousticDelayInsertGate"/>.
    /// </summary>
    public static DelayCandidateTrust EvaluateAcousticDelayInsertTrust(
        SweepMeasurementResult? result,
        bool hasCaptureSnapshot,
        PhaseRegionBounds selectedRegion,
        SweepTestMeasurementMode? mode,
        ExternalTfAnalysisMetrics? externalTfMetrics = null)
    {
        // A null result yields the all-false "Measure first." record.
        if (result == null)
            return EvaluateDelayCandidateTrust(null);

        // DSP loopback modes bypass the insert gate, and this is the only path in this method that
        // uses the external transfer-function metrics.
        if (IsDspElectronicLoopbackContext(mode))
            return EvaluateDelayCandidateTrust(result, externalTfMetrics);

        var decision = AcousticDelayInsertGate.Evaluate(
            new AcousticDelayInsertGate.EvaluateInput(result, hasCaptureSnapshot, selectedRegion, mode, null));

        // Supplies the REF, mic and clip captured flags for the returned record.
        var captured = TechnicianForceLabInsertHelper.EvaluateCapturedMeasurement(result, hasCaptureSnapshot);
        var correlation = result.AlignmentCorrelation;
        // Modes that reach this point take polarity from the acoustic transfer-function evaluation
        // at the result's alignment correlation.
        var polarityKnown = IsDspElectronicLoopbackContext(mode)
            ? captured.PolarityKnown
            : SweepMeasurementPolarityHelper.EvaluateForAcousticTf(result, correlation).IsKnown;
        // Reason precedence is: a hard-block reason first, then an empty reason when trusted
        // insert is allowed, then a strength-below-0.70 message when a technician force-lab insert
        // is allowed, and otherwise the gate's own reason.
        var reason = decision.IsHardBlocked
            ? decision.Reason
            : decision.CanTrustedInsert
                ? string.Empty
                : decision.CanTechnicianForceLabInsert
                    ? $"Trusted Insert blocked — delay strength {AlignmentCorrelationSemantics.FormatAbs(result.AlignmentCorrelation)} below {MinLockDelayCorrelation:0.00}."
                    : decision.Reason;

        // The trusted flag comes only from the gate's decision, not from the candidate rules
        // below.
        return new DelayCandidateTrust(
            decision.CanTrustedInsert,
            polarityKnown,
            captured.RefCapturedDuringSweep,
            captured.MicCapturedDuringSweep,
            captured.ClipCaptured,
            reason);
    }

    public static DelayCandidateTrust EvaluateDelayCandidateTrust(SweepMeasurementResult? result)
        => EvaluateDelayCandidateTrust(result, null);

    public static DelayCandidateTrust EvaluateDelayCandidateTrust(
        SweepMeasurementResult? result,
        ExternalTfAnalysisMetrics? externalTfMetrics)
    {
        if (result == null)
        {
            // No result means every flag is false.
            return new DelayCandidateTrust(
                false,
                false,
                false,
                false,
                false,
                "Measure first.");
        }

        // An RMS above 1e-9 counts as a signal present, so a silent or zeroed channel fails.
        var refOk = result.RefRmsLinear > 1e-9;
        var micOk = result.MicRmsLinear > 1e-9;
        var clip = PhaseRegionTrustValidator.IsClipDetected(result);
        // When external metrics are present, the correlation at the forced delay replaces the
        // result's alignment correlation for both the strength and polarity checks.
        var strengthCorrelation = externalTfMetrics?.AlignmentCorrelationAtForcedDelay
            ?? result.AlignmentCorrelation;
        var polarityKnown = externalTfMetrics != null
            ? MeasuredPolarityEvaluator.EvaluateForOperatorDisplay(result, strengthCorrelation).IsKnown
            : SweepMeasurementPolarityHelper.IsPolarityKnown(result);
        // The delay must be strictly positive, so 0 ms fails here, whereas the acoustic overlay
        // accepts it.
        var delayFinite = double.IsFinite(result.TotalMeasuredDelayMs) && result.TotalMeasuredDelayMs > 0;

        // Check order decides the reported reason. For example, a missing mic channel plus
        // clipping reports the missing channel.
        if (!refOk || !micOk)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                "Delay lock blocked: REF or measurement channel missing.");
        }

        if (clip)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                true,
                "Delay lock blocked: clipping detected — re-measure at lower level.");
        }

        if (!delayFinite)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                "Delay lock blocked: no finite measured delay.");
        }

        // Unknown polarity blocks before delay strength is examined, and the record reports
        // PolarityKnown as false.
        if (!polarityKnown)
            return new DelayCandidateTrust(false, false, refOk, micOk, clip, LockBlockedStatus);

        // A strength that fails the 0.7 bar produces a message quoting that bar.
        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(strengthCorrelation, MinLockDelayCorrelation))
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                AlignmentCorrelationSemantics.FormatBelowThresholdMessage(strengthCorrelation, MinLockDelayCorrelation));
        }

        // The filtered-DUT policy is consulted only after every other check has passed, and it may
        // still allow the lock.
        if (result.FilteredDutDetected)
        {
            var filteredTrust = FilteredDutTrustPolicy.Evaluate(result);
            if (filteredTrust.BlocksOfficialDelayLock)
            {
                return new DelayCandidateTrust(
                    false,
                    polarityKnown,
                    refOk,
                    micOk,
                    clip,
                    filteredTrust.LowCorrelationBanner
                    ?? "Correlation low for filtered DUT — use Stable 512k, External REF, or wider passband.");
            }
        }

        // Every check passed, so the candidate is trusted with an empty reason.
        return new DelayCandidateTrust(true, polarityKnown, refOk, micOk, clip, string.Empty);
    }

    public static DelayCandidateTrust EvaluateOverlayDelayTrust(
        SweepMeasurementResult? result,
        bool isAcousticTf,
        ExternalTfAnalysisMetrics? metrics)
    {
        // Non-acoustic overlays reuse the candidate rules, including their metrics-based strength
        // and polarity.
        if (!isAcousticTf)
            return EvaluateDelayCandidateTrust(result, metrics);

        if (result == null)
            return EvaluateDelayCandidateTrust(null);

        var strengthCorrelation = metrics?.AlignmentCorrelationAtForcedDelay ?? result.AlignmentCorrelation;
        var refOk = result.RefRmsLinear > 1e-9;
        var micOk = result.MicRmsLinear > 1e-9;
        var clip = PhaseRegionTrustValidator.IsClipDetected(result);
        // Polarity is evaluated but never blocks on this path; it only changes the returned note.
        var polarityKnown = MeasuredPolarityEvaluator.EvaluateForAcousticTf(result, strengthCorrelation).IsKnown;
        // Unlike the candidate rules, a delay of exactly 0 ms is accepted here.
        var delayFinite = double.IsFinite(result.TotalMeasuredDelayMs) && result.TotalMeasuredDelayMs >= 0;
        // Coherence comes from the metrics when present, otherwise from the result's HF magnitude
        // coherence mean.
        var coherence = metrics?.HfCoherenceMean ?? result.HfMagnitudeCoherenceMean;

        if (!refOk || !micOk)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                "Delay lock blocked: REF or measurement channel missing.");
        }

        if (clip)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                true,
                "Delay lock blocked: clipping detected — re-measure at lower level.");
        }

        if (!delayFinite)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                "Delay lock blocked: no finite measured delay.");
        }

        // The overlay passes if the strength clears 0.55, or if coherence is finite and at least
        // 0.03 while the strength still clears 0.2. For example, a strength that clears only 0.2,
        // with coherence 0.05, is accepted.
        const double acousticMinCorr = 0.55;
        const double acousticMinCoh = 0.03;
        var corrOk = AlignmentCorrelationSemantics.IsDelayStrengthPass(strengthCorrelation, acousticMinCorr);
        var cohOk = double.IsFinite(coherence) && coherence >= acousticMinCoh
                    && AlignmentCorrelationSemantics.IsDelayStrengthPass(strengthCorrelation, 0.2);
        // The block message quotes only the 0.55 bar, even though the coherence route uses 0.2.
        if (!corrOk && !cohOk)
        {
            return new DelayCandidateTrust(
                false,
                polarityKnown,
                refOk,
                micOk,
                clip,
                AlignmentCorrelationSemantics.FormatBelowThresholdMessage(strengthCorrelation, acousticMinCorr));
        }

        // The delay is trusted even with unknown polarity, in which case the reason carries a
        // low-confidence note instead of being empty.
        return new DelayCandidateTrust(
            true,
            polarityKnown,
            refOk,
            micOk,
            clip,
            polarityKnown ? string.Empty : "Acoustic delay OK — polarity low confidence (diffuse room IR).");
    }

    public static LoopbackDiagnostic BuildLoopbackDiagnostic(
        SweepMeasurementResult? result,
        SweepTestMeasurementMode? mode)
    {
        var inContext = IsDspElectronicLoopbackContext(mode);
        // With no result there is no filter warning or status, only the wiring hint when in a DSP
        // loopback context.
        if (result == null)
            return new LoopbackDiagnostic(inContext, false, string.Empty, string.Empty, inContext ? WiringHint : string.Empty);

        // The filter counts as active when the magnitude shape looks like a high-pass or low-pass
        // filter.
        var filterShape = DspFilterShapeDetector.Analyze(result.FrequenciesHz, result.MagnitudeDb);
        var filterActive = filterShape.HpfLike || filterShape.LpfLike;
        // Uses the overload without metrics, so trust here depends only on the result's own
        // fields.
        var trust = EvaluateDelayCandidateTrust(result);
        var phaseStatus = ResolvePhaseExpectationStatus(result, filterActive, trust.IsTrustedCandidate, inContext);

        return new LoopbackDiagnostic(
            inContext,
            filterActive,
            filterActive ? FilterActiveWarning : string.Empty,
            phaseStatus,
            inContext ? WiringHint : string.Empty);
    }

    public static string ResolvePhaseExpectationStatus(
        SweepMeasurementResult result,
        bool filterActive,
        bool delayCandidateTrusted,
        bool isLoopbackContext)
    {
        // Any untrusted candidate gets the correlation below-threshold message, whichever check
        // blocked it.
        if (!delayCandidateTrusted)
            return AlignmentCorrelationSemantics.FormatBelowThresholdMessage(result.AlignmentCorrelation, MinLockDelayCorrelation);

        // Outside a loopback context, a trusted candidate gets no status text.
        if (!isLoopbackContext)
            return string.Empty;

        // An active filter takes precedence over the clean-loopback correlation check.
        if (filterActive)
            return "DSP filter active: phase will rotate. Bypass HPF/LPF/PEQ/FIR to test straight phase.";

        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(result.AlignmentCorrelation, CleanLoopbackMinCorrelation))
            return "Electronic loopback OK: flat magnitude, phase near 0° after delay lock.";

        return "Electronic loopback: delay candidate trusted — verify magnitude flat after bypassing DSP filters.";
    }

    public static string FormatOverlayPrimaryLine(SweepMeasurementResult result, bool trustedCandidate)
    {
        // A non-finite delay shows a dash with no distance.
        if (!double.IsFinite(result.TotalMeasuredDelayMs))
            return "Measured Delay: —";

        var delayLabel = DelayFinderAcoustics.FormatDelayWithDistance(result.TotalMeasuredDelayMs);
        return trustedCandidate
            ? "Measured Delay: " + delayLabel
            : "Untrusted delay estimate: " + delayLabel;
    }

    /// <summary>
    /// BlockReason is empty on a trusted result, except for the acoustic overlay's polarity note.
    /// </summary>
    public sealed record DelayCandidateTrust(
        bool IsTrustedCandidate,
        bool PolarityKnown,
        bool RefPresent,
        bool MicPresent,
        bool ClipDetected,
        string BlockReason);

    /// <summary>
    /// The warning and wiring-hint strings are empty when their condition does not apply.
    /// </summary>
    public sealed record LoopbackDiagnostic(
        bool IsDspElectronicLoopbackContext,
        bool FilterActiveDetected,
        string FilterWarning,
        string PhaseExpectationStatus,
        string WiringHint);
}
