/*
 * Turns a sweep measurement's alignment correlation and its share of usable phase and magnitude
 * bins into a trust record, and formats the matching Vietnamese status and warning lines. Evaluate
 * is the entry point: it picks the correlation (an explicit argument first, then the result's own
 * value), tiers its absolute value with ClassifyCorrelation, scores bin validity with
 * ComputeFiniteRatio, and builds the display line with FormatCorrelationLine.
 * FormatCorrelationWarning takes a finished trust record plus a polarity result, so it runs after
 * Evaluate. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Suggests the overall trust / decision reason from DSP metrics on a measurement  only — no side effects, no re-compute of the measurement pipeline.
/// </summary>
public static class SweepMeasurementTrustPolicy
{
    /// <summary>
    /// DALVEVO-STRICT — only <see cref="CorrelationGoodMin"/> = 0.65 can be "Good". <c>|corr|</c> (absolute peak) is the only gate.
    /// </summary>
    public const double CorrelationGoodMin = 0.65;

    /// <summary>DALVEVO-STRICT — 0.45 ..&lt; 0.65 = "Medium".</summary>
    public const double CorrelationMediumMin = 0.45;

    public static SweepMeasurementTrust Evaluate(
        SweepMeasurementResult result,
        double? alignmentCorrelation = null)
    {
        // A null result still yields a record rather than an exception; every numeric field keeps
        // its default and only the reason and a dash display line are set.
        if (result is null)
        {
            return new SweepMeasurementTrust
            {
                TrustReason = "no_result",
                CorrelationDisplayLine = "Tương quan: —",
            };
        }

        double corrSigned = alignmentCorrelation ?? result.AlignmentCorrelation;
        // NaN or infinite correlation is forced to 0, which always tiers as Poor and gives overall
        // Low.
        if (!double.IsFinite(corrSigned))
        {
            corrSigned = 0.0;
        }

        // Tiering uses only the magnitude, so a fully inverted peak of -0.70 counts the same as
        // +0.70; the signed value is still stored as AlignmentCorrelation.
        double abs = Math.Abs(corrSigned);
        var tierC = ClassifyCorrelation(abs);
        double finTarget = abs;
        double validPhase = ComputeFiniteRatio(result.FrequenciesHz, result.PhaseRadians);
        double validMag = ComputeFiniteRatio(result.FrequenciesHz, result.MagnitudeDb);
        // Good correlation alone is not enough for overall Good; both bin ratios must be at least
        // 0.5. Example: |corr| 0.70 with phase ratio 0.40 gives overall Medium.
        var overall = tierC switch
        {
            SweepCorrelationTrustTier.Poor => SweepOverallTrustLevel.Low,
            SweepCorrelationTrustTier.Good when validPhase >= 0.5 && validMag >= 0.5 => SweepOverallTrustLevel.Good,
            _ => SweepOverallTrustLevel.Medium,
        };

        // The reason follows the correlation tier only, so "correlation_good" can be paired with
        // overall Medium when too few bins are valid.
        string reason = tierC switch
        {
            SweepCorrelationTrustTier.Good => "correlation_good",
            SweepCorrelationTrustTier.Moderate => "correlation_medium",
            _ => "correlation_low",
        };
        return new SweepMeasurementTrust
        {
            AlignmentCorrelation = corrSigned,
            CorrelationTier = tierC,
            DelayConfidence = finTarget,
            ValidPhaseBinRatio = validPhase,
            ValidMagnitudeBinRatio = validMag,
            OverallTrustLevel = overall,
            TrustReason = reason,
            CorrelationDisplayLine = FormatCorrelationLine(abs, tierC),
        };
    }

    /// <summary>Tiers by |peak| only (DALVEVO-STRICT v1.4.4).</summary>
    public static SweepCorrelationTrustTier ClassifyCorrelation(double absCorrelation)
    {
        // Both bounds are inclusive: 0.65 is Good, 0.45 is Moderate, 0.449 is Poor. NaN fails both
        // comparisons and lands in Poor.
        if (absCorrelation >= CorrelationGoodMin)
        {
            return SweepCorrelationTrustTier.Good;
        }
        if (absCorrelation >= CorrelationMediumMin)
        {
            return SweepCorrelationTrustTier.Moderate;
        }
        return SweepCorrelationTrustTier.Poor;
    }

    public static string FormatCorrelationTierVi(SweepCorrelationTrustTier tier) =>
        tier switch
        {
            SweepCorrelationTrustTier.Good => "Tốt",
            SweepCorrelationTrustTier.Moderate => "Trung bình",
            _ => "Thấp",
        };

    /// <summary>One status line for Chain Intelligence: absolute <c>|alignment peak|</c> and Vietnamese tier only.</summary>
    public static string FormatCorrelationLine(double absCorrelation, SweepCorrelationTrustTier tier) =>
        "Tương quan: " +
        absCorrelation.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
        " — " +
        FormatCorrelationTierVi(tier);

    /// <summary>
    /// Single post-measure alert line. DALVEVO-STRICT: polarity UNKNOWN is blocking;
    /// spam-correlation warnings are intentionally silenced.
    /// </summary>
    public static string FormatCorrelationWarning(
        SweepMeasurementTrust trust,
        SweepPolarityResult polarity)
    {
        // When polarity is known and correlation is Moderate or Poor, the message confirms
        // polarity but suggests re-measuring.
        if (polarity.IsKnown && trust.CorrelationTier == SweepCorrelationTrustTier.Moderate)
        {
            return "Đã xác định cực tính — tương quan phép đo ở mức trung bình. Có thể đo lại để kiểm tra thêm.";
        }

        if (polarity.IsKnown && trust.CorrelationTier == SweepCorrelationTrustTier.Poor)
        {
            return "Đã xác định cực tính — tương quan thấp. Nên đo lại nếu cần độ chính xác cao hơn.";
        }

        // Unknown polarity always produces a message; reasons not listed reuse the score-margin
        // wording.
        if (!polarity.IsKnown)
        {
            return polarity.DecisionReason switch
            {
                "score_margin_too_small" => "Chưa xác định được cực tính — điểm hai ứng viên chưa đủ chênh lệch.",
                "best_score_below_threshold" => "Chưa xác định được cực tính — điểm tin cậy dưới 50%.",
                "phase_invalid" or "insufficient_phase_bins" => "Chưa xác định được cực tính — dữ liệu phase chưa đủ.",
                _ => "Chưa xác định được cực tính — điểm hai ứng viên chưa đủ chênh lệch.",
            };
        }

        // Known polarity with Good correlation is the only case that returns an empty warning.
        return string.Empty;
    }

    private static double ComputeFiniteRatio(IReadOnlyList<double> freq, IReadOnlyList<double> values)
    {
        // Empty input or mismatched array lengths give 0, which blocks overall Good in Evaluate.
        if (freq is null || values is null || freq.Count == 0 || values.Count != freq.Count)
        {
            return 0.0;
        }

        int finite = 0;
        for (int i = 0; i < values.Count; i++)
        {
            // A bin counts only when its value and frequency are finite and the frequency is above
            // 0 Hz, so a 0 Hz bin never counts. Example: 4 bins with one NaN value gives 3/4 =
            // 0.75.
            if (double.IsFinite(values[i]) && double.IsFinite(freq[i]) && freq[i] > 0.0)
            {
                finite++;
            }
        }
        return (double)finite / values.Count;
    }
}
