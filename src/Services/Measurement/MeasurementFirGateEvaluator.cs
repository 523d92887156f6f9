/*
 * Decides whether a sweep measurement may be used for FIR correction, and returns a tier of Fail,
 * LabPass or OfficialPass. Evaluate runs a fixed sequence of checks and returns at the first one
 * that fails: missing inputs, pre-deconvolution diagnostics, alignment correlation, clipping, bin
 * count, IR peak strength and confidence, REF capture validity, gate dynamics, HF coherence and
 * delay trust. Every failure goes through Fail, which fills in correlation and delay from the
 * metrics when the caller has none. Only after all of these pass do the level windows from
 * MeasurementLevelTrustHelper choose between an official pass and a lab pass.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>Ranh official (correlation / tier) — thống nhất cho bound và GlobalEQ apply.</summary>
public static class MeasurementFirGateEvaluator
{
    /// <summary>
    /// Minimum absolute alignment correlation. IsCapturedRefTfInvalid also uses it as the cutoff
    /// for REF vs generated-sweep correlation.
    /// </summary>
    public const double MinFailCorrelation = 0.7;

    public static GateResult Evaluate(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics metrics,
        SweepCorrelationDiagnostics diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust = MeasuredDelayLockTrust.None)
    {
        if (result == null)
        {
            return Fail("TF analysis did not produce a result.", metrics);
        }

        // The property pattern also rejects null diagnostics, so later code may read diagnostics
        // fields freely.
        if (diagnostics is not { Success: true })
        {
            return Fail("Correlation diagnostics unavailable.", metrics);
        }

        if (!ExternalTfMeasurementService.MeetsPreDeconvDiagnostics(diagnostics, out var preFail))
        {
            return Fail(preFail ?? "REF/MIC vs generated sweep pre-check failed.", metrics);
        }

        // This check comes after the diagnostics checks, so bad diagnostics are reported even when
        // metrics are also missing. Fail accepts null metrics.
        if (metrics == null)
        {
            return Fail("External TF metrics not recorded.", metrics);
        }

        var align = metrics.AlignmentCorrelationAtForcedDelay;
        // Uses the IR peak delay when it is finite and falls back to the result's total measured
        // delay when it is NaN or infinite.
        var delayMs = double.IsFinite(metrics.IrPeakDelayMs)
            ? metrics.IrPeakDelayMs
            : result.TotalMeasuredDelayMs;

        // A non-finite correlation fails here too, so every later check and GateResult sees a
        // finite value.
        if (!double.IsFinite(align) ||
            AlignmentCorrelationSemantics.Abs(align) < MinFailCorrelation)
        {
            return Fail(
                AlignmentCorrelationSemantics.FormatBelowThresholdMessage(align, MinFailCorrelation),
                metrics,
                align,
                delayMs);
        }

        if (IsClipping(diagnostics))
        {
            return Fail("REF or MIC clipping — reduce gain.", metrics, align, delayMs);
        }

        var bins = result.FrequenciesHz.Length;
        // The number of frequency points decides this: 31 points fail and 32 continue.
        if (bins < 32)
        {
            return Fail(string.Create(CultureInfo.InvariantCulture, $"TF valid points too low ({bins})."), metrics, align, delayMs);
        }

        if (result.DeconvolvedIrPeak < 1e-12)
        {
            return Fail("IR peak too weak after deconvolution.", metrics, align, delayMs);
        }

        // The label is compared without regard to case. Any other label, including null, passes.
        if (string.Equals(metrics.IrPeakConfidenceLabel, "Low", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("IR peak confidence low — delay/TF not clear enough.", metrics, align, delayMs);
        }

        if (IsCapturedRefTfInvalid(diagnostics, metrics, result))
        {
            return Fail(
                "Captured REF invalid / TF ref↔mic coherence low.",
                metrics,
                align,
                delayMs);
        }

        if (metrics.GateDynamicsSuspected)
        {
            return Fail(
                GateDynamicsDetector.WarningText,
                metrics,
                align,
                delayMs);
        }

        if (double.IsFinite(result.HfMagnitudeCoherenceMean) && result.HfMagnitudeCoherenceMean < 0.35)
        {
            return Fail(
                $"HF coherence low ({result.HfMagnitudeCoherenceMean.ToString("0.000", CultureInfo.InvariantCulture)}) in main band.",
                metrics,
                align,
                delayMs);
        }

        // A second correlation gate, whose message quotes 0.75. An operator-accepted or manual
        // delay lock skips it.
        if (!DelayTrustPolicy.IsDelayTrustedForTf(align) &&
            operatorDelayTrust is not (MeasuredDelayLockTrust.OperatorAcceptedBelowThreshold or MeasuredDelayLockTrust.Manual))
        {
            return Fail(
                AlignmentCorrelationSemantics.FormatBelowThresholdMessage(
                    align,
                    0.75),
                metrics,
                align,
                delayMs);
        }

        var officialOk = MeasurementLevelTrustHelper.IsLevelOfficialOk(
            diagnostics.RefPeakDbfs,
            diagnostics.RefRmsDbfs,
            diagnostics.MicPeakDbfs,
            diagnostics.MicRmsDbfs);
        var labOk = MeasurementLevelTrustHelper.IsLevelLabOk(
            diagnostics.RefPeakDbfs,
            diagnostics.RefRmsDbfs,
            diagnostics.MicPeakDbfs,
            diagnostics.MicRmsDbfs);

        // The lab window is wider than the official one. When lab levels fail, non-finite levels
        // get the "missing" message and finite out-of-range levels get the range message.
        if (!labOk)
        {
            if (!HasUsableRefMicSignal(diagnostics))
            {
                return Fail("REF or MIC level missing or too weak for Lab FIR.", metrics, align, delayMs);
            }

            return Fail(
                "REF or MIC level out of Lab usable range (-60 to -3 dBFS peak).",
                metrics,
                align,
                delayMs);
        }

        // The official window lies inside the lab window, so officialOk here means both windows
        // hold.
        if (officialOk)
        {
            return new GateResult(
                MeasurementFirGateTier.OfficialPass,
                null,
                null,
                align,
                delayMs);
        }

        // A lab pass carries its note in LabLevelWarning while FailureDetail stays null.
        var levelNote = "REF/MIC level warning — outside official trusted range (-45 to -6 dBFS peak).";

        return new GateResult(
            MeasurementFirGateTier.LabPass,
            null,
            levelNote,
            align,
            delayMs);
    }

    /// <summary>
    /// Reads only the delay and correlation from the gate, so it formats a message for any tier.
    /// </summary>
    public static string BuildLabPassStatusMessage(
        GateResult gate,
        MeasuredPolarityKind polarity = MeasuredPolarityKind.Unknown)
    {
        return AlignmentCorrelationSemantics.FormatLabPassStatusMessage(
            gate.DelayMs,
            gate.AlignmentCorrelation,
            polarity);
    }

    /// <summary>
    /// Any tier other than the two passes, including an undefined enum value, maps to Fail.
    /// </summary>
    public static ValidationStatusKind ToValidationStatus(MeasurementFirGateTier tier)
    {
        return tier switch
        {
            MeasurementFirGateTier.OfficialPass => ValidationStatusKind.Pass,
            MeasurementFirGateTier.LabPass => ValidationStatusKind.LabPass,
            _ => ValidationStatusKind.Fail
        };
    }

    /// <summary>
    /// Explicit values are kept. Missing ones are taken from metrics, so early failures such as a
    /// null result still report whatever correlation and delay the metrics hold.
    /// </summary>
    private static GateResult Fail(
        string detail,
        ExternalTfAnalysisMetrics metrics,
        double align = double.NaN,
        double? delayMs = null)
    {
        if (!double.IsFinite(align) && metrics != null)
        {
            align = metrics.AlignmentCorrelationAtForcedDelay;
        }

        if (delayMs == null && metrics != null && double.IsFinite(metrics.IrPeakDelayMs))
        {
            delayMs = metrics.IrPeakDelayMs;
        }

        return new GateResult(MeasurementFirGateTier.Fail, detail, null, align, delayMs);
    }

    /// <summary>
    /// Non-finite peaks never count as clipping.
    /// </summary>
    private static bool IsClipping(SweepCorrelationDiagnostics diagnostics)
    {
        return (double.IsFinite(diagnostics.RefPeakDbfs) && MeasurementLevelTrustHelper.IsClip(diagnostics.RefPeakDbfs)) ||
               (double.IsFinite(diagnostics.MicPeakDbfs) && MeasurementLevelTrustHelper.IsClip(diagnostics.MicPeakDbfs));
    }

    /// <summary>
    /// Checks only that the values are finite, not their range. It separates "missing" from "out of
    /// range" in Evaluate.
    /// </summary>
    private static bool HasUsableRefMicSignal(SweepCorrelationDiagnostics diagnostics)
    {
        return double.IsFinite(diagnostics.RefPeakDbfs) &&
               double.IsFinite(diagnostics.MicPeakDbfs) &&
               double.IsFinite(diagnostics.RefRmsDbfs) &&
               double.IsFinite(diagnostics.MicRmsDbfs);
    }

    /// <summary>
    /// True means the captured REF is invalid. Null correlations count as 0, and a null micCore
    /// never satisfies "is &gt;= 0.5". Example: with micCore 0.6, refCore 0.3 and refMicCorr 0.1,
    /// the first rule returns valid. With micCore 0.4, refMicCorr 0.1 and a generated metric of
    /// 0.1, neither rescue rule applies and the 0.15 rule returns invalid.
    /// </summary>
    private static bool IsCapturedRefTfInvalid(
        SweepCorrelationDiagnostics diagnostics,
        ExternalTfAnalysisMetrics metrics,
        SweepMeasurementResult result)
    {
        var refMicCorr = diagnostics.RefVsMicCorrelationAfterBestDelay ?? 0d;
        var generatedCorrMetric = AlignmentCorrelationSemantics.Abs(metrics.AlignmentCorrelationAtForcedDelay);
        var refCore = diagnostics.RefVsGeneratedSweepCorrelation ?? 0d;
        var micCore = diagnostics.MicVsGeneratedSweepCorrelation;

        if (micCore is >= 0.5 &&
            refCore < MinFailCorrelation &&
            refMicCorr >= 0.08)
        {
            return false;
        }

        if (refCore >= MinFailCorrelation && micCore is >= 0.5)
        {
            return false;
        }

        if (refMicCorr < 0.15 && generatedCorrMetric < 0.15)
        {
            return true;
        }

        if (refMicCorr < 0.05 && generatedCorrMetric < 0.05)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// FailureDetail is set only by Fail, and LabLevelWarning only for LabPass.
    /// </summary>
    public sealed record GateResult(
        MeasurementFirGateTier Tier,
        string? FailureDetail,
        string? LabLevelWarning,
        double AlignmentCorrelation,
        double? DelayMs);
}
