/*
 * Decides a measured sweep's polarity (Positive, Negative or Unknown) and builds a report with a
 * confidence score, labels and a DALVEVO recommendation string. Entry points pass a correlation
 * threshold into EvaluateCore. EvaluateCore first gates on the alignment correlation. It then
 * reads the sign of the impulse-response peak when that peak dominates and its main lobe has one
 * clear sign. Otherwise it falls back to the correlation sign, cross-checked against the mean
 * phase over 200 Hz–4 kHz (in acoustic contexts after removing the measured delay), and caps the
 * confidence. Formatting helpers turn reports into short strings and a snake_case object for
 * meta/CSV output.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Phong cực mic theo correlation (sweep) + fallback IR peak dấu / vẽ token QC cho DALVEVO dò.</summary>
public static class MeasuredPolarityEvaluator
{
    /// <summary>
    /// Minimum absolute alignment correlation for the default evaluation; FormatConfidenceLabel
    /// also reuses it as the confidence cutoff for "High".
    /// </summary>
    public const double MinCorrelationForKnown = 0.75;
    /// <summary>Ngưỡng riêng cho overlay/CSV: phase mid-band ~200 Hz–4 kHz đủ tin cậy để vẽ &gt;20 kHz.</summary>
    public const double MinCorrelationForAcousticDisplay = 0.55;
    public const double MinCorrelationForOperatorDisplay = 0.7;
    /// <summary>Lab Sweep insert: lane-ready khi correlation đủ mạnh (±); vẫn an toàn EQ=0.</summary>
    public const double MinCorrelationForLabInsertKnown = 0.50;

    /// <summary>
    /// Smallest deconvolved IR peak accepted as real signal; ComputeConfidence also scores peak
    /// strength in decades above this value.
    /// </summary>
    public const double MinDeconvolvedIrPeak = 1e-7;
    /// <summary>
    /// The peak sample must reach at least this fraction of the largest absolute IR sample for its
    /// sign to be trusted directly.
    /// </summary>
    public const double MinPeakToMaxRatio = 0.35;
    /// <summary>
    /// The main lobe counts as ambiguous when opposite-sign energy within
    /// ±MainLobeSignWindowHalfWidth samples exceeds this fraction of same-sign energy.
    /// </summary>
    public const double MaxOppositeLobeEnergyRatio = 0.2;
    /// <summary>
    /// Caps fallback confidence; because it is below 0.75, a fallback result is never labelled
    /// High. ComputeConfidence also divides the peak-ratio excess by it.
    /// </summary>
    public const double MaxFallbackConfidence = 0.65;
    /// <summary>
    /// Below this peak ratio even the correlation/phase fallback is refused.
    /// </summary>
    public const double MinPeakRatioForCorrFallback = 0.12;

    // Mid-band fallback constants cho acoustic: safe window loại bass modes + HF IR diffraction.
    private const double MidBandPhaseLowHz = 200.0;
    private const double MidBandPhaseHighHz = 4000.0;
    private const double MidBandPhaseInvertedMeanDegThreshold = 135.0;
    /// <summary>
    /// Fewest usable mid-band bins needed before a circular mean phase is trusted.
    /// </summary>
    private const int MidBandPhaseMinPoints = 8;
    private const int MainLobeSignWindowHalfWidth = 6;

    /// <summary>
    /// Default evaluation using the 0.75 correlation threshold.
    /// </summary>
    public static MeasuredPolarityReport Evaluate(
        SweepMeasurementResult result,
        double alignmentCorrelation = double.NaN) =>
        EvaluateCore(result, alignmentCorrelation, MinCorrelationForKnown, acousticTf: false);

    /// <summary>
    /// Delegates to SweepPolarityEvaluator rather than EvaluateCore.
    /// </summary>
    public static MeasuredPolarityReport EvaluateForAcousticTf(
        SweepMeasurementResult result,
        double alignmentCorrelation = double.NaN) =>
        SweepPolarityEvaluator.EvaluateForAcousticTf(result, alignmentCorrelation);

    public static MeasuredPolarityReport EvaluateForOperatorDisplay(
        SweepMeasurementResult result,
        double alignmentCorrelation = double.NaN) =>
        SweepPolarityEvaluator.EvaluateForOperatorDisplay(result, alignmentCorrelation);

    /// <summary>Lab Sweep insert / token: ngưỡng correlation thấp hơn (0.50) — không phải DALVEVO QC.</summary>
    public static MeasuredPolarityReport EvaluateForLabInsert(
        SweepMeasurementResult result,
        double alignmentCorrelation = double.NaN) =>
        EvaluateCore(result, alignmentCorrelation, MinCorrelationForLabInsertKnown, acousticTf: false);

    /// <summary>
    /// Order matters: input checks come first, then the confidence score, then the correlation
    /// gate, then the direct IR-peak path, and finally the fallback.
    /// </summary>
    private static MeasuredPolarityReport EvaluateCore(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        double minCorrelationForKnown,
        bool acousticTf = false)
    {
        if (result == null)
            return MeasuredPolarityReport.Unknown(null);

        // A NaN or infinite argument (the default) means the correlation stored on the result is
        // used instead.
        if (!double.IsFinite(alignmentCorrelation))
            alignmentCorrelation = result.AlignmentCorrelation;

        double[]? ir = result.ImpulseResponse;
        if (ir == null || ir.Length <= 0)
            return MeasuredPolarityReport.Unknown(null);

        int idx = result.ImpulsePeakSampleIndex;
        // The unsigned cast rejects negative indices and indices past the end in a single
        // comparison.
        if ((uint)idx >= (uint)ir.Length)
            return MeasuredPolarityReport.Unknown(null);

        double peakSigned = ir[idx];
        double irMaxAbs = 0;
        for (int i = 0; i < ir.Length; i++)
            irMaxAbs = Math.Max(irMaxAbs, Math.Abs(ir[i]));
        // A ratio of 1.0 means the stored peak index holds the IR maximum; an all-near-zero IR
        // gives 0.
        double peakRatio = irMaxAbs > 1e-12 ? Math.Abs(peakSigned) / irMaxAbs : 0;
        // Computed before the gate so that Unknown reports still carry a score.
        double confidence = ComputeConfidence(alignmentCorrelation, result.DeconvolvedIrPeak, peakRatio, minCorrelationForKnown);

        // Weak or non-finite correlation always yields Unknown, whatever the IR shows.
        if (!HasStrongCorrelation(alignmentCorrelation, minCorrelationForKnown))
            return BuildUnknown(confidence);

        bool deconvOk = double.IsFinite(result.DeconvolvedIrPeak)
                        && result.DeconvolvedIrPeak >= MinDeconvolvedIrPeak;

        // Direct path requires a trustworthy deconvolution, a dominant peak (ratio ≥ 0.35) and a
        // main lobe without strong opposite-sign energy.
        if (deconvOk && irMaxAbs >= 1e-12 && peakRatio >= MinPeakToMaxRatio
            && !IsMainLobeSignAmbiguous(ir, idx, peakSigned))
        {
            var kind = ResolvePolarityKind(result, alignmentCorrelation, peakSigned, minCorrelationForKnown, acousticTf);
            return BuildKnown(kind, confidence);
        }

        // The fallback needs at least a moderate peak: peakRatio 0.2 with an ambiguous lobe
        // reaches the phase check, while 0.1 gives Unknown.
        if (!deconvOk || !HasStrongCorrelation(alignmentCorrelation, minCorrelationForKnown)
            || peakRatio < MinPeakRatioForCorrFallback)
            return BuildUnknown(confidence);

        var fallback = ResolvePolarityFromCorrelationAndPhase(result, alignmentCorrelation, minCorrelationForKnown, acousticTf);
        if (fallback == MeasuredPolarityKind.Unknown)
            return BuildUnknown(confidence);

        // For example, a computed confidence of 0.72 becomes 0.65 on this path.
        double fallbackConfidence = Math.Min(confidence, MaxFallbackConfidence);
        return BuildKnown(fallback, fallbackConfidence);
    }

    private static bool HasStrongCorrelation(double alignmentCorrelation, double minAbs) =>
        double.IsFinite(alignmentCorrelation)
        && Math.Abs(alignmentCorrelation) >= minAbs;

    private static MeasuredPolarityKind ResolvePolarityKind(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        double peakSign,
        double minCorrelationForKnown,
        bool acousticTf)
    {
        // A strongly negative correlation overrides the peak sign; otherwise the peak sign
        // decides, and a zero peak counts as Positive.
        if (alignmentCorrelation <= -minCorrelationForKnown)
            return MeasuredPolarityKind.Negative;

        if (!(peakSign >= 0))
            return MeasuredPolarityKind.Negative;

        return MeasuredPolarityKind.Positive;
    }

    private static MeasuredPolarityKind ResolvePolarityFromCorrelationAndPhase(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        double minCorrelationForKnown,
        bool acousticTf)
    {
        // The correlation sign decides first, but a strong positive correlation still becomes
        // Negative when the mid-band phase sits nearer 180° than 0°.
        if (alignmentCorrelation <= -minCorrelationForKnown)
            return MeasuredPolarityKind.Negative;

        if (alignmentCorrelation >= minCorrelationForKnown
            && IsMidBandPhaseInvertedForContext(result, acousticTf))
            return MeasuredPolarityKind.Negative;

        if (alignmentCorrelation >= minCorrelationForKnown)
            return MeasuredPolarityKind.Positive;

        return MeasuredPolarityKind.Unknown;
    }

    /// <summary>
    /// Acoustic transfer-function contexts remove the measured delay before reading the phase;
    /// other contexts read the raw phase.
    /// </summary>
    private static bool IsMidBandPhaseInvertedForContext(SweepMeasurementResult result, bool acousticTf)
    {
        if (!acousticTf)
            return IsMidBandPhaseInverted(result);

        return IsMidBandPhaseInvertedAfterDelayCompensation(result);
    }

    /// <summary>
    /// Remove <c>totalMs</c> MIC delay then measure residual mid-band phase in 200 Hz–4 kHz.
    /// ANTI_POL if residual is closer to −180° than to 0°. No EQ / no correlation.
    /// </summary>
    internal static bool IsMidBandPhaseInvertedAfterDelayCompensation(SweepMeasurementResult result)
    {
        var freqs = result.FrequenciesHz;
        var phase = result.PhaseRadians;
        // Needs more than four bins and a phase array of the same length; otherwise this reports
        // not inverted.
        if (freqs == null || freqs.Length <= 4 || phase.Length != freqs.Length)
            return false;

        double totalMs = result.TotalMeasuredDelayMs;
        // A non-finite or negative delay falls back to the raw-phase test.
        if (!double.IsFinite(totalMs) || totalMs < 0)
            return IsMidBandPhaseInverted(result);

        var rawDeg = new double[phase.Length];
        for (int i = 0; i < phase.Length; i++)
            rawDeg[i] = phase[i] * (180.0 / Math.PI);

        // Both sign conventions of delay removal are computed, and the better one is picked from
        // the results rather than assumed.
        var compAdd = ApplyDelayCompensationDegrees(freqs, rawDeg, totalMs, PhaseCompensationConvention.AddDelayPhase);
        var compSub = ApplyDelayCompensationDegrees(freqs, rawDeg, totalMs, PhaseCompensationConvention.SubtractDelayPhase);

        var statsAdd = ComputeMidBandCircularStats(freqs, compAdd);
        var statsSub = ComputeMidBandCircularStats(freqs, compSub);

        if (statsAdd.Count < MidBandPhaseMinPoints && statsSub.Count < MidBandPhaseMinPoints)
            return IsMidBandPhaseInverted(result);

        // Prefers the convention whose mid-band phase is more concentrated (higher mean resultant
        // length), with ties going to Add; a convention with fewer than eight bins is never
        // preferred over one that has enough.
        bool useAdd = statsAdd.Count >= MidBandPhaseMinPoints
                      && (statsSub.Count < MidBandPhaseMinPoints
                          || statsAdd.Concentration >= statsSub.Concentration);
        double residualMeanDeg = useAdd ? statsAdd.MeanDeg : statsSub.MeanDeg;
        int count = useAdd ? statsAdd.Count : statsSub.Count;
        if (count < MidBandPhaseMinPoints)
            residualMeanDeg = statsAdd.Count >= statsSub.Count ? statsAdd.MeanDeg : statsSub.MeanDeg;

        return IsResidualNearerTo180ThanTo0(residualMeanDeg);
    }

    /// <summary>
    /// Wraps to [-180, 180] and returns true when the absolute value exceeds 90°: 170 → true, 370
    /// wraps to 10 → false, -200 wraps to 160 → true, and exactly 90 → false.
    /// </summary>
    internal static bool IsResidualNearerTo180ThanTo0(double meanDeg)
    {
        if (!double.IsFinite(meanDeg))
            return false;

        double wrapped = meanDeg;
        while (wrapped > 180.0) wrapped -= 360.0;
        while (wrapped < -180.0) wrapped += 360.0;

        double absRes = Math.Abs(wrapped);
        return absRes > 90.0;
    }

    /// <summary>
    /// Holds the circular mean angle, the mean resultant length in [0, 1] (1 when all angles agree)
    /// and the number of bins used.
    /// </summary>
    private readonly struct MidBandCircularStats
    {
        public MidBandCircularStats(double meanDeg, double concentration, int count)
        {
            MeanDeg = meanDeg;
            Concentration = concentration;
            Count = count;
        }

        public double MeanDeg { get; }
        public double Concentration { get; }
        public int Count { get; }
    }

    /// <summary>
    /// Keeps only the compensated phase in degrees from the helper's result.
    /// </summary>
    private static double[] ApplyDelayCompensationDegrees(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> rawDeg,
        double delayMs,
        PhaseCompensationConvention convention)
    {
        return PhaseDelayCompensationHelper
            .ApplyDelayCompensationDegrees(freqs, rawDeg, delayMs, convention)
            .PhaseDegrees;
    }

    /// <summary>
    /// Circular mean over the 200 Hz–4 kHz bins, skipping non-finite values. Averaging unit vectors
    /// avoids wrap errors: 170° and -170° give a mean of 180°, where an arithmetic mean would give
    /// 0°.
    /// </summary>
    private static MidBandCircularStats ComputeMidBandCircularStats(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> compensatedDeg)
    {
        double sumSin = 0;
        double sumCos = 0;
        int count = 0;
        for (int i = 0; i < freqs.Count; i++)
        {
            double fHz = freqs[i];
            if (fHz < MidBandPhaseLowHz || fHz > MidBandPhaseHighHz)
                continue;

            double deg = compensatedDeg[i];
            if (!double.IsFinite(deg))
                continue;

            while (deg > 180.0) deg -= 360.0;
            while (deg < -180.0) deg += 360.0;
            double rad = deg * (Math.PI / 180.0);
            sumSin += Math.Sin(rad);
            sumCos += Math.Cos(rad);
            count++;
        }

        // No bins gives Count 0, which callers treat as too few.
        if (count == 0)
            return new MidBandCircularStats(0, 0, 0);

        double meanRad = Math.Atan2(sumSin, sumCos);
        double meanDeg = meanRad * (180.0 / Math.PI);
        // For example, two bins at 0° and 90° give |(1, 1)| / 2 ≈ 0.71.
        double rBar = Math.Sqrt(sumSin * sumSin + sumCos * sumCos) / count;
        return new MidBandCircularStats(meanDeg, rBar, count);
    }

    /// <summary>
    /// Applies the same circular mean to the stored radians with no delay removal; fewer than eight
    /// usable bins means not inverted.
    /// </summary>
    internal static bool IsMidBandPhaseInverted(SweepMeasurementResult result)
    {
        var freqs = result.FrequenciesHz;
        var phase = result.PhaseRadians;
        if (freqs == null || freqs.Length <= 4 || phase.Length != freqs.Length)
            return false;

        double sumSin = 0;
        double sumCos = 0;
        int count = 0;
        for (int i = 0; i < freqs.Length; i++)
        {
            double fHz = freqs[i];
            if (fHz < MidBandPhaseLowHz || fHz > MidBandPhaseHighHz)
                continue;

            double rad = phase[i];
            if (!double.IsFinite(rad))
                continue;

            sumSin += Math.Sin(rad);
            sumCos += Math.Cos(rad);
            count++;
        }

        if (count < MidBandPhaseMinPoints)
            return false;

        double meanRad = Math.Atan2(sumSin, sumCos);
        double meanDeg = meanRad * (180.0 / Math.PI);
        return IsResidualNearerTo180ThanTo0(meanDeg);
    }

    /// <summary>
    /// Any kind other than Positive or Negative formats as "Unknown".
    /// </summary>
    public static string FormatDelayFinderPolarity(MeasuredPolarityReport report) => report.Kind switch
    {
        MeasuredPolarityKind.Positive => "(+)",
        MeasuredPolarityKind.Negative => "(-)",
        _ => "Unknown"
    };

    /// <summary>
    /// Confidence ≥ 0.75 is High, ≥ 0.45 is Med, and anything lower is Low.
    /// </summary>
    public static string FormatConfidenceLabel(double confidence)
    {
        if (confidence >= MinCorrelationForKnown) return "High";
        return confidence >= 0.45 ? "Med" : "Low";
    }

    /// <summary>
    /// Weighted sum of 0.55·correlation + 0.25·peak + 0.2·ratio, each score clamped to [0, 1].
    /// Example with threshold 0.75: correlation 0.9 → 0.6; a deconvolved peak of 1e-4 is three
    /// decades above 1e-7 → 0.75; peak ratio 1.0 → (1 − 0.35) / 0.65 = 1.0; total 0.33 + 0.1875 +
    /// 0.2 ≈ 0.72, labelled Med.
    /// </summary>
    private static double ComputeConfidence(double alignmentCorrelation, double deconvPeak, double peakRatio,
        double minCorrelationForKnown)
    {
        double corr = Math.Abs(alignmentCorrelation);
        double corrScore = double.IsFinite(corr)
            ? Math.Clamp((corr - minCorrelationForKnown) / (1.0 - minCorrelationForKnown), 0.0, 1.0)
            : 0;
        double peakScore = double.IsFinite(deconvPeak)
            ? Math.Clamp(Math.Log10(Math.Max(deconvPeak, 1e-12) / MinDeconvolvedIrPeak) / 4.0, 0.0, 1.0)
            : 0.0;
        double ratioScore = Math.Clamp((peakRatio - MinPeakToMaxRatio) / MaxFallbackConfidence, 0.0, 1.0);
        const double corrWeight = 0.55;
        return Math.Clamp(corrScore * corrWeight + peakScore * 0.25 + ratioScore * 0.2, 0.0, 1.0);
    }

    /// <summary>
    /// Sums squared samples within six samples either side of the peak (clipped at the IR edges),
    /// split by sign relative to the peak, and ignores near-zero samples. Example: peak 1.0 with
    /// one neighbour at -0.5 and the rest negligible gives 0.25 / 1.0 = 0.25 &gt; 0.2, so the lobe
    /// is ambiguous.
    /// </summary>
    private static bool IsMainLobeSignAmbiguous(double[] ir, int idx, double peakSign)
    {
        int lo = Math.Max(0, idx - MainLobeSignWindowHalfWidth);
        int hi = Math.Min(ir.Length - 1, idx + MainLobeSignWindowHalfWidth);
        double sameSignEnergy = 0;
        double oppositeEnergy = 0;
        for (int i = lo; i <= hi; i++)
        {
            double v = ir[i];
            double e = v * v;
            if (e < 1e-24) continue;
            bool sameSign = peakSign >= 0 ? v >= 0 : v < 0;
            if (sameSign) sameSignEnergy += e;
            else oppositeEnergy += e;
        }

        // With no same-sign energy there is no usable sign.
        if (sameSignEnergy < 1e-24) return true;
        return oppositeEnergy / sameSignEnergy > MaxOppositeLobeEnergyRatio;
    }

    /// <summary>
    /// InvertFirTapsForDalvevo is false in both builders. An inversion is carried only by the
    /// recommendation string.
    /// </summary>
    private static MeasuredPolarityReport BuildUnknown(double confidence)
    {
        return new MeasuredPolarityReport
        {
            Kind = MeasuredPolarityKind.Unknown,
            Confidence = confidence,
            ConfidenceLabel = FormatConfidenceLabel(confidence),
            Convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
            DalvevoPolarityRecommendation = "DALVEVO_Unknown_ManualCheck",
            InvertFirTapsForDalvevo = false,
            DisplayLine = "Polarity: Unknown",
            ShortLabel = "Unknown"
        };
    }

    /// <summary>
    /// DisplayLine uses an ASCII '-', while ShortLabel for Negative uses the Unicode minus '−'.
    /// </summary>
    private static MeasuredPolarityReport BuildKnown(MeasuredPolarityKind kind, double confidence)
    {
        string displayLine = kind == MeasuredPolarityKind.Positive
            ? "Polarity (+)"
            : "Polarity (-)";
        string shortLabel = kind == MeasuredPolarityKind.Positive
            ? "Positive (+)"
            : "Negative (−)";
        string recommendation = kind == MeasuredPolarityKind.Positive
            ? "DALVEVO_Normal"
            : "DALVEVO_Invert";
        return new MeasuredPolarityReport
        {
            Kind = kind,
            Confidence = confidence,
            ConfidenceLabel = FormatConfidenceLabel(confidence),
            Convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
            DalvevoPolarityRecommendation = recommendation,
            InvertFirTapsForDalvevo = false,
            DisplayLine = displayLine,
            ShortLabel = shortLabel
        };
    }

    /// <summary>Object tuần tự hoá meta/CSV — không ghi ký tự "+"/"-" làm literal DALVEVO.</summary>
    public static object ToMetaJsonObject(MeasuredPolarityReport? report)
    {
        // A null report yields the same field set as an Unknown report, with confidence 0 and
        // label Low.
        if (report == null)
        {
            return new
            {
                kind = MeasuredPolarityKind.Unknown.ToString(),
                confidence = 0.0,
                confidence_label = FormatConfidenceLabel(0),
                convention = "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK",
                dalvevo_polarity_recommendation = "DALVEVO_Unknown_ManualCheck",
                invert_fir_taps_for_dalvevo = false,
                note = "DALVEVO UI may use Normal/Invert — not literal '+'/'-' strings."
            };
        }

        // Confidence is rounded to three decimals with halves going away from zero; the note text
        // is chosen by kind.
        return new
        {
            kind = report.Kind.ToString(),
            confidence = Math.Round(report.Confidence, 3, MidpointRounding.AwayFromZero),
            confidence_label = report.ConfidenceLabel,
            convention = report.Convention,
            dalvevo_polarity_recommendation = report.DalvevoPolarityRecommendation,
            invert_fir_taps_for_dalvevo = report.InvertFirTapsForDalvevo,
            note = report.Kind switch
            {
                MeasuredPolarityKind.Positive => "Set DALVEVO polarity to Normal / non-inverted.",
                MeasuredPolarityKind.Negative => "Set DALVEVO polarity to Invert — do not use UI '-' if DALVEVO rejects it.",
                _ => "Polarity unknown — confirm in DALVEVO manually before Official use."
            }
        };
    }
}
