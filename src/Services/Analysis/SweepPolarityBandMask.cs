using System;
using MathNet.Numerics;

namespace MineLix.Services.Analysis;

/// <summary>
/// Builds spectral weighting masks for direct-IR polarity analysis.
/// Default policy uses soft cosine fade-in/fade-out instead of brick-wall zeros.
/// </summary>
public static class SweepPolarityBandMask
{
    /// <summary>
    /// Hard rectangular mask (bins outside are zeroed, both positive and negative).
    /// </summary>
    public static void ApplyHardRectangular(Complex32[] buf, double sampleRate, double lowHz, double highHz)
    {
        int fftSize = buf.Length;
        // Bins 0..half are the non-negative frequencies. Bin k mirrors bin fftSize-k, and k maps
        // to k·sampleRate/fftSize Hz (about 5.86 Hz per bin at 48 kHz with 8192 points).
        int half = fftSize / 2;

        for (int k = 0; k <= half; k++)
        {
            double f = k * sampleRate / fftSize;
            bool inside = f >= lowHz && f <= highHz;

            // DC and Nyquist have no mirror bin, so they are only zeroed themselves.
            if (k == 0 || k == half)
            {
                if (!inside)
                {
                    buf[k] = Complex32.Zero;
                }

                continue;
            }

            if (!inside)
            {
                buf[k] = Complex32.Zero;
                // Mirror bins are cleared together with their positive partners so the spectrum
                // stays conjugate-symmetric and the inverse transform stays real.
                buf[fftSize - k] = Complex32.Zero;
            }
        }
    }

    /// <summary>
    /// Cosine taper weight at an FFT frequency:
    /// 0..fadeInStart = 0, fade-in via raised-cosine to unity, unity in
    /// [unityLowHz, unityHighHz], then mirror fade-out to fadeOutEnd = 0.
    /// </summary>
    public static double WeightAt(
        double frequencyHz,
        double fadeInStartHz,
        double fadeInEndHz,
        double unityLowHz,
        double unityHighHz,
        double fadeOutStartHz,
        double fadeOutEndHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz < 0.0)
        {
            return 0.0;
        }

        if (frequencyHz < fadeInStartHz || frequencyHz > fadeOutEndHz)
        {
            return 0.0;
        }

        // Unity is tested before the fades, so a frequency on a shared edge gets weight 1.
        if (frequencyHz >= unityLowHz && frequencyHz <= unityHighHz)
        {
            return 1.0;
        }

        if (frequencyHz >= fadeInStartHz && frequencyHz < fadeInEndHz)
        {
            // Raised cosine from 0 to 1. At the midpoint, such as 200 Hz on a 150–250 Hz fade, the
            // weight is 0.5. The 1e-9 floor avoids dividing by zero when a fade has zero width.
            double t = (frequencyHz - fadeInStartHz) / Math.Max(1e-9, fadeInEndHz - fadeInStartHz);
            return 0.5 * (1.0 - Math.Cos(Math.PI * t));
        }

        if (frequencyHz > fadeOutStartHz && frequencyHz <= fadeOutEndHz)
        {
            double t = (frequencyHz - fadeOutStartHz) / Math.Max(1e-9, fadeOutEndHz - fadeOutStartHz);
            return 0.5 * (1.0 + Math.Cos(Math.PI * t));
        }

        // Frequencies in a gap between a fade and the unity range get 0.
        return 0.0;
    }

    /// <summary>
    /// Applies cosine-tapered weights to positive bins (negative bins mirrored exactly).
    /// </summary>
    public static void ApplyCosineTaper(
        Complex32[] buf,
        double sampleRate,
        double fadeInStartHz,
        double fadeInEndHz,
        double unityLowHz,
        double unityHighHz,
        double fadeOutStartHz,
        double fadeOutEndHz)
    {
        int fftSize = buf.Length;
        int half = fftSize / 2;

        for (int k = 0; k <= half; k++)
        {
            double f = k * sampleRate / fftSize;
            double weight = WeightAt(
                f,
                fadeInStartHz,
                fadeInEndHz,
                unityLowHz,
                unityHighHz,
                fadeOutStartHz,
                fadeOutEndHz);

            if (weight <= 0.0)
            {
                buf[k] = Complex32.Zero;
                // Only interior bins have a mirror. Both bins are scaled by the same real weight,
                // which keeps conjugate symmetry.
                if (k > 0 && k < half)
                {
                    buf[fftSize - k] = Complex32.Zero;
                }

                continue;
            }

            // At unity the bin is left as it is instead of being multiplied by 1.
            if (Math.Abs(weight - 1.0) < 1e-12)
            {
                continue;
            }

            buf[k] *= (float)weight;
            if (k > 0 && k < half)
            {
                buf[fftSize - k] *= (float)weight;
            }
        }
    }

    /// <summary>
    /// System-onset polarity soft mask:
    /// 0–150 Hz = 0, cosine fade 150–250, unity 250–7000,
    /// cosine fade 7000–8000, 8000+ = 0.
    /// </summary>
    public static void ApplySystemOnsetPolarityMask(Complex32[] buf, double sampleRate)
    {
        ApplyCosineTaper(
            buf,
            sampleRate,
            fadeInStartHz: 150.0,
            fadeInEndHz: 250.0,
            unityLowHz: 250.0,
            unityHighHz: 7000.0,
            fadeOutStartHz: 7000.0,
            fadeOutEndHz: 8000.0);
    }

    /// <summary>
    /// Relative suppression of the opposite lobe inside the 80–600 µs ignore window
    /// after the chosen direct lobe (recorded metric only; does not change sign).
    /// </summary>
    public static double MeasureOppositeLobeRatio(double[] ir, int centerSample, double sampleRate)
    {
        if (ir.Length < 8 || centerSample < 0 || centerSample >= ir.Length)
        {
            // Out-of-range input returns +Infinity rather than a ratio, so callers must treat
            // non-finite values as unmeasured.
            return double.PositiveInfinity;
        }

        // At 48 kHz, 80 µs rounds to 4 samples and 600 µs to 29 samples, so samples center+4
        // through center+29 are scanned. The offset is never below 2 samples.
        int startOffset = Math.Max(2, (int)Math.Round(80e-6 * sampleRate));
        int windowEnd = Math.Min(ir.Length - 1, centerSample + Math.Max(startOffset + 1, (int)Math.Round(600e-6 * sampleRate)));
        int start = Math.Min(ir.Length - 1, centerSample + startOffset);
        // Returns 0 when the window is clipped away at the end of the buffer.
        if (windowEnd <= start)
        {
            return 0.0;
        }

        double centerMag = Math.Abs(ir[centerSample]);
        if (centerMag < 1e-18)
        {
            return double.PositiveInfinity;
        }

        bool directPositive = ir[centerSample] >= 0.0;
        double oppositePeak = 0.0;
        for (int i = start; i <= windowEnd; i++)
        {
            double v = ir[i];
            // Zero samples count as opposite only when the direct lobe is negative. A result above
            // 1 means the opposite lobe is larger than the direct lobe.
            bool oppositeDominant = directPositive ? v < 0.0 : v >= 0.0;
            if (!oppositeDominant)
            {
                continue;
            }

            oppositePeak = Math.Max(oppositePeak, Math.Abs(v));
        }

        return oppositePeak / centerMag;
    }
}
