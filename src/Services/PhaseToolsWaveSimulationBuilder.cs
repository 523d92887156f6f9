/*
 * Reduces a resampled target curve, a measured curve and optional coherence to a 112-point
 * normalised display profile, plus one 0–1 glow value from an impulse response. Build samples
 * log-spaced frequencies through InterpolateLog, blends the curves in linear amplitude, normalises
 * to the peak and smooths twice; ComputeTailGlow works on its own.
 */
using System;

namespace MineLix.Services;

/// <summary>
/// Pure, header-safe frequency profile for the PRO SIMULATION backdrop (sorted <c>F</c> vs target vs measured vs γ²).
/// </summary>
public static class PhaseToolsWaveSimulationBuilder
{
    public const int PointCount = 112;

    /// <summary>Returns null if inputs are inconsistent. <paramref name="relDb"/>/<paramref name="magDb"/> already resampled to <paramref name="freqHz"/>.</summary>
    public static Result? Build(
        double[] freqHz,
        double[] relDb,
        double[] magDb,
        double[]? cohGamma2,
        double[] ir)
    {
        if (freqHz.Length < 4 || relDb.Length != freqHz.Length || magDb.Length != freqHz.Length)
            return null;

        int n = PointCount;
        Span<double> raw = stackalloc double[n];
        // The sweep spans max(16 Hz, first bin) to the last bin, kept at least 1 Hz above the
        // first; a 20 Hz–20 kHz input puts point 0 at 20 Hz and point 111 at 20 kHz.
        double lf0 = Math.Log10(Math.Max(16.0, freqHz[0]));
        double lf1 = Math.Log10(Math.Max(freqHz[^1], freqHz[0] + 1.0));
        for (int i = 0; i < n; i++)
        {
            double u = i / (double)(n - 1);
            double lf = lf0 + (lf1 - lf0) * u;
            double f = Math.Pow(10.0, lf);
            double dT = InterpolateLog(freqHz, relDb, f);
            double dM = InterpolateLog(freqHz, magDb, f);
            double lrT = Math.Pow(10.0, dT / 20.0);
            double lrM = Math.Pow(10.0, dM / 20.0);
            double mix = 0.62 * lrT + 0.38 * lrM;
            if (cohGamma2 is { Length: var clen } && clen == freqHz.Length)
            {
                double g2 = InterpolateLog(freqHz, cohGamma2, f);
                g2 = Math.Clamp(g2, 0.0, 1.0);
                // Coherence scales the blend from 0.52 (γ² = 0) to 1.0 (γ² = 1); it is skipped
                // unless its length matches freqHz.
                mix *= 0.52 + 0.48 * Math.Sqrt(g2);
            }
            // Mild HF trim so the classic bloom sits mid-band while preserving honest curve shapes.
            double hfTrim = 1.0 + 0.42 * (1.0 - u);
            raw[i] = mix * hfTrim;
        }

        // The 1e-12 floor keeps the division finite when every raw value is zero.
        double peak = 1e-12;
        for (int i = 0; i < n; i++)
            if (raw[i] > peak) peak = raw[i];

        var outP = new double[n];
        for (int i = 0; i < n; i++)
            outP[i] = Math.Clamp(raw[i] / peak, 0.035, 1.0);

        SmoothInPlace(outP);
        SmoothInPlace(outP);

        double glow = ComputeTailGlow(ir);
        return new Result(outP, glow);
    }

    private static void SmoothInPlace(double[] p)
    {
        if (p.Length < 3) return;
        var tmp = new double[p.Length];
        Array.Copy(p, tmp, p.Length);
        // Reads the copy so each point uses unsmoothed neighbours; the two end points stay
        // unchanged.
        for (int i = 1; i < p.Length - 1; i++)
            p[i] = 0.25 * tmp[i - 1] + 0.50 * tmp[i] + 0.25 * tmp[i + 1];
    }

    private static double InterpolateLog(double[] freq, double[] y, double fHz)
    {
        double lf = Math.Log10(Math.Max(fHz, 1e-6));
        if (lf <= Math.Log10(freq[0]))
            return y[0];
        if (lf >= Math.Log10(freq[^1]))
            return y[^1];

        for (int j = 0; j < freq.Length - 1; j++)
        {
            double a = Math.Log10(freq[j]);
            double b = Math.Log10(freq[j + 1]);
            if (lf < a || lf > b) continue;
            // Linear in log-frequency: between 100 Hz and 1 kHz, 316 Hz gives t = 0.5; the 1e-30
            // guards a zero-width segment.
            double t = (lf - a) / (b - a + 1e-30);
            return y[j] + t * (y[j + 1] - y[j]);
        }

        return y[^1];
    }

    private static double ComputeTailGlow(double[] ir)
    {
        if (ir.Length < 128)
            return 0.35;
        int n = ir.Length;
        // The early window is max(8, n/25) samples and the tail is the last fifth, so n = 1000
        // compares samples 0–39 against 800–999.
        int e0 = Math.Max(8, n / 25);
        int t0 = n * 4 / 5;
        double early = 0;
        double tail = 0;
        for (int i = 0; i < e0; i++)
            early += Math.Abs(ir[i]);
        for (int i = t0; i < n; i++)
            tail += Math.Abs(ir[i]);
        double r = tail / (early + 1e-12);
        // A tail-to-early ratio of 1 maps to log10(9)/1.15 ≈ 0.83, and a ratio of 0.1 maps to
        // about 0.22.
        return Math.Clamp(Math.Log10(1.0 + r * 8.0) / 1.15, 0.15, 1.0);
    }

    public sealed record Result(double[] Profile, double TailGlow01);
}
