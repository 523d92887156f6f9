/*
 * Measures an FIR impulse's frequency response on a log-spaced grid and uses it to rescale the
 * taps to unity gain. Compute zero-pads the taps into a power-of-two FFT and samples the nearest
 * bins. GeometricMeanMagnitudeLinear averages that dB curve inside a band.
 * TryApplyUnityGainNormalization chains the two and divides the taps in place by the mean, over a
 * band ResolveNormalizationBand can choose.
 */
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;

namespace MineLix.Services.Analysis;

public static class FirFrequencyResponse {
    public sealed record Response(double[] FrequenciesHz, double[] MagnitudeDb, double[] PhaseDegrees);

    public static Response Compute(double[] impulse, double sampleRateHz, int pointCount = 256) {
        // Empty taps or a non-positive rate yield three empty arrays instead of throwing.
        if (impulse.Length == 0 || sampleRateHz <= 0) return new Response(Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>());

        double nyquist = sampleRateHz / 2.0;
        double fMin = 16.0;
        // The 1.01 floor keeps fMax above the fixed 16 Hz start even at very low sample rates.
        double fMax = Math.Max(fMin * 1.01, nyquist * 0.99);
        double[] freqs = BuildLogSpaced(fMin, fMax, pointCount);

        // Example: 512 taps at 48000 Hz use a 2048-point FFT, about 23.4 Hz per bin, so 1000 Hz
        // maps to bin round(42.67) = 43. With no scaling, a single unit tap reads 0 dB everywhere.
        int fft = NextPow2(Math.Max(impulse.Length * 4, 512));
        Complex[] frame = new Complex[fft];
        for (int i = 0; i < impulse.Length; i++) frame[i] = new Complex(impulse[i], 0);
        Fourier.Forward(frame, FourierOptions.NoScaling);

        var magDb = new double[freqs.Length];
        var phase = new double[freqs.Length];
        int half = fft / 2;

        for (int k = 0; k < freqs.Length; k++) {
            int bin = (int)Math.Round(freqs[k] * fft / sampleRateHz);
            // Clamping skips DC and the Nyquist bin, so every grid point below 1.5 bin spacings
            // reads bin 1.
            if (bin < 1) bin = 1;
            if (bin >= half) bin = half - 1;

            Complex c = frame[bin];
            double m = c.Magnitude;
            // Magnitudes at or below 1e-12 are floored to -120 dB, and Complex.Phase wraps phase
            // to plus or minus 180 degrees.
            magDb[k] = m > 1e-12 ? 20.0 * Math.Log10(m) : -120.0;
            phase[k] = c.Phase * (180.0 / Math.PI);
        }

        return new Response(freqs, magDb, phase);
    }

    /// <summary>
    /// Example: points at 0 dB and -6.02 dB give linear 1 and 0.5, and the result is about 0.707.
    /// The -115 dB cut also drops Compute's -120 dB floor. With no usable point the result is 1.0,
    /// a neutral scale.
    /// </summary>
    public static double GeometricMeanMagnitudeLinear(IReadOnlyList<double> frequenciesHz, IReadOnlyList<double> magnitudeDb, double lowHz, double highHz, double minHz = 20) {
        double logSum = 0; int count = 0;
        for (int i = 0; i < frequenciesHz.Count && i < magnitudeDb.Count; i++) {
            double f = frequenciesHz[i];
            if (f < Math.Max(lowHz, minHz) || f > highHz) continue;
            double db = magnitudeDb[i];
            if (!double.IsFinite(db) || db < -115) continue;
            double lin = Math.Pow(10.0, db / 20.0);
            logSum += Math.Log(lin); count++;
        }
        if (count == 0) return 1.0;
        return Math.Exp(logSum / count);
    }

    public static (double LowHz, double HighHz) ResolveNormalizationBand(double regionLowHz, double regionHighHz, double spanRatioThreshold = 1.35) {
        // Example: 900–1100 Hz has ratio 1.22, below 1.35, so 500–2000 Hz is returned.
        if (regionHighHz / regionLowHz >= spanRatioThreshold) return (regionLowHz, regionHighHz);
        // Narrow center focus -> widen to a fixed band so the residual
        // is not normalized on a tiny band around the focus.
        return (500, 2000);
    }

    public static bool TryApplyUnityGainNormalization(double[] impulse, double sampleRateHz, double normLowHz, double normHighHz, out double scaleApplied, out string error) {
        scaleApplied = 1.0; error = string.Empty;
        // Measured on the default 256-point grid. Because the mean falls back to 1.0, an empty
        // band or empty impulse succeeds with scale 1 and unchanged taps.
        Response resp = Compute(impulse, sampleRateHz);
        double gm = GeometricMeanMagnitudeLinear(resp.FrequenciesHz, resp.MagnitudeDb, normLowHz, normHighHz);
        if (!double.IsFinite(gm) || gm < 1e-12) { error = "FIR unity-gain normalization failed (zero response in band)."; return false; }
        scaleApplied = 1.0 / gm;
        for (int i = 0; i < impulse.Length; i++) impulse[i] *= scaleApplied;
        return true;
    }

    /// <summary>
    /// Returns 0 for an empty list.
    /// </summary>
    public static double PeakAbs(IReadOnlyList<double> values) { double p = 0; for (int i = 0; i < values.Count; i++) p = Math.Max(p, Math.Abs(values[i])); return p; }

    private static double[] BuildLogSpaced(double fMin, double fMax, int count) {
        var a = new double[count];
        double lmin = Math.Log10(fMin), lmax = Math.Log10(fMax);
        // Evenly spaced in log10: the first point is fMin, the last fMax, and a count of 1 yields
        // only fMin.
        for (int i = 0; i < count; i++) { double t = count == 1 ? 0 : (double)i / (count - 1); a[i] = Math.Pow(10.0, lmin + t * (lmax - lmin)); }
        return a;
    }

    /// <summary>
    /// Smallest power of two not below n, e.g. 2048 for 2048 and 4096 for 2049.
    /// </summary>
    private static int NextPow2(int n) { int v = 1; while (v < n) v <<= 1; return v; }
}
