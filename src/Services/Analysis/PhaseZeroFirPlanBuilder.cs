/*
 * Turns a sweep measurement into a FIR phase-correction plan for one frequency region. TryBuild
 * checks the inputs and may clamp the region to a safe band. It then prepares a phase reference
 * from the fine residual, the chart phase or the measurement, and tries several correction
 * strengths with a least-squares phase-only designer, keeping the best-scoring candidate that
 * passes every gate. If no candidate passes, it falls back to a centered identity impulse when the
 * phase is already flat, or else to a weak all-pass spectrum turned into taps by inverse FFT. The
 * chosen coefficients, predicted phase, RMS figures and safety flags go into a PhaseZeroFirPlan.
 * TryBuildWithTapPreference wraps TryBuild and may swap a near-identity 512-tap plan for a
 * 1024-tap one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>
/// Shared FIR replay builder for Preview and Export (centered + causal layout).
/// Phase-only DALVEVO FIR via weighted complex least squares; all-pass fallback is latency-test only.
/// </summary>
public static class PhaseZeroFirPlanBuilder
{
    /// <summary>
    /// Upper bound on any coefficient's absolute value. TryBuild fails a plan above it (with 1e-6
    /// slack), and the all-pass path enforces it after scaling.
    /// </summary>
    public const double MaxCoefficientAbs = 1.0;
    /// <summary>
    /// Residual or correction size in degrees above which TryBuild logs or warns.
    /// BuildPhaseReference also uses it to drop a lab chart reference in favour of the measurement.
    /// </summary>
    public const double MaxAllowedCorrectionDegInRegion = 120.0;

    /// <summary>
    /// One designed FIR candidate: causal-layout coefficients, the strength that made it, peak
    /// values before and after any scaling, and the export and safety flags the plan copies.
    /// </summary>
    private sealed record BuildResult(
        double[] Coefficients,
        double StrengthUsed,
        double PeakBefore,
        double PeakAfter,
        double MaxCorrectionDegInRegion,
        string NormalizationDescription,
        bool MagnitudeSafe,
        bool OfficialExportAllowed,
        bool LabPreviewAllowed,
        FirMagnitudeSafetyReport SafetyReport,
        IReadOnlyList<string> Warnings,
        bool CoefficientLimitScaled,
        bool StrengthTooLowForPhaseImprovement,
        string DesignMethod,
        AutoFirTapsSuggestion TapsSuggestion,
        PhaseOnlyFirDesignResult? DesignResult,
        IReadOnlyList<AutoFirSynthesisCandidateLog> SynthesisCandidates);

    /// <summary>
    /// Pairs a candidate build with its predicted band metrics and score. RejectReason is empty
    /// only for candidates that passed the improvement checks in TryBuildFirWithAutoStrength.
    /// </summary>
    private sealed record StrengthCandidateEvaluation(
        BuildResult Build,
        PhaseFirResidualPreviewHelper.ResidualBandMetrics Metrics,
        double Score,
        string RejectReason);

    /// <summary>
    /// Strengths tried by the least-squares path, from full correction down to 10%. Selection
    /// orders by score and then by strength, so this order only sets the order of the candidate
    /// log.
    /// </summary>
    private static readonly double[] StrengthCandidates =
    [
        1.0,
        0.75,
        0.5,
        0.35,
        0.25,
        0.15,
        0.10,
    ];

    /// <summary>
    /// Strengths for the all-pass latency fallback. They are tried in this order, and the first one
    /// that builds wins.
    /// </summary>
    private static readonly double[] LatencyFallbackStrengthCandidates =
    [
        0.08,
        0.05,
        0.03,
    ];

    /// <summary>
    /// Fails with a message in error and a null plan on bad input. Before any design work it
    /// defaults a non-positive sample rate to the measurement's rate or 48 kHz and turns a
    /// non-finite delay into 0 ms.
    /// </summary>
    public static bool TryBuild(
        SweepMeasurementResult? result,
        double regionLowHz,
        double regionHighHz,
        int taps,
        double sampleRateHz,
        double delayMs,
        bool delayTrusted,
        string delaySource,
        double targetPhaseDegrees,
        IReadOnlyList<double>? displayFrequenciesHz,
        IReadOnlyList<double>? chartDisplayPhaseDegrees,
        bool chartPhaseUnwrap,
        double chartSmoothingHalfWidthOct,
        out PhaseZeroFirPlan? plan,
        out string error,
        bool allow2048TapProbe = false,
        FinePhaseViewState? finePhaseViewState = null,
        PhaseZeroFirBuildSafetyOptions? safetyOptions = null)
    {
        plan = null;
        error = string.Empty;
        if (result == null)
        {
            error = "No measurement result.";
            return false;
        }

        var freqs = result.FrequenciesHz;
        var phaseRad = result.PhaseRadians;
        var mag = result.MagnitudeDb;
        // At least 16 points are needed, and phase and magnitude must line up index for index with
        // the frequency axis.
        if (freqs.Length < 16 || phaseRad.Length != freqs.Length || mag.Length != freqs.Length)
        {
            error = "Insufficient TF data for FIR.";
            return false;
        }

        // A strictly increasing finite axis is needed for the region range check below and for the
        // band lookups done by the reference and limiter helpers.
        if (!IsAscendingFinite(freqs))
        {
            error = "Frequency axis invalid.";
            return false;
        }

        if (regionLowHz <= 0 || regionHighHz <= regionLowHz)
        {
            error = "Invalid region bounds.";
            return false;
        }

        var requestedLowHz = regionLowHz;
        var requestedHighHz = regionHighHz;
        SafeFirCorrectionLimiter.LimiterResult? limiter = null;
        var bandSummaryLine = string.Empty;
        // A safe band replaces the requested bounds with the caller's original request when it
        // supplied one, so the plan can show requested versus applied bounds.
        if (safetyOptions?.SafeBand != null)
        {
            requestedLowHz = safetyOptions.RequestedRegionLowHz > 0
                ? safetyOptions.RequestedRegionLowHz
                : regionLowHz;
            requestedHighHz = safetyOptions.RequestedRegionHighHz > 0
                ? safetyOptions.RequestedRegionHighHz
                : regionHighHz;
            bandSummaryLine = safetyOptions.SafeBand.FormatClampStatusLines(
                requestedLowHz, requestedHighHz);
            // The region may shrink to fit the safe band. It fails only when the clamped region is
            // no longer valid; an unclamped region keeps its original bounds.
            var clamp = SafeFirBandResolver.ClampRegion(
                new PhaseRegionBounds(regionLowHz, regionHighHz),
                safetyOptions.SafeBand);
            if (!clamp.IsValidAfterClamp)
            {
                error = "Safe FIR band too narrow after clamp — narrow region or increase taps.";
                return false;
            }

            if (clamp.WasClamped)
            {
                regionLowHz = clamp.ClampedRegion.LowHz;
                regionHighHz = clamp.ClampedRegion.HighHz;
            }
        }

        // The region is checked again here because clamping can narrow it, and a region that was
        // never clamped also needs this check.
        var region = new PhaseRegionBounds(regionLowHz, regionHighHz);
        if (!region.IsValid)
        {
            error = "Region too narrow (min span ratio 1.2).";
            return false;
        }

        // Allows 5% slack beyond the measured axis. For example, with data from 20 Hz to 20 kHz
        // the region may start at 19 Hz and end at 21 kHz.
        if (regionLowHz < freqs[0] * 0.95 || regionHighHz > freqs[^1] * 1.05)
        {
            error = "Region outside measured frequency range.";
            return false;
        }

        // Rounds up to the next supported size: 300 becomes 512, 1000 becomes 1024, 3000 becomes
        // 4096, and anything above 2048 becomes 4096.
        int nTaps = NormalizeTapCount(taps);
        if (sampleRateHz <= 0)
        {
            sampleRateHz = result.SampleRate > 0 ? result.SampleRate : 48_000.0;
        }

        if (!double.IsFinite(delayMs))
        {
            delayMs = 0;
        }

        // The plan's arrays use the display frequency grid when one is given; otherwise they use a
        // copy of the measurement axis.
        var outputFreqs = displayFrequenciesHz != null && displayFrequenciesHz.Count > 0
            ? displayFrequenciesHz.ToArray()
            : freqs.ToArray();

        var reference = BuildPhaseReference(
            result,
            outputFreqs,
            region,
            delayMs,
            delayTrusted,
            chartDisplayPhaseDegrees,
            chartPhaseUnwrap,
            chartSmoothingHalfWidthOct,
            finePhaseViewState,
            out error,
            safetyOptions);
        // BuildPhaseReference has already put the reason into error.
        if (reference == null)
        {
            return false;
        }

        // Only logged here; a large baseline residual does not stop the build.
        if (reference.Baseline.MaxAbsResidualDegInRegion > MaxAllowedCorrectionDegInRegion)
        {
            ZenveTecDiag.Log(
                $"[AutoFIR] region residual too large before build: {reference.Baseline.MaxAbsResidualDegInRegion:0.0}°");
        }

        LogPhaseReferenceDebug(reference, region);

        var warnings = new List<string>();
        // A copy of the reference display phase, used as the before-correction curve for every
        // later step and stored in the plan.
        var origList = reference.DisplayPhaseDegrees.ToArray();
        var predicted = new double[outputFreqs.Length];
        var correction = new double[outputFreqs.Length];
        for (var i = 0; i < outputFreqs.Length; i++)
        {
            var f = outputFreqs[i];
            // Points with no usable frequency or phase get a NaN prediction and keep a correction
            // of 0.
            if (!double.IsFinite(f) || f <= 0 || i >= origList.Length || !double.IsFinite(origList[i]))
            {
                predicted[i] = double.NaN;
                continue;
            }

            var tFade = PhaseFirCorrectionBuilder.CosineBandFadeWeight(f, region.LowHz, region.HighHz);
            var residualDeg = PhaseZeroFirPhaseReference.ResidualDegAt(reference.Baseline, f, origList[i]);
            // A full-strength correction scaled by the cosine fade. For example, a residual of 30°
            // at fade 0.5 gives -15°; points where the fade is 0 get no correction.
            correction[i] = tFade > 0
                ? -residualDeg * tFade
                : 0.0;
            predicted[i] = origList[i] + correction[i];
        }

        var safeBand = safetyOptions?.SafeBand;
        // The limiter may change the correction array in place. The prediction is then rebuilt
        // from it only where both values are finite.
        if (safeBand != null)
        {
            limiter = SafeFirCorrectionLimiter.ApplyCorrectionGuard(
                outputFreqs,
                correction,
                freqs,
                mag,
                safeBand,
                safetyOptions!.LimiterMode);
            for (var i = 0; i < outputFreqs.Length; i++)
            {
                if (double.IsFinite(origList[i]) && double.IsFinite(correction[i]))
                {
                    predicted[i] = origList[i] + correction[i];
                }
            }
        }

        // Picks the actual FIR design; attempt carries the coefficients, strength and safety flags
        // used below.
        if (!TryBuildFirWithAutoStrength(
                reference,
                region,
                outputFreqs,
                origList,
                nTaps,
                sampleRateHz,
                delayTrusted,
                delaySource,
                allow2048TapProbe,
                safetyOptions?.LimiterMode ?? SafeFirCorrectionLimiter.Mode.OperatorSafe,
                safetyOptions,
                out var attempt,
                out error))
        {
            return false;
        }

        var coeffs = attempt.Coefficients;
        warnings.AddRange(attempt.Warnings);
        // Overwrites every predicted entry with the phase expected at the strength that was
        // actually chosen, so the plan describes the selected FIR and not the full-strength curve.
        ApplyDesignedPredictedPhase(reference, region, attempt.StrengthUsed, outputFreqs, origList, predicted);
        // Correction is recomputed as predicted minus original wherever both are finite. Other
        // entries keep their earlier value.
        for (var i = 0; i < outputFreqs.Length; i++)
        {
            if (double.IsFinite(origList[i]) && double.IsFinite(predicted[i]))
            {
                correction[i] = predicted[i] - origList[i];
            }
        }

        // Removes 360° steps between adjacent in-band correction points so the stored correction
        // curve is continuous.
        UnwrapCorrectionInBand(outputFreqs, correction, region);

        // Measures before and after relative to the same baseline fit, so the two figures can be
        // compared.
        var (phaseRmsBefore, phaseRmsAfter, improvementRms) = ComputeBandResidualRms(
            outputFreqs, origList, predicted, reference.Baseline, region);

        // A last gate on the chosen coefficients. The least-squares path rejects peaks above 1.0
        // itself, so this mainly guards the other result paths.
        if (attempt.PeakAfter > MaxCoefficientAbs + 1e-6)
        {
            error = "FIR coefficient exceeds ±1.0 after unity-gain normalization.";
            return false;
        }

        if (attempt.MaxCorrectionDegInRegion > MaxAllowedCorrectionDegInRegion)
        {
            warnings.Add(
                $"Large correction generated ({attempt.MaxCorrectionDegInRegion:0.0}°). Check delay/phase reference parity.");
        }

        // Half the filter length as delay. For example, 1024 taps at 48 kHz gives 512 / 48000 s,
        // about 10.67 ms.
        var latencyMs = nTaps / 2.0 / sampleRateHz * 1000.0;
        var trustLabel = delayTrusted
            ? $"Delay trusted ({delaySource})"
            : "Preview only — delay not trusted";
        if (!delayTrusted)
        {
            warnings.Add(
                "Preview only — delay not trusted. Run Auto Phase/Smart Lock or Manual Delay before export.");
        }

        // After normalization this only fires at 512 taps.
        if (nTaps <= 512 && region.LowHz < 400)
        {
            warnings.Add(
                "512 taps is short for low-frequency phase correction. Consider 2048/4096 taps.");
        }

        if (!attempt.MagnitudeSafe)
        {
            warnings.Add(
                "Phase correction is too strong for current taps. Use 1024/2048 taps or a narrower region for official export.");
        }

        // Picks a label for the plan in this order: lab chart flag, then fine view enabled, then
        // chart phase of matching length, else raw measurement phase.
        var phaseReferenceSource = safetyOptions?.UseChartPhaseReferenceForLabBuild == true
            ? "ChartDisplayPhase"
            :
            finePhaseViewState != null && finePhaseViewState.IsFineEnabled
                ? "FinePhaseResidual"
                : chartDisplayPhaseDegrees != null && chartDisplayPhaseDegrees.Count > 0 &&
                  chartDisplayPhaseDegrees.Count == outputFreqs.Length
                    ? "ChartDisplayPhase"
                    : "RawPhase";

        // The probe result is a suggestion only; a plan is still produced.
        if (attempt.TapsSuggestion != AutoFirTapsSuggestion.CurrentOk)
        {
            warnings.Add(
                $"Current {nTaps} taps may be insufficient for meaningful phase correction. " +
                $"Suggestion: {AutoFirSynthesisDiagnosticLogger.FormatTapsSuggestion(attempt.TapsSuggestion)}.");
        }

        // Requested bounds record what the caller asked for, and RegionLowHz/RegionHighHz the
        // clamped region. Limiter values fall back to the region bounds and then to the safety
        // report when no limiter ran.
        plan = new PhaseZeroFirPlan
        {
            SampleRateHz = sampleRateHz,
            Taps = nTaps,
            RegionLowHz = region.LowHz,
            RegionHighHz = region.HighHz,
            TargetPhaseDegrees = targetPhaseDegrees,
            DelayMsUsed = delayMs,
            DelayTrusted = delayTrusted,
            DelaySource = delaySource,
            FrequenciesHz = outputFreqs,
            OriginalPhaseDegrees = origList,
            PredictedPhaseDegrees = predicted,
            CorrectionPhaseDegrees = correction,
            FirCoefficients = coeffs,
            FirPeakBeforeNormalize = attempt.PeakBefore,
            FirPeakAfterNormalize = attempt.PeakAfter,
            LatencyMs = latencyMs,
            TrustLabel = trustLabel,
            Warnings = warnings,
            PhaseRmsBeforeDeg = phaseRmsBefore,
            PhaseRmsAfterDeg = phaseRmsAfter,
            ImprovementRmsDeg = improvementRms,
            Normalization = attempt.NormalizationDescription,
            CorrectionStrengthUsed = attempt.StrengthUsed,
            DesignMethod = attempt.DesignMethod,
            TapsSuggestion = attempt.TapsSuggestion,
            FirDesignDiagnostics = attempt.DesignResult,
            SynthesisCandidates = attempt.SynthesisCandidates,
            BaselineInterceptDeg = reference.Baseline.InterceptDeg,
            BaselineSlopeDegPerHz = reference.Baseline.SlopeDegPerHz,
            MeasuredResidualMaxAbsDeg = reference.Baseline.MaxAbsResidualDegInRegion,
            BaselinePointCount = reference.Baseline.PointCount,
            PhaseReferenceSource = phaseReferenceSource,
            StrengthTooLowForPhaseImprovement = attempt.StrengthTooLowForPhaseImprovement,
            MagnitudeSafe = attempt.MagnitudeSafe,
            OfficialExportAllowed = attempt.OfficialExportAllowed,
            LabPreviewAllowed = attempt.LabPreviewAllowed,
            MagnitudeSafety = attempt.SafetyReport,
            RequestedRegionLowHz = requestedLowHz,
            RequestedRegionHighHz = requestedHighHz,
            CorrectionBandStartHz = limiter?.CorrectionBandStartHz ?? region.LowHz,
            CorrectionBandEndHz = limiter?.CorrectionBandEndHz ?? region.HighHz,
            MaxBoostDbApplied = limiter?.MaxBoostDbApplied ?? attempt.SafetyReport?.MaxBoostDbInRegion ?? double.NaN,
            MaxCutDbApplied = limiter?.MaxCutDbApplied ?? attempt.SafetyReport?.MaxCutDbInRegion ?? double.NaN,
            LimiterApplied = limiter?.LimiterApplied ?? false,
            LimiterReasons = limiter?.LimiterReasons ?? Array.Empty<string>(),
            SafeBandSummaryLine = bandSummaryLine,
        };

        return true;
    }

    /// <summary>Analysis probe: when 512-tap ceiling leaves no candidate, retry at 1024 and keep it if meaningful.</summary>
    public static bool TryBuildWithTapPreference(
        SweepMeasurementResult? result,
        double regionLowHz,
        double regionHighHz,
        int taps,
        double sampleRateHz,
        double delayMs,
        bool delayTrusted,
        string delaySource,
        double targetPhaseDegrees,
        IReadOnlyList<double>? displayFrequenciesHz,
        IReadOnlyList<double>? chartDisplayPhaseDegrees,
        bool chartPhaseUnwrap,
        double chartSmoothingHalfWidthOct,
        out PhaseZeroFirPlan? plan,
        out string error,
        bool allow2048TapProbe = false,
        FinePhaseViewState? finePhaseViewState = null,
        PhaseZeroFirBuildSafetyOptions? safetyOptions = null)
    {
        // Any failure of the first build is returned unchanged; the 1024 retry only runs after a
        // successful build.
        if (!TryBuild(
                result,
                regionLowHz,
                regionHighHz,
                taps,
                sampleRateHz,
                delayMs,
                delayTrusted,
                delaySource,
                targetPhaseDegrees,
                displayFrequenciesHz,
                chartDisplayPhaseDegrees,
                chartPhaseUnwrap,
                chartSmoothingHalfWidthOct,
                out plan,
                out error,
                allow2048TapProbe,
                finePhaseViewState,
                safetyOptions))
        {
            return false;
        }

        // Uses the raw taps argument: only requests of 512 or fewer, which TryBuild turns into
        // 512, are probed further.
        if (taps > 512 || plan == null)
        {
            return true;
        }

        // Percent drop in band RMS. For example, 40° before and 30° after gives 25%. A near-zero
        // before-RMS gives 0 so the division cannot blow up.
        var rmsGainPct = plan.PhaseRmsBeforeDeg > 1e-6
            ? (plan.PhaseRmsBeforeDeg - plan.PhaseRmsAfterDeg) / plan.PhaseRmsBeforeDeg * 100.0
            : 0.0;
        var effect512 = ExportedFirEffectAnalyzer.AnalyzeFromPlan(plan, rmsGainPct);
        // A 512-tap plan that already does real correction is kept.
        if (!FirVerifyStrongerRebuildPolicy.IsLatencyTestOrNearIdentity(effect512))
        {
            return true;
        }

        // A failed 1024 retry is ignored and the 512-tap plan stands; its error is discarded.
        if (!TryBuild(
                result,
                regionLowHz,
                regionHighHz,
                1024,
                sampleRateHz,
                delayMs,
                delayTrusted,
                delaySource,
                targetPhaseDegrees,
                displayFrequenciesHz,
                chartDisplayPhaseDegrees,
                chartPhaseUnwrap,
                chartSmoothingHalfWidthOct,
                out var plan1024,
                out _,
                allow2048TapProbe,
                finePhaseViewState,
                safetyOptions) || plan1024 == null)
        {
            return true;
        }

        var rmsGain1024 = plan1024.PhaseRmsBeforeDeg > 1e-6
            ? (plan1024.PhaseRmsBeforeDeg - plan1024.PhaseRmsAfterDeg) / plan1024.PhaseRmsBeforeDeg * 100.0
            : 0.0;
        // The 1024-tap plan replaces the 512-tap one only if its effect counts as meaningful for
        // phase export.
        if (!FirVerifyStrongerRebuildPolicy.IsMeaningfulForPhaseExport(
                ExportedFirEffectAnalyzer.AnalyzeFromPlan(plan1024, rmsGain1024)))
        {
            return true;
        }

        plan = plan1024;
        return true;
    }

    /// <summary>
    /// Maps any tap request onto 512, 1024, 2048 or 4096. Values of 0 or below become 512.
    /// </summary>
    internal static int NormalizeTapCount(int taps)
    {
        return taps <= 512 ? 512 : taps <= 1024 ? 1024 : taps <= 2048 ? 2048 : 4096;
    }

    /// <summary>
    /// Tries every allowed strength with the least-squares designer, scores each success and keeps
    /// the best. If none qualifies, it falls back first to an already-flat identity and then to the
    /// weak all-pass fallback, unless the caller forbids latency-only output. Each failing attempt
    /// overwrites error, so the last failure's text can come through.
    /// </summary>
    private static bool TryBuildFirWithAutoStrength(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        int nTaps,
        double sampleRate,
        bool delayTrusted,
        string delaySource,
        bool allow2048TapProbe,
        SafeFirCorrectionLimiter.Mode limiterMode,
        PhaseZeroFirBuildSafetyOptions? safetyOptions,
        out BuildResult? result,
        out string error)
    {
        result = null;
        error = string.Empty;
        var evaluations = new List<StrengthCandidateEvaluation>();

        // Failed designs are skipped. Their error stays in error only until a later attempt resets
        // it.
        foreach (var strength in ResolveStrengthCandidates(delayTrusted, delaySource, safetyOptions))
        {
            if (!TryBuildSingleAttempt(
                    reference, region, strength, nTaps, sampleRate, false, limiterMode, out var attempt, out error,
                    out var rejectHint))
            {
                continue;
            }

            // Predicted band metrics come from the reference residual and strength alone, not from
            // the designed coefficients.
            var metrics = EvaluateCandidatePhaseMetrics(
                reference, region, outputFreqs, originalDeg, attempt.StrengthUsed);
            // A build without design diagnostics cannot be ranked, so it gets negative infinity
            // and SelectBestScoredCandidate drops it.
            var score = attempt.DesignResult == null
                ? double.NegativeInfinity
                : PhaseOnlyFirLeastSquaresDesigner.ScoreCandidate(
                    attempt.DesignResult, metrics, attempt.CoefficientLimitScaled);
            // An empty string marks acceptance. Otherwise a reason is chosen from rejectHint or
            // the first check that fails in BuildCandidateRejectReason.
            var designReject = attempt.DesignResult?.HasMeaningfulPhaseCorrection == true
                               && PhaseFirResidualPreviewHelper.MeetsPhaseImprovementForAutoFir(metrics)
                               && !PhaseFirResidualPreviewHelper.IsFailedForStrengthSelection(metrics)
                ? string.Empty
                : BuildCandidateRejectReason(attempt, metrics, rejectHint);

            evaluations.Add(new StrengthCandidateEvaluation(attempt, metrics, score, designReject));
        }

        // The tap-count suggestion is probed whatever the outcome, so every result path below can
        // report it.
        var tapsSuggestion = PhaseOnlyFirTapSuggestionProbe.Probe(
            reference, region, outputFreqs, originalDeg, nTaps, sampleRate, delayTrusted, delaySource,
            allow2048TapProbe);
        var synthesisCandidates = BuildCandidateLogs(evaluations, nTaps);
        var best = SelectBestScoredCandidate(evaluations);
        if (best != null)
        {
            // Only the least-squares winner is marked as not too weak for phase improvement.
            result = best.Build with
            {
                TapsSuggestion = tapsSuggestion,
                StrengthTooLowForPhaseImprovement = false,
                SynthesisCandidates = synthesisCandidates,
            };
            return true;
        }

        if (IsAlreadyFlatForIdentityExport(reference))
        {
            // Even an identity impulse counts as latency-only output, so callers that forbid it
            // get an error here.
            if (safetyOptions?.DisallowLatencyOnlyFallback == true)
            {
                error = "FIR phase correction not generated — would export latency-only FIR.";
                return false;
            }

            result = BuildAlreadyFlatIdentityResult(nTaps, sampleRate, region, tapsSuggestion) with
            {
                SynthesisCandidates = synthesisCandidates,
            };
            return true;
        }

        if (safetyOptions?.DisallowLatencyOnlyFallback == true)
        {
            error = "No meaningful phase correction candidate for selected region.";
            return false;
        }

        // Strengths are tried from 0.08 down. Headroom scaling is allowed here, so an over-peak
        // result is scaled instead of rejected.
        foreach (var strength in LatencyFallbackStrengthCandidates)
        {
            if (TryBuildLegacyAllPassAttempt(
                    reference, region, strength, nTaps, sampleRate, true, limiterMode, out var latencyAttempt,
                    out error))
            {
                // Marked as too weak for phase improvement; the all-pass builder already sets
                // OfficialExportAllowed to false.
                result = latencyAttempt with
                {
                    TapsSuggestion = tapsSuggestion,
                    StrengthTooLowForPhaseImprovement = true,
                    SynthesisCandidates = synthesisCandidates,
                };
                return true;
            }
        }

        error = string.IsNullOrWhiteSpace(error)
            ? "No meaningful phase-only FIR candidate passed safety gates."
            : error;
        return false;
    }

    /// <summary>
    /// Returns the first reason that applies, in a fixed order: design hint, missing design,
    /// magnitude, meaningfulness, identity difference under 5°, improvement threshold, worse phase,
    /// coefficient scaling. If none applies it returns a generic score rejection.
    /// </summary>
    private static string BuildCandidateRejectReason(
        BuildResult attempt,
        PhaseFirResidualPreviewHelper.ResidualBandMetrics metrics,
        string designReject)
    {
        if (!string.IsNullOrWhiteSpace(designReject))
        {
            return designReject;
        }

        var design = attempt.DesignResult;
        if (design == null)
        {
            return "Design failed.";
        }

        if (!design.MagnitudeSafe)
        {
            return "Magnitude not safe.";
        }

        if (!design.HasMeaningfulPhaseCorrection)
        {
            return "Not meaningful vs Identity.";
        }

        if (design.PhaseDiffVsIdentityRmsDeg < 5.0)
        {
            return "Phase diff vs Identity too small.";
        }

        if (!PhaseFirResidualPreviewHelper.MeetsPhaseImprovementForAutoFir(metrics))
        {
            return "Predicted improvement below threshold.";
        }

        if (PhaseFirResidualPreviewHelper.IsFailedForStrengthSelection(metrics))
        {
            return "Predicted phase worse than measured.";
        }

        if (attempt.CoefficientLimitScaled)
        {
            return "Coefficient headroom scale required.";
        }

        return "Rejected by score.";
    }

    /// <summary>
    /// Keeps only unrejected, scored, meaningful, magnitude-safe and unscaled candidates with no
    /// treble-bypass warning. It takes the highest score, and on a tie the higher strength, so
    /// equal scores at 0.75 and 0.5 pick 0.75. It returns null when nothing qualifies.
    /// </summary>
    private static StrengthCandidateEvaluation? SelectBestScoredCandidate(
        IReadOnlyList<StrengthCandidateEvaluation> evaluations)
    {
        return evaluations
            .Where(e => string.IsNullOrWhiteSpace(e.RejectReason)
                        && e.Score > double.NegativeInfinity
                        && e.Build.DesignResult?.HasMeaningfulPhaseCorrection == true
                        && e.Build.MagnitudeSafe
                        && !e.Build.CoefficientLimitScaled
                        && !HasTrebleBypassLossOnReport(e.Build.SafetyReport))
            .OrderByDescending(e => e.Score)
            .ThenByDescending(e => e.Build.StrengthUsed)
            .FirstOrDefault();
    }

    /// <summary>
    /// Treats the region as already flat when the baseline residual peaks at 30° or less and the
    /// fit used at least two points.
    /// </summary>
    private static bool IsAlreadyFlatForIdentityExport(
        PhaseZeroFirPhaseReference.PreparedReference reference)
    {
        return reference.Baseline.MaxAbsResidualDegInRegion <= 30.0
               && reference.Baseline.PointCount >= 2;
    }

    /// <summary>
    /// Builds a pass-through FIR: a centered unit impulse moved into causal layout. Strength and
    /// peaks are reported as 1.0 and correction as 0° without measuring the coefficients. Export
    /// permission follows the magnitude safety analysis, and lab preview is always allowed.
    /// </summary>
    private static BuildResult BuildAlreadyFlatIdentityResult(
        int nTaps,
        double sampleRate,
        PhaseRegionBounds region,
        AutoFirTapsSuggestion tapsSuggestion)
    {
        var impulse = FirDalvevoTapLayout.BuildCenteredIdentityImpulse(nTaps);
        var coeffs = FirDalvevoTapLayout.ToCausalLayout(impulse);
        var safety = FirMagnitudeSafetyAnalyzer.Analyze(coeffs, sampleRate, region.LowHz, region.HighHz);
        var (normLow, normHigh) =
            FirFrequencyResponse.ResolveNormalizationBand(region.LowHz, region.HighHz);
        return new BuildResult(
            coeffs,
            1.0,
            1.0,
            1.0,
            0.0,
            $"DALVEVO-centered identity · already-flat phase · unity-gain {normLow:0}–{normHigh:0} Hz",
            safety.OfficialSafe,
            safety.OfficialSafe,
            true,
            safety,
            Array.Empty<string>(),
            false,
            false,
            "IterativeProjection",
            tapsSuggestion,
            null,
            Array.Empty<AutoFirSynthesisCandidateLog>());
    }

    /// <summary>
    /// One log row per evaluated strength, accepted or not. Ripple falls back from design
    /// diagnostics to the safety report, and the coefficient peak falls back to PeakAfter.
    /// </summary>
    private static IReadOnlyList<AutoFirSynthesisCandidateLog> BuildCandidateLogs(
        IReadOnlyList<StrengthCandidateEvaluation> evaluations,
        int taps)
    {
        return evaluations
            .Select(e => new AutoFirSynthesisCandidateLog(
                e.Build.StrengthUsed,
                taps,
                e.Build.MagnitudeSafe,
                e.Build.DesignResult?.HasMeaningfulPhaseCorrection ?? false,
                e.Build.DesignResult?.PhaseDiffVsIdentityRmsDeg ?? double.NaN,
                e.Metrics.ImprovementPercent,
                e.Build.DesignResult?.RegionMagnitudeRippleDb
                ?? e.Build.SafetyReport?.RipplePeakToPeakDbInRegion
                ?? double.NaN,
                e.Build.DesignResult?.TrebleBypassMinDb ?? double.NaN,
                e.Build.DesignResult?.MaxAbsCoefficient ?? e.Build.PeakAfter,
                e.Score,
                e.RejectReason))
            .ToList();
    }

    /// <summary>
    /// Chooses the phase curve the FIR will correct, in priority order. The fine residual comes
    /// first when enabled, matching the output grid and not overridden by the lab chart flag. Next
    /// is chart display phase of matching length, then the measurement resampled onto the output
    /// grid. It returns null with an error only when the measurement path yields no phase.
    /// </summary>
    private static PhaseZeroFirPhaseReference.PreparedReference? BuildPhaseReference(
        SweepMeasurementResult result,
        double[] outputFreqs,
        PhaseRegionBounds region,
        double delayMs,
        bool delayTrusted,
        IReadOnlyList<double>? chartDisplayPhaseDegrees,
        bool chartPhaseUnwrap,
        double chartSmoothingHalfWidthOct,
        FinePhaseViewState? finePhaseViewState,
        out string error,
        PhaseZeroFirBuildSafetyOptions? safetyOptions = null)
    {
        error = string.Empty;

        if (finePhaseViewState is { IsFineEnabled: true } fine
            && fine.FrequenciesHz.Length == outputFreqs.Length
            && fine.ResidualPhaseDegrees.Length == outputFreqs.Length
            && safetyOptions?.UseChartPhaseReferenceForLabBuild != true)
        {
            return PhaseZeroFirPhaseReference.PrepareFromFineResidual(fine, region);
        }

        if (chartDisplayPhaseDegrees != null
            && chartDisplayPhaseDegrees.Count > 0
            && chartDisplayPhaseDegrees.Count == outputFreqs.Length)
        {
            // Works on a copy so that the unwrap repair below never changes the caller's chart
            // array.
            var chartDeg = chartDisplayPhaseDegrees is double[] chartArray
                ? (double[])chartArray.Clone()
                : chartDisplayPhaseDegrees.ToArray();
            var buildUnwrapJump =
                PhaseChartRegionUnwrapHelper.DetectUnwrapJumpInRegion(outputFreqs, chartDeg, region);
            // Repair is only tried for strong lab correction and only when a jump was found. The
            // jump flag is then re-detected so the log shows the state after repair.
            if (safetyOptions?.StrongLabPhaseCorrection == true && buildUnwrapJump
                && PhaseChartRegionUnwrapHelper.TryRepairRegionCenteredUnwrap(
                    outputFreqs, chartDeg, region, out var repaired))
            {
                chartDeg = repaired;
                buildUnwrapJump = PhaseChartRegionUnwrapHelper.DetectUnwrapJumpInRegion(
                    outputFreqs, chartDeg, region);
                ZenveTecDiag.Log(
                    $"[PhaseBuildInput] strongLab region-centered unwrap repair applied");
            }

            var chartReference = PhaseZeroFirPhaseReference.PrepareFromChartPhase(
                outputFreqs,
                chartDeg,
                region,
                delayMs,
                delayTrusted);
            PhaseBuildDiagnosticLogger.LogPhaseBuildInput(
                region,
                chartReference.Baseline.MaxAbsResidualDegInRegion,
                buildUnwrapJump,
                chartReference.Baseline.MaxAbsResidualDegInRegion);

            // Outside lab chart mode the chart reference is always used. In lab mode it is used
            // only while its residual stays within 120°; otherwise control falls through to the
            // measurement reference.
            if (safetyOptions?.UseChartPhaseReferenceForLabBuild != true
                || chartReference.Baseline.MaxAbsResidualDegInRegion <= MaxAllowedCorrectionDegInRegion)
            {
                return chartReference;
            }

            ZenveTecDiag.Log(
                "[AutoFIR] Lab chart reference residual too large — rebuilding phase reference from measurement TF.");
        }

        var measurementReference = PhaseZeroFirPhaseReference.PrepareFromMeasurement(
            result.PhaseRadians,
            result.FrequenciesHz,
            outputFreqs,
            region,
            delayMs,
            delayTrusted,
            chartPhaseUnwrap,
            chartSmoothingHalfWidthOct,
            "AutoFIR");

        if (measurementReference.DisplayPhaseDegrees.Length == 0)
        {
            error = "Cannot build chart-equivalent phase reference for Auto FIR.";
            return null;
        }

        return measurementReference;
    }

    /// <summary>
    /// Writes one diagnostic line with the delay, baseline slope, peak residual and the first three
    /// in-region points, formatted with invariant culture so decimal separators do not depend on
    /// locale.
    /// </summary>
    private static void LogPhaseReferenceDebug(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region)
    {
        var message = new System.Text.StringBuilder();
        message.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"[AutoFIR] delayMs={reference.DelayMsUsed:0.###} trusted={reference.DelayTrusted}");
        message.Append(System.Globalization.CultureInfo.InvariantCulture,
            $" baselineSlope={reference.Baseline.SlopeDegPerHz:0.####}°/Hz");
        message.Append(System.Globalization.CultureInfo.InvariantCulture,
            $" regionResidualMax={reference.Baseline.MaxAbsResidualDegInRegion:0.0}°");

        var logged = 0;
        for (var i = 0; i < reference.DisplayFrequenciesHz.Length && logged < 3; i++)
        {
            var hz = reference.DisplayFrequenciesHz[i];
            if (hz < region.LowHz || hz > region.HighHz)
            {
                continue;
            }

            var disp = reference.DisplayPhaseDegrees[i];
            var residual = PhaseZeroFirPhaseReference.ResidualDegAt(reference.Baseline, hz, disp);
            message.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" f={hz:0} display={disp:0.0}° residual={residual:0.0}°");
            logged++;
        }

        ZenveTecDiag.Log(message.ToString());
    }

    /// <summary>
    /// Trusted delays and Manual/Smart sources get all seven strengths; other untrusted delays get
    /// only 0.15 and 0.10. Strong lab mode then keeps strengths of 0.25 and above, so an untrusted
    /// non-Manual/Smart delay in strong lab mode leaves no candidates.
    /// </summary>
    private static IEnumerable<double> ResolveStrengthCandidates(
        bool delayTrusted,
        string delaySource,
        PhaseZeroFirBuildSafetyOptions? safetyOptions)
    {
        IEnumerable<double> candidates = delayTrusted || AllowsStrongCorrectionDespiteUntrustedGate(delaySource)
            ? StrengthCandidates
            : StrengthCandidates.Where(s => s <= 0.15);

        if (safetyOptions?.StrongLabPhaseCorrection == true)
        {
            return candidates.Where(s => s >= 0.25);
        }

        return candidates;
    }

    /// <summary>
    /// True when the delay source is "Manual" or "Smart", compared case-insensitively.
    /// </summary>
    private static bool AllowsStrongCorrectionDespiteUntrustedGate(string delaySource)
    {
        return delaySource.Equals("Manual", StringComparison.OrdinalIgnoreCase)
               || delaySource.Equals("Smart", StringComparison.OrdinalIgnoreCase)
               || delaySource.Equals("Manual", StringComparison.OrdinalIgnoreCase)
               || delaySource.Equals("Smart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detects treble loss by a case-insensitive substring match on the safety report's warning
    /// texts.
    /// </summary>
    private static bool HasTrebleBypassLossOnReport(FirMagnitudeSafetyReport report)
    {
        return report.Warnings.Any(w =>
            w.Contains("Treble bypass", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Predicts the phase at the given strength into a fresh array and scores it with the same
    /// baseline and region used for the final plan.
    /// </summary>
    private static PhaseFirResidualPreviewHelper.ResidualBandMetrics EvaluateCandidatePhaseMetrics(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        double strength)
    {
        var predicted = new double[outputFreqs.Count];
        ApplyDesignedPredictedPhase(reference, region, strength, outputFreqs, originalDeg, predicted);
        return PhaseFirResidualPreviewHelper.ComputeBandMetrics(
            outputFreqs, originalDeg, predicted, reference.Baseline, region);
    }

    /// <summary>
    /// Designs one least-squares phase-only FIR at one strength and moves its centered taps to
    /// causal layout. It then enforces the coefficient limit, finite values and the limiter mode's
    /// boost/cut limits. rejectReason and error carry the same text on most failures; a design
    /// failure may leave both empty until the default message fills error.
    /// </summary>
    private static bool TryBuildSingleAttempt(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strength,
        int nTaps,
        double sampleRate,
        bool allowHeadroomScale,
        SafeFirCorrectionLimiter.Mode limiterMode,
        out BuildResult? result,
        out string error,
        out string rejectReason)
    {
        result = null;
        error = string.Empty;
        rejectReason = string.Empty;

        var design = PhaseOnlyFirLeastSquaresDesigner.TryDesign(
            reference,
            region,
            sampleRate,
            nTaps,
            strength);
        if (!design.Success)
        {
            rejectReason = design.FailureReason;
            error = string.IsNullOrWhiteSpace(design.FailureReason)
                ? "Phase-only FIR design failed."
                : design.FailureReason;
            return false;
        }

        var coeffs = FirDalvevoTapLayout.ToCausalLayout(design.TapsCentered);
        var peakBefore = FirFrequencyResponse.PeakAbs(coeffs);
        var peakScaled = false;
        // The auto-strength path passes false here, so any design peaking above 1.0 is rejected
        // rather than scaled. With scaling, a peak of 1.25 becomes a scale of 0.8.
        if (peakBefore > 1.0 + 1e-9)
        {
            if (!allowHeadroomScale)
            {
                rejectReason = "Coefficient exceeds ±1.0.";
                error = rejectReason;
                return false;
            }

            var scale = 1.0 / peakBefore;
            for (var i = 0; i < coeffs.Length; i++)
            {
                coeffs[i] *= scale;
            }

            peakScaled = true;
        }

        // Non-finite taps are caught only after the peak check, which looks at their absolute
        // values.
        var peakAfter = FirFrequencyResponse.PeakAbs(coeffs);
        foreach (var c in coeffs)
        {
            if (!double.IsFinite(c))
            {
                rejectReason = "FIR coefficient is NaN/Inf.";
                error = rejectReason;
                return false;
            }
        }

        // The normalization band is used only in the description text; no gain normalization is
        // applied on this path.
        var (normBandLow, normBandHigh) =
            FirFrequencyResponse.ResolveNormalizationBand(region.LowHz, region.HighHz);
        var safety = FirMagnitudeSafetyAnalyzer.Analyze(coeffs, sampleRate, region.LowHz, region.HighHz);
        if (SafeFirCorrectionLimiter.ExceedsModeLimits(safety, limiterMode))
        {
            rejectReason = limiterMode == SafeFirCorrectionLimiter.Mode.OperatorSafe
                ? "Correction exceeds operator safe boost/cut limits."
                : "Correction exceeds lab boost/cut limits.";
            error = rejectReason;
            return false;
        }

        var warnings = new List<string>(safety.Warnings);
        if (peakScaled)
        {
            warnings.Add("FIR coefficient exceeds ±1.0 after design; scaled to DALVEVO limit for preview export.");
        }

        // A rough peak estimate taken as twice the region RMS error. For example, 25° RMS gives
        // 50°, which TryBuild compares with the 120° warning limit.
        var maxCorrDeg = design.RegionPhaseErrorRmsDeg * 2.0;
        // Official export needs a safe magnitude report, no scaling and a peak of at most 1.0.
        var magnitudeSafe = safety.OfficialSafe && !peakScaled && peakAfter <= 1.0
                            && !SafeFirCorrectionLimiter.ExceedsModeLimits(safety, limiterMode);
        var normalization = $"DALVEVO-centered phase-only · {design.DesignMethod} · strength {strength:0.##} · unity-gain {normBandLow:0}–{normBandHigh:0} Hz";
        // MagnitudeSafe also needs the designer's own magnitude check, and a design without
        // meaningful correction is flagged as too weak.
        result = new BuildResult(
            coeffs,
            strength,
            peakBefore,
            peakAfter,
            maxCorrDeg,
            normalization,
            design.MagnitudeSafe && safety.OfficialSafe,
            magnitudeSafe,
            LabPreviewAllowed: true,
            safety,
            warnings,
            peakScaled,
            !design.HasMeaningfulPhaseCorrection,
            design.DesignMethod,
            AutoFirTapsSuggestion.CurrentOk,
            design,
            Array.Empty<AutoFirSynthesisCandidateLog>());
        return true;
    }

    /// <summary>
    /// Builds the all-pass latency fallback: a unit-magnitude spectrum with a scaled residual
    /// phase, inverse FFT, and the first nTaps real samples. These are normalized to unity gain in
    /// the region band and scaled if the peak still exceeds 1.0. The result is never allowed for
    /// official export.
    /// </summary>
    private static bool TryBuildLegacyAllPassAttempt(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strength,
        int nTaps,
        double sampleRate,
        bool allowHeadroomScale,
        SafeFirCorrectionLimiter.Mode limiterMode,
        out BuildResult? result,
        out string error)
    {
        result = null;
        error = string.Empty;
        // The FFT holds at least twice the taps and at least 512 bins: 512 taps give 1024 points,
        // and 1024 taps give 2048.
        var nFft = NextPow2(Math.Max(nTaps * 2, 512));
        var phaseSpec = BuildAllPassPhaseCorrectionSpectrum(
            reference, region, strength, sampleRate, nFft, out var maxCorrDeg);

        // With Matlab options the inverse transform includes the 1/N scaling, so a flat unit
        // spectrum comes back as a unit impulse at index 0.
        Fourier.Inverse(phaseSpec, FourierOptions.Matlab);
        var coeffs = new double[nTaps];
        // Takes only the first nTaps samples of the nFft-point response.
        for (var n = 0; n < nTaps; n++)
        {
            var v = phaseSpec[n].Real;
            if (!double.IsFinite(v))
            {
                error = "FIR IFFT produced non-finite coefficient.";
                return false;
            }

            coeffs[n] = v;
        }

        var peakBeforeNorm = FirFrequencyResponse.PeakAbs(coeffs);
        var (normBandLow, normBandHigh) =
            FirFrequencyResponse.ResolveNormalizationBand(region.LowHz, region.HighHz);
        // Normalization can raise coefficients, so the peak is measured both before and after it.
        if (!FirFrequencyResponse.TryApplyUnityGainNormalization(
                coeffs, sampleRate, normBandLow, normBandHigh, out _, out error))
        {
            return false;
        }

        var peakAfterNorm = FirFrequencyResponse.PeakAbs(coeffs);
        var peakScaled = false;
        // The caller passes true, so an over-peak result is scaled down: a peak of 1.6 gives a
        // scale of 0.625.
        if (peakAfterNorm > 1.0 + 1e-9)
        {
            if (!allowHeadroomScale)
            {
                error = "FIR coefficient exceeds ±1.0 after unity-gain normalization.";
                return false;
            }

            var scale = 1.0 / peakAfterNorm;
            for (var i = 0; i < coeffs.Length; i++)
            {
                coeffs[i] *= scale;
            }

            peakScaled = true;
        }

        var peakAfter = FirFrequencyResponse.PeakAbs(coeffs);
        if (peakAfter > MaxCoefficientAbs + 1e-9)
        {
            error = "FIR coefficient exceeds ±1.0 after unity-gain normalization.";
            return false;
        }

        foreach (var c in coeffs)
        {
            if (!double.IsFinite(c))
            {
                error = "FIR coefficient is NaN/Inf.";
                return false;
            }
        }

        var safety = FirMagnitudeSafetyAnalyzer.Analyze(coeffs, sampleRate, region.LowHz, region.HighHz);
        var legacyWarnings = new List<string>(safety.Warnings);
        if (peakScaled)
        {
            legacyWarnings.Add(
                "FIR coefficient exceeds ±1.0 after unity-gain normalization; scaled to DALVEVO limit for latency test export.");
        }

        result = new BuildResult(
            coeffs,
            strength,
            peakBeforeNorm,
            peakAfter,
            maxCorrDeg,
            $"legacy all-pass latency fallback · strength {strength:0.##}",
            safety.OfficialSafe,
            false,
            true,
            safety,
            legacyWarnings,
            peakScaled,
            true,
            "LegacyAllPass",
            AutoFirTapsSuggestion.CurrentOk,
            null,
            Array.Empty<AutoFirSynthesisCandidateLog>());
        return true;
    }

    /// <summary>
    /// Gives the predicted-phase calculation to other code in the assembly without changing its
    /// behaviour.
    /// </summary>
    internal static void ApplyDesignedPredictedPhasePublic(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strengthUsed,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        double[] predictedDeg)
    {
        ApplyDesignedPredictedPhase(reference, region, strengthUsed, outputFreqs, originalDeg, predictedDeg);
    }

    /// <summary>
    /// Writes the phase expected after correcting at strengthUsed, as the baseline plus the reduced
    /// residual. For example, a 40° residual at strength 0.5 and fade 1 keeps 20°. Points with no
    /// usable frequency or phase become NaN.
    /// </summary>
    private static void ApplyDesignedPredictedPhase(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strengthUsed,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        double[] predictedDeg)
    {
        for (var i = 0; i < outputFreqs.Count && i < predictedDeg.Length; i++)
        {
            var f = outputFreqs[i];
            if (!double.IsFinite(f) || i >= originalDeg.Count || !double.IsFinite(originalDeg[i]))
            {
                predictedDeg[i] = double.NaN;
                continue;
            }

            var origDeg = originalDeg[i];
            var tFade = PhaseFirCorrectionBuilder.CosineBandFadeWeight(f, region.LowHz, region.HighHz);
            var residualDeg = PhaseZeroFirPhaseReference.ResidualDegAt(reference.Baseline, f, origDeg);
            var correctionDeg = tFade > 0
                ? -strengthUsed * residualDeg * tFade
                : 0.0;
            var residualAfter = residualDeg + correctionDeg;
            // Rebuilt from the baseline instead of adding to the original value, so the output is
            // expressed on the reference's baseline.
            predictedDeg[i] = PhaseZeroFirPhaseReference.BaselineDegAt(reference.Baseline, f) + residualAfter;
        }
    }

    /// <summary>
    /// Shifts in-band correction values by ±360° where a step between neighbours exceeds 180°. For
    /// example, 170° followed by -175° is a step of -345°, so the second value becomes 185°. Each
    /// step is compared with the already-adjusted previous value.
    /// </summary>
    private static void UnwrapCorrectionInBand(
        IReadOnlyList<double> freqs,
        double[] correctionDeg,
        PhaseRegionBounds region)
    {
        // With fewer than two points there is no step to check.
        if (correctionDeg.Length < 2)
        {
            return;
        }

        var inBand = new bool[correctionDeg.Length];
        for (var i = 0; i < freqs.Count; i++)
        {
            var f = freqs[i];
            inBand[i] = double.IsFinite(f) && f >= region.LowHz && f <= region.HighHz;
        }

        // Reset whenever the band is left. The first in-band pair after entering only sets the
        // flag, and wrapping starts from the next pair.
        var anyInBand = false;
        for (var i = 1; i < correctionDeg.Length; i++)
        {
            if (!inBand[i] || !inBand[i - 1])
            {
                if (!inBand[i])
                {
                    anyInBand = false;
                }

                continue;
            }

            if (!anyInBand)
            {
                anyInBand = true;
                continue;
            }

            var d = correctionDeg[i] - correctionDeg[i - 1];
            if (d > 180.0)
            {
                correctionDeg[i] -= 360.0;
            }
            else if (d < -180.0)
            {
                correctionDeg[i] += 360.0;
            }
        }
    }

    /// <summary>
    /// Returns RMS absolute residuals against the baseline before and after, over finite in-region
    /// points, plus an improvement of sqrt(before² - after²), floored at 0. For example, 30° and
    /// 18° give 24°. An empty side gives NaN, which carries into the improvement.
    /// </summary>
    private static (double Before, double After, double Improvement) ComputeBandResidualRms(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> beforeDeg,
        IReadOnlyList<double> afterDeg,
        PhaseZeroFirPhaseReference.BaselineFit baseline,
        PhaseRegionBounds region)
    {
        var resBefore = new List<double>();
        var resAfter = new List<double>();
        for (var i = 0; i < freqs.Count; i++)
        {
            var hz = freqs[i];
            if (!double.IsFinite(hz) || hz < region.LowHz || hz > region.HighHz)
            {
                continue;
            }

            if (i < beforeDeg.Count && double.IsFinite(beforeDeg[i]))
            {
                resBefore.Add(Math.Abs(
                    PhaseZeroFirPhaseReference.ResidualDegAt(baseline, hz, beforeDeg[i])));
            }

            if (i < afterDeg.Count && double.IsFinite(afterDeg[i]))
            {
                resAfter.Add(Math.Abs(
                    PhaseZeroFirPhaseReference.ResidualDegAt(baseline, hz, afterDeg[i])));
            }
        }

        var rmsBefore = Rms(resBefore);
        var rmsAfter = Rms(resAfter);
        var improvement = Math.Sqrt(Math.Max(0, rmsBefore * rmsBefore - rmsAfter * rmsAfter));
        return (rmsBefore, rmsAfter, improvement);
    }

    /// <summary>
    /// Needs at least two points, strictly increasing and all finite.
    /// </summary>
    private static bool IsAscendingFinite(IReadOnlyList<double> freqs)
    {
        if (freqs.Count < 2)
        {
            return false;
        }

        for (var i = 1; i < freqs.Count; i++)
        {
            if (!double.IsFinite(freqs[i]) || freqs[i] <= freqs[i - 1])
            {
                return false;
            }
        }

        // Comparisons with NaN are false, so a NaN at index 0 would get through the loop; it is
        // checked here.
        return double.IsFinite(freqs[0]);
    }

    /// <summary>
    /// Returns NaN for an empty list, so an empty band shows up as NaN rather than a false 0°.
    /// </summary>
    private static double Rms(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return double.NaN;
        }

        var sum = 0.0;
        foreach (var v in values)
        {
            sum += v * v;
        }

        return Math.Sqrt(sum / values.Count);
    }

    /// <summary>
    /// Starts from a flat unit spectrum and, for each bin strictly between DC and Nyquist, sets a
    /// unit phasor of -strength times the faded residual. The conjugate goes in the mirrored bin so
    /// the inverse FFT is real. DC, Nyquist and bins with a correction below 1e-15 rad stay at 1
    /// and do not count toward the returned maximum.
    /// </summary>
    internal static Complex[] BuildAllPassPhaseCorrectionSpectrum(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strength,
        double sampleRate,
        int nFft,
        out double maxCorrectionDegInRegion)
    {
        var spec = new Complex[nFft];
        for (var n = 0; n < nFft; n++)
        {
            spec[n] = Complex.One;
        }

        maxCorrectionDegInRegion = 0.0;
        var halfN = nFft / 2;
        for (var k = 1; k < halfN; k++)
        {
            // Bin centre frequency. For example, bin 10 of 2048 at 48 kHz is 234.375 Hz.
            var f = k * sampleRate / nFft;
            var tFade = PhaseFirCorrectionBuilder.CosineBandFadeWeight(f, region.LowHz, region.HighHz);
            var residualRad = PhaseZeroFirPhaseReference.ResidualRadAtFrequency(reference, f, region, tFade);
            var correctionPhase = -strength * residualRad;
            if (Math.Abs(correctionPhase) < 1e-15)
            {
                continue;
            }

            maxCorrectionDegInRegion = Math.Max(
                maxCorrectionDegInRegion,
                Math.Abs(correctionPhase * (180.0 / Math.PI)));
            spec[k] = Complex.FromPolarCoordinates(1.0, correctionPhase);
            spec[nFft - k] = Complex.Conjugate(spec[k]);
        }

        return spec;
    }

    /// <summary>
    /// Smallest power of two not below n: 512 stays 512, 600 becomes 1024, and 1 or less gives 1.
    /// </summary>
    private static int NextPow2(int n)
    {
        var p = 1;
        while (p < n)
        {
            p <<= 1;
        }

        return p;
    }
}
