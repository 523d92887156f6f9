/*
 * Compares a sweep's phase with a reference sweep's phase over a frequency band and classifies the
 * median difference as positive-like, negative-like or insufficient evidence. Points are skipped
 * when their frequency is non-finite or outside the band, or when their coherence is below the
 * minimum. Each remaining difference is wrapped into [-180°, 180°] before the median is taken.
 * Null or mismatched arrays, and fewer than eight usable points, both give an Unknown report.
 * EvaluateFromResults feeds two sweep results through the same path, using the current sweep's
 * frequencies and coherence.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// v1.4 — Absolute polarity hint from the phase delta between a sweep and a reference sweep.
/// Evidence only.
/// </summary>
public static class PolarityPhaseDeltaVerifier
{
    /// <summary>Median |Δphase| near 0° ⇒ polarity likely consistent with reference.</summary>
    public const double PositiveLikeMaxAbsDeg = 45d;

    /// <summary>Median |Δphase| near ±180° ⇒ possible polarity inversion (not Unknown).</summary>
    public const double NegativeLikeMinAbsDeg = 135d;

    /// <summary>
    /// The band limits are inclusive: a point is used when lowHz ≤ f ≤ highHz.
    /// </summary>
    public const double DefaultLowHz = 300d;

    public const double DefaultHighHz = 8_000d;

    public const double MinCoherence = 0.35d;

    public const int MinPoints = 8;

    public sealed record Input(
        double[] CurrentPhaseRadians,
        double[] ReferencePhaseRadians,
        double[] FrequenciesHz,
        double[]? CoherenceGamma2 = null,
        double LowHz = DefaultLowHz,
        double HighHz = DefaultHighHz);

    public static PolarityPhaseEvidenceReport Evaluate(Input input) =>
        Evaluate(
            input.CurrentPhaseRadians,
            input.ReferencePhaseRadians,
            input.FrequenciesHz,
            input.CoherenceGamma2,
            input.LowHz,
            input.HighHz);

    public static PolarityPhaseEvidenceReport Evaluate(
        double[] currentPhaseRad,
        double[] referencePhaseRad,
        double[] frequenciesHz,
        double[]? coherence = null,
        double lowHz = DefaultLowHz,
        double highHz = DefaultHighHz)
    {
        if (referencePhaseRad is null ||
            currentPhaseRad is null ||
            frequenciesHz is null ||
            referencePhaseRad.Length != currentPhaseRad.Length ||
            frequenciesHz.Length != currentPhaseRad.Length)
        {
            return PolarityPhaseEvidenceReport.Unknown();
        }

        var deltas = new List<double>();
        for (var i = 0; i < frequenciesHz.Length; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < lowHz || f > highHz)
                continue;

            // Coherence filters only the indices it covers. If the coherence array is shorter than
            // the frequency array, later points are kept without a coherence check.
            if (coherence is not null && i < coherence.Length &&
                (!double.IsFinite(coherence[i]) || coherence[i] < MinCoherence))
            {
                continue;
            }

            // Example: current 170° and reference -170° give 340°, which wraps to -20°. A small
            // real offset is therefore not read as a near-360° one.
            var deltaDeg = WrapDegrees(ToDegrees(currentPhaseRad[i]) - ToDegrees(referencePhaseRad[i]));
            deltas.Add(deltaDeg);
        }

        if (deltas.Count < MinPoints)
            return PolarityPhaseEvidenceReport.Unknown();

        deltas.Sort();
        // For an even count this takes the upper of the two middle values; for example, 10 deltas
        // gives index 5.
        var medianDeg = deltas[deltas.Count / 2];
        var absMedian = Math.Abs(medianDeg);

        // Magnitudes strictly between 45° and 135° fall to InsufficientEvidence rather than to
        // either polarity.
        var kind = absMedian >= NegativeLikeMinAbsDeg
            ? PolarityPhaseEvidenceKind.NegativeLike
            : absMedian <= PositiveLikeMaxAbsDeg
                ? PolarityPhaseEvidenceKind.PositiveLike
                : PolarityPhaseEvidenceKind.InsufficientEvidence;

        return new PolarityPhaseEvidenceReport
        {
            Kind = kind,
            MedianPhaseDeltaDeg = medianDeg,
            UsedPointCount = deltas.Count
        };
    }

    /// <summary>Evaluates a sweep result against a positive-polarity reference result.</summary>
    public static PolarityPhaseEvidenceReport EvaluateFromResults(
        SweepMeasurementResult? current,
        SweepMeasurementResult? positiveReference)
    {
        if (current is null || positiveReference is null)
            return PolarityPhaseEvidenceReport.Unknown();

        return Evaluate(new Input(
            current.PhaseRadians,
            positiveReference.PhaseRadians,
            current.FrequenciesHz,
            current.MagnitudeCoherenceGamma2));
    }

    private static double ToDegrees(double radians) => radians * 180d / Math.PI;

    private static double WrapDegrees(double degrees)
    {
        while (degrees > 180d)
            degrees -= 360d;
        while (degrees < -180d)
            degrees += 360d;
        return degrees;
    }
}
