/*
 * Classifies a measured magnitude curve as high-pass-like or low-pass-like. Analyze averages dB in
 * a low band (40–100 Hz), a mid band (0.5–2 kHz) and a high band (12–18 kHz) through
 * AverageInBand, then compares each edge band against the mid band. IsFilterActive and
 * ResolvePassbandForPhaseAnchor both call Analyze. When a roll-off is found, the resolver can
 * narrow the default passband using corner estimates from a point-to-point step scan. Frequencies
 * and magnitudes are parallel lists that share each index.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Nhận diện đường cong ở cuối: bass_mgmt HPF (roll-off từ corner) và low-pass (roll-off từ corner cao).
/// </summary>
public static class DspFilterShapeDetector
{
    /// <summary>Drop bass so với pha giữa (40–100 Hz vs 0.5–2 kHz).</summary>
    public const double HpfDropThresholdDb = 10.0;

    /// <summary>Drop treble so với pha giữa (12–18 kHz vs 0.5–2 kHz).</summary>
    public const double LpfDropThresholdDb = 8.0;

    /// <summary>
    /// A band value is NaN when its band has fewer than two finite points or the input is invalid,
    /// and both flags are then false.
    /// </summary>
    public sealed record Result(
        bool HpfLike,
        bool LpfLike,
        double LowBandDb,
        double MidBandDb,
        double HighBandDb);

    public static Result Analyze(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb)
    {
        // Empty or length-mismatched input yields all-NaN bands, so no shape is ever reported for
        // it.
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            return new Result(false, false, double.NaN, double.NaN, double.NaN);
        }

        double low = AverageInBand(frequenciesHz, magnitudeDb, 40, 100);
        double mid = AverageInBand(frequenciesHz, magnitudeDb, 500, 2000);
        double high = AverageInBand(frequenciesHz, magnitudeDb, 12000, 18000);

        // Example: mid −2 dB and low −14 dB give a drop of 12 ≥ 10, so the curve counts as
        // HPF-like. A NaN band fails IsFinite, so a band with no data never sets a flag.
        bool hpfLike = double.IsFinite(low) && double.IsFinite(mid) && (mid - low) >= HpfDropThresholdDb;
        bool lpfLike = double.IsFinite(high) && double.IsFinite(mid) && (mid - high) >= LpfDropThresholdDb;

        return new Result(hpfLike, lpfLike, low, mid, high);
    }

    public static bool IsFilterActive(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb)
    {
        Result r = Analyze(frequenciesHz, magnitudeDb);
        return r.HpfLike || r.LpfLike;
    }

    /// <summary>
    /// Dải pha C để căn trend: trong vùng roll-off thì thu hẹp về “lõi phẳng” (ước lượng corner).
    /// </summary>
    public static (double LowHz, double HighHz) ResolvePassbandForPhaseAnchor(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double fallbackLowHz = 500,
        double fallbackHighHz = 2000)
    {
        Result shape = Analyze(frequenciesHz, magnitudeDb);
        double lo = fallbackLowHz;
        double hi = fallbackHighHz;

        if (shape.HpfLike)
        {
            // A corner is never above 400 Hz, so lo can rise at most to 600 Hz. With the default
            // 500 Hz floor, only corners above about 333 Hz move it.
            double corner = EstimateHpfCornerHz(frequenciesHz, magnitudeDb) ?? 100;
            lo = Math.Max(lo, corner * 1.5);
        }

        if (shape.LpfLike)
        {
            // A corner is never below 4 kHz, so the candidate is at least 3400 Hz. With the
            // default 2000 Hz ceiling, hi stays unchanged unless a caller passes a higher
            // fallbackHighHz.
            double corner = EstimateLpfCornerHz(frequenciesHz, magnitudeDb) ?? 12000;
            hi = Math.Min(hi, corner * 0.85);
        }

        // If the narrowing leaves an empty or inverted band, the caller still gets the unmodified
        // fallback range.
        if (hi <= lo)
        {
            return (fallbackLowHz, fallbackHighHz);
        }

        return (lo, hi);
    }

    private static double? EstimateHpfCornerHz(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb)
    {
        // Walks upward from the second point and returns the first frequency in 40–400 Hz that
        // sits at least 4 dB above the previous point.
        for (int i = 1; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < 40 || f > 400)
            {
                continue;
            }

            if (magnitudeDb[i] - magnitudeDb[i - 1] >= 4.0)
            {
                return f;
            }
        }

        return null;
    }

    private static double? EstimateLpfCornerHz(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb)
    {
        // Walks downward from the next-to-last point and returns the first frequency in 4–20 kHz
        // that is at least 4 dB louder than the next point.
        for (int i = frequenciesHz.Count - 2; i >= 0; i--)
        {
            double f = frequenciesHz[i];
            if (f < 4000 || f > 20000)
            {
                continue;
            }

            if (magnitudeDb[i] - magnitudeDb[i + 1] >= 4.0)
            {
                return f;
            }
        }

        return null;
    }

    internal static double AverageInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double lowHz,
        double highHz)
    {
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            return double.NaN;
        }

        (int start, int end) = SpectrumPlotDisplayPipeline.GetFrequencyIndexRange(frequenciesHz, lowHz, highHz);
        double sum = 0;
        int n = 0;
        // The index range is end-exclusive, and NaN or infinite magnitudes are skipped rather than
        // counted.
        for (int i = start; i < end; i++)
        {
            double part = magnitudeDb[i];
            if (!double.IsFinite(part))
            {
                continue;
            }

            sum += part;
            n++;
        }

        // Fewer than two finite points gives NaN, which Analyze treats as no decision.
        if (n < 2)
        {
            return double.NaN;
        }

        return sum / n;
    }
}
