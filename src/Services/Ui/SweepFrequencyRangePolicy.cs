using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Đồng bộ băng tần phân tích theo chất lượng sweep.
/// Fast64k: phân tích + hiển thị 50-20kHz.
/// Các mức còn lại: phân tích + hiển thị 20-20kHz.
/// </summary>
public static class SweepFrequencyRangePolicy
{
    public const double QuickAnalysisStartHz = 50.0;
    public const double QuickDisplayStartHz = QuickAnalysisStartHz;
    public const double FullBandAnalysisStartHz = 20.0;
    public const double FullBandDisplayStartHz = FullBandAnalysisStartHz;
    public const double DisplayEndHz = 20_000.0;

    public static bool UsesQuickBand(SweepQuality quality)
        => quality == SweepQuality.Fast64k;

    public static double ResolveAnalysisStartHz(SweepQuality quality)
        => UsesQuickBand(quality) ? QuickAnalysisStartHz : FullBandAnalysisStartHz;

    public static double ResolveDisplayStartHz(SweepQuality quality)
        => UsesQuickBand(quality) ? QuickDisplayStartHz : FullBandDisplayStartHz;

    /// <summary>20 kHz clamped to Nyquist when sample rate is known.</summary>
    public static double ResolveDisplayEndHz(double sampleRateHz = 0)
    {
        // Values of 1 or less, including the default 0, mean an unknown rate and give 20 kHz.
        // Example: 44100 Hz has Nyquist 22050, so 20000 is kept; 32000 Hz clamps to 16000.
        if (sampleRateHz > 1)
        {
            double nyquist = sampleRateHz * 0.5;
            // An infinite rate passes the check above but gives an infinite Nyquist, so it falls
            // back to 20 kHz.
            if (double.IsFinite(nyquist) && nyquist > 0)
                return System.Math.Min(DisplayEndHz, nyquist);
        }

        return DisplayEndHz;
    }

    /// <summary>True when frequency should appear on charts for this quality tier.</summary>
    public static bool IsFrequencyVisible(double frequencyHz, SweepQuality quality, double sampleRateHz = 0)
    {
        if (!double.IsFinite(frequencyHz))
            return false;
        double start = ResolveDisplayStartHz(quality);
        double end = ResolveDisplayEndHz(sampleRateHz);
        return frequencyHz >= start && frequencyHz <= end;
    }

    /// <summary>Infer band start from a chart X-axis frequency list (Hz).</summary>
    public static double InferDisplayStartHz(IReadOnlyList<double> frequenciesHz)
    {
        // A null or empty list, or one with no finite positive value, falls back to the 50 Hz
        // quick band.
        if (frequenciesHz == null || frequenciesHz.Count == 0)
            return QuickDisplayStartHz;

        double minFinite = double.PositiveInfinity;
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f <= 0)
                continue;
            if (f < minFinite)
                minFinite = f;
        }

        if (!double.IsFinite(minFinite))
            return QuickDisplayStartHz;

        // Dưới 45 Hz coi là băng 20–20kHz.
        if (minFinite < QuickAnalysisStartHz - 5.0)
            return FullBandDisplayStartHz;

        // The lowest valid bin must be below 45 Hz to count as full band, so a first bin slightly
        // under 50 Hz, such as 47 Hz, still reads as quick.
        return QuickDisplayStartHz;
    }

    public static SweepQuality InferQualityFromFrequencies(IReadOnlyList<double> frequenciesHz)
    {
        double start = InferDisplayStartHz(frequenciesHz);
        // Start is always exactly 20 or 50, and the 0.5 tolerance only separates the two. Every
        // full-band list maps to Stable512k, whichever non-quick tier produced it.
        return start <= FullBandDisplayStartHz + 0.5 ? SweepQuality.Stable512k : SweepQuality.Fast64k;
    }
}
