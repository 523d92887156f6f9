/*
 * Decides whether a sweep measurement's measured delay may be inserted as a trusted value, only
 * through a technician's Force Lab insert, or not at all, and builds the status lines shown for
 * each choice. Evaluate routes electronic loopback measurements to their own path. Other
 * measurements first pass a series of capture checks. The absolute alignment correlation then
 * selects the tier. The passband, in-band coherence and impulse-response peak confidence are
 * computed alongside and returned in the decision for display, but they do not change eligibility.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Ui;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>
/// Decides trusted vs Force Lab delay insert eligibility for a measurement.
/// </summary>
public static class AcousticDelayInsertGate
{
    /// <summary>
    /// Thresholds apply to the absolute correlation: 0.70 and above is trusted, [0.50, 0.70) is the
    /// lab band, and below 0.50 or non-finite is blocked. The lab floor and the hard-block
    /// threshold are equal, so the lab band starts exactly where blocking ends.
    /// </summary>
    public const double TrustedCorrelationThreshold = 0.70;
    public const double LabCorrelationThreshold = 0.50;
    public const double HardBlockCorrelationThreshold = 0.50;

    /// <summary>
    /// The default band is used when no valid region is selected or when the resolved band
    /// collapses; the 80 Hz floor is applied to both a selected region's start and a detected
    /// band's start.
    /// </summary>
    public const double DefaultAcousticLowHz = 125d;
    public const double DefaultAcousticHighHz = 8000d;
    public const double MinBandFloorHz = 80d;
    public const double MinValidPointRatio = 0.50;

    /// <summary>
    /// Noise floors are in dB relative to the impulse peak: -18 or lower classifies as high
    /// confidence, -18 to -12 as medium, above -12 as low.
    /// </summary>
    public const double EtcHighConfidenceNoiseFloorDb = -18d;
    public const double EtcMediumConfidenceNoiseFloorDb = -12d;
    public const double EtcMinPeakToNoiseDb = 12d;

    /// <summary>
    /// When DelayFinderState is supplied and carries real impulse data, its noise floor is used
    /// instead of reanalysing the measurement's impulse response.
    /// </summary>
    public sealed record EvaluateInput(
        SweepMeasurementResult Measurement,
        bool HasCaptureSnapshot,
        PhaseRegionBounds? SelectedRegion,
        SweepTestMeasurementMode? MeasurementMode,
        DelayFinderState? DelayFinderState = null);

    public static AcousticDelayInsertDecision Evaluate(EvaluateInput input)
    {
        var result = input.Measurement;
        if (result == null)
        {
            return AcousticDelayInsertDecision.HardBlocked("no measurement");
        }

        // Loopback measurements skip the capture gate and the correlation tiers entirely.
        if (DspElectronicLoopbackDiagnosticHelper.IsDspElectronicLoopbackContext(input.MeasurementMode))
        {
            return EvaluateLoopback(result);
        }

        var captured = TechnicianForceLabInsertHelper.EvaluateCapturedMeasurement(
            result,
            input.HasCaptureSnapshot);

        // Any failed capture check returns a hard block before metrics or correlation are
        // considered.
        var hardBlock = ResolveHardBlock(captured, result);
        if (hardBlock != null)
        {
            return hardBlock;
        }

        var passband = ResolvePassband(result, input.SelectedRegion);
        var coherence = ComputeCoherenceMetrics(result, passband.LowHz, passband.HighHz);
        var etc = ResolveEtcMetrics(result, input.DelayFinderState);

        // The sign of the correlation does not affect eligibility; it only adds a polarity note or
        // a signed value to the text. For example, -0.62 gives |0.62|, which falls in the lab
        // band, so Lab Insert is offered.
        var signedCorr = result.AlignmentCorrelation;
        var trusted = IsTrustedCorrelation(signedCorr);
        var forceLab = IsLabCorrelation(signedCorr);

        var trustedLine = BuildTrustedInsertLine(trusted, forceLab, signedCorr);
        var labLine = BuildLabInsertLine(forceLab, trusted, signedCorr);
        var forceLabHidden = ResolveForceLabHiddenReason(forceLab, signedCorr, captured);
        var reason = BuildSummaryReason(trusted, forceLab, signedCorr);

        return new AcousticDelayInsertDecision
        {
            CanTrustedInsert = trusted,
            CanTechnicianForceLabInsert = forceLab,
            IsHardBlocked = false,
            Reason = reason,
            TrustedInsertLine = trustedLine,
            LabInsertLine = labLine,
            AvgCoherenceInBand = coherence.Avg,
            MinCoherenceInBand = coherence.Min,
            ValidPointRatio = coherence.ValidPointRatio,
            PassbandStartHz = passband.LowHz,
            PassbandEndHz = passband.HighHz,
            HasEtcPeak = etc.HasPeak,
            PeakConfidenceLabel = etc.ConfidenceLabel,
            CoherenceMetricAvailable = coherence.Available,
            ForceLabHiddenReason = forceLabHidden
        };
    }

    public static bool IsTrustedCorrelation(double corr)
        => AlignmentCorrelationSemantics.IsDelayStrengthPass(corr, TrustedCorrelationThreshold);

    public static bool IsLabCorrelation(double corr)
    {
        // NaN is excluded by the explicit IsFinite check, whatever Abs returns for it.
        var abs = AlignmentCorrelationSemantics.Abs(corr);
        return double.IsFinite(corr) &&
               abs >= LabCorrelationThreshold &&
               abs < TrustedCorrelationThreshold;
    }

    /// <summary>
    /// Non-finite values count as blocked, so a missing correlation can never reach the lab or
    /// trusted tiers.
    /// </summary>
    public static bool IsBlockedCorrelation(double corr)
        => !double.IsFinite(corr) || AlignmentCorrelationSemantics.Abs(corr) < HardBlockCorrelationThreshold;

    /// <summary>
    /// Trust comes entirely from the loopback helper's own evaluation. Force Lab is never offered
    /// here, and the result is hard-blocked only when it is untrusted and the total measured delay
    /// is not finite.
    /// </summary>
    private static AcousticDelayInsertDecision EvaluateLoopback(SweepMeasurementResult result)
    {
        var trust = DspElectronicLoopbackDiagnosticHelper.EvaluateDelayCandidateTrust(result);
        var signedCorr = result.AlignmentCorrelation;
        var trusted = trust.IsTrustedCandidate;

        return new AcousticDelayInsertDecision
        {
            CanTrustedInsert = trusted,
            CanTechnicianForceLabInsert = false,
            IsHardBlocked = !trusted && !double.IsFinite(result.TotalMeasuredDelayMs),
            Reason = trust.BlockReason,
            TrustedInsertLine = trusted
                ? "Trusted Insert: available — correlation trusted."
                : $"Trusted Insert: blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(signedCorr, TrustedCorrelationThreshold)}",
            LabInsertLine = "Lab Insert: blocked — electronic loopback measurement.",
            ForceLabHiddenReason = "Force Lab Insert hidden: electronic loopback measurement — use Insert Delay when trusted."
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure supplies the reason. For example, a
    /// capture missing both REF and MIC reports only "REF missing during sweep".
    /// </summary>
    private static AcousticDelayInsertDecision? ResolveHardBlock(
        TechnicianForceLabInsertHelper.CapturedMeasurementGate captured,
        SweepMeasurementResult result)
    {
        if (!captured.MeasurementCaptured)
        {
            return AcousticDelayInsertDecision.HardBlocked("no measurement");
        }

        if (!captured.RefCapturedDuringSweep)
        {
            return AcousticDelayInsertDecision.HardBlocked("REF missing during sweep");
        }

        if (!captured.MicCapturedDuringSweep)
        {
            return AcousticDelayInsertDecision.HardBlocked("MIC missing during sweep");
        }

        if (captured.ClipCaptured)
        {
            return AcousticDelayInsertDecision.HardBlocked("severe clip");
        }

        // A delay is treated as absent only when it is non-finite and there is also no delay
        // estimate.
        if (!captured.DelayFinite && !captured.HasDelayEstimate)
        {
            return AcousticDelayInsertDecision.HardBlocked("no delay estimate");
        }

        // The total measured delay must be finite and strictly positive; zero is rejected as well.
        if (!double.IsFinite(result.TotalMeasuredDelayMs) || result.TotalMeasuredDelayMs <= 0d)
        {
            return AcousticDelayInsertDecision.HardBlocked("measured delay invalid");
        }

        return null;
    }

    private static string BuildSummaryReason(bool trusted, bool forceLab, double corr)
    {
        if (trusted)
        {
            return "Trusted Insert available.";
        }

        if (forceLab)
        {
            return $"Trusted Insert blocked — delay strength {AlignmentCorrelationSemantics.FormatAbs(corr)} below {TrustedCorrelationThreshold:0.00}. Lab Insert available.";
        }

        // This fallback covers a correlation that is neither trusted, lab nor blocked; the
        // hard-block threshold is quoted only when it is actually blocked.
        return IsBlockedCorrelation(corr)
            ? $"Delay strength {AlignmentCorrelationSemantics.FormatAbs(corr)} below {HardBlockCorrelationThreshold:0.00}."
            : $"Trusted Insert blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(corr, TrustedCorrelationThreshold)}";
    }

    private static string BuildTrustedInsertLine(bool trusted, bool forceLab, double corr)
    {
        if (trusted)
        {
            return $"Trusted Insert: available — {AlignmentCorrelationSemantics.FormatDelayStrengthWithPolarityNote(corr, corr < 0d, TrustedCorrelationThreshold)}.";
        }

        if (forceLab)
        {
            return $"Trusted Insert: blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(corr, TrustedCorrelationThreshold)} Lab Insert available.";
        }

        return IsBlockedCorrelation(corr)
            ? $"Trusted Insert: blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(corr, HardBlockCorrelationThreshold)}"
            : $"Trusted Insert: blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(corr, TrustedCorrelationThreshold)}";
    }

    private static string BuildLabInsertLine(bool forceLab, bool trusted, double corr)
    {
        if (trusted)
        {
            return "Lab Insert: blocked — trusted delay candidate — use Insert Delay.";
        }

        if (forceLab)
        {
            return $"Lab Insert: available — delay strength {AlignmentCorrelationSemantics.FormatAbs(corr)} (signed {AlignmentCorrelationSemantics.FormatSigned(corr)}).";
        }

        return IsBlockedCorrelation(corr)
            ? $"Lab Insert: blocked — {AlignmentCorrelationSemantics.FormatBelowThresholdMessage(corr, HardBlockCorrelationThreshold)}"
            : "Lab Insert: blocked — delay strength below lab threshold.";
    }

    /// <summary>
    /// An empty string means the Force Lab button is shown. Otherwise the first matching reason in
    /// this order is returned: blocked correlation, unknown polarity, clipping, no delay, and
    /// finally the trusted case.
    /// </summary>
    private static string ResolveForceLabHiddenReason(
        bool forceLab,
        double corr,
        TechnicianForceLabInsertHelper.CapturedMeasurementGate captured)
    {
        if (forceLab)
        {
            return string.Empty;
        }

        if (IsBlockedCorrelation(corr))
        {
            // The literal 0.50 in this message must be kept in step with
            // HardBlockCorrelationThreshold.
            return "Force Lab Insert hidden: delay strength below 0.50.";
        }

        if (!captured.PolarityKnown)
        {
            return "Force Lab Insert hidden: polarity unknown.";
        }

        if (captured.ClipCaptured)
        {
            return "Force Lab Insert hidden: clipping detected during capture.";
        }

        if (!captured.DelayFinite && !captured.HasDelayEstimate)
        {
            return "Force Lab Insert hidden: no valid measured delay.";
        }

        return "Force Lab Insert hidden: trusted delay candidate — use Insert Delay.";
    }

    /// <summary>
    /// A valid selected region replaces the default band and is then refined by the filter-shape
    /// detector when magnitudes line up one-to-one with frequencies. For example, a region of
    /// 50–2000 Hz becomes 80–2000 Hz before refinement.
    /// </summary>
    public static (double LowHz, double HighHz) ResolvePassband(
        SweepMeasurementResult result,
        PhaseRegionBounds? selectedRegion)
    {
        var low = DefaultAcousticLowHz;
        var high = DefaultAcousticHighHz;

        if (selectedRegion != null && selectedRegion.IsValid)
        {
            low = Math.Max(MinBandFloorHz, selectedRegion.LowHz);
            high = selectedRegion.HighHz;
        }

        var freqs = result.FrequenciesHz;
        if (freqs is { Length: > 0 })
        {
            var mags = result.MagnitudeDb;
            if (mags is { Length: > 0 } && freqs.Length == mags.Length)
            {
                var bands = DspFilterShapeDetector.ResolvePassbandForPhaseAnchor(freqs, mags, low, high);
                low = Math.Max(MinBandFloorHz, bands.Item1);
                high = bands.Item2;
            }
        }

        // A collapsed or inverted band falls back to the full default band 125–8000 Hz, not to the
        // selected region.
        if (high <= low)
        {
            return (DefaultAcousticLowHz, DefaultAcousticHighHz);
        }

        return (low, high);
    }

    internal readonly record struct CoherenceMetrics(
        bool Available,
        double Avg,
        double Min,
        double ValidPointRatio)
    {
        public static CoherenceMetrics Unavailable => new(false, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>
    /// Points outside [lowHz, highHz] or with a non-finite frequency are ignored. Points inside the
    /// band still count toward the ratio's denominator even when their γ² value is unusable. For
    /// example, with 10 in-band points of which 8 have a finite, non-negative γ², the ratio is 0.8.
    /// </summary>
    internal static CoherenceMetrics ComputeCoherenceMetrics(SweepMeasurementResult result, double lowHz, double highHz)
    {
        var freqs = result.FrequenciesHz;
        var coh = result.MagnitudeCoherenceGamma2;
        // Coherence must align index-for-index with frequency, so any length mismatch makes the
        // metric unavailable rather than risking misaligned reads.
        if (freqs is not { Length: > 0 } || coh is not { Length: > 0 } || freqs.Length != coh.Length)
        {
            return CoherenceMetrics.Unavailable;
        }

        double sum = 0d;
        int count = 0;
        double min = double.PositiveInfinity;
        int pointsInBand = 0;

        for (int i = 0; i < freqs.Length; i++)
        {
            var f = freqs[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
            {
                continue;
            }

            pointsInBand++;
            var g = coh[i];
            if (!double.IsFinite(g) || g < 0d)
            {
                continue;
            }

            count++;
            sum += g;
            min = Math.Min(min, g);
        }

        // At least two in-band points and two usable coherence values are required; otherwise all
        // three numbers come back as NaN with Available false.
        if (pointsInBand < 2 || count < 2)
        {
            return CoherenceMetrics.Unavailable;
        }

        var ratio = (double)count / Math.Max(1, pointsInBand);
        return new CoherenceMetrics(true, sum / count, double.IsFinite(min) ? min : double.NaN, ratio);
    }

    internal readonly record struct EtcMetrics(
        bool HasPeak,
        EtcConfidence Confidence,
        string ConfidenceLabel,
        double PeakToNoiseDb)
    {
        public static EtcMetrics None => new(false, EtcConfidence.Low, "none", double.NaN);
    }

    internal enum EtcConfidence
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    private static EtcMetrics ResolveEtcMetrics(SweepMeasurementResult result, DelayFinderState? state)
    {
        // Impulse data from the delay finder takes priority over the measurement's own impulse
        // responses.
        if (state is { HasRealImpulseData: true } fs)
        {
            var fsConf = ClassifyPeakConfidence(fs.NoiseFloorDb);
            // Peak-to-noise is the negated relative noise floor; for example, a floor of -20 dB
            // gives 20 dB.
            var p2n = -fs.NoiseFloorDb;
            if (fsConf == EtcConfidence.High && p2n >= EtcMinPeakToNoiseDb)
            {
                fsConf = EtcConfidence.High;
            }

            return new EtcMetrics(
                true,
                fsConf,
                LabelConfidence(fsConf),
                p2n);
        }

        // The gated response is preferred when it has more than four samples, otherwise the raw
        // response is used; if neither has more than four samples, no peak is reported.
        var ir = result.GatedImpulseResponse is { Length: > 4 } gated
            ? gated
            : result.ImpulseResponse;
        if (ir is not { Length: > 4 })
        {
            return EtcMetrics.None;
        }

        // Only the noise floor from the peak analysis is used here, measured around the stored
        // peak sample index.
        var (_, _, noiseFloorDb, _) = DelayFinderEtcAnalyzer.AnalyzePeak(
            ir,
            result.SampleRate,
            result.ImpulsePeakSampleIndex);

        var confidence = ClassifyPeakConfidence(noiseFloorDb);
        var peakToNoise = -noiseFloorDb;
        if (confidence == EtcConfidence.High && peakToNoise >= EtcMinPeakToNoiseDb)
        {
            confidence = EtcConfidence.High;
        }

        // HasPeak is true whenever an impulse response was analysed, even when the confidence is
        // low.
        return new EtcMetrics(true, confidence, LabelConfidence(confidence), peakToNoise);
    }

    private static EtcConfidence ClassifyPeakConfidence(double noiseFloorDb)
    {
        // A non-finite noise floor, such as NaN from a failed analysis, is treated as low
        // confidence.
        if (!double.IsFinite(noiseFloorDb))
        {
            return EtcConfidence.Low;
        }

        if (noiseFloorDb <= EtcHighConfidenceNoiseFloorDb)
        {
            return EtcConfidence.High;
        }

        if (noiseFloorDb <= EtcMediumConfidenceNoiseFloorDb)
        {
            return EtcConfidence.Medium;
        }

        return EtcConfidence.Low;
    }

    private static string LabelConfidence(EtcConfidence confidence)
        => confidence switch
        {
            EtcConfidence.High => "high",
            EtcConfidence.Medium => "medium",
            _ => "low"
        };

    /// <summary>
    /// Invariant culture keeps the decimal point independent of locale; for example, -0.6234 prints
    /// as "-0.62", while NaN or infinity prints as an em dash.
    /// </summary>
    public static string FormatCorr(double corr)
        => double.IsFinite(corr)
            ? corr.ToString("0.00", CultureInfo.InvariantCulture)
            : "—";
}
