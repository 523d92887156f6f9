/*
 * Computes the decibel magnitude response of RBJ peaking biquads so an EQ curve can be drawn over
 * a frequency axis. BuildPeakCoefficients turns one band into five coefficients divided by a0, or
 * returns an empty array when the band is out of range. SummedMagnitudeDb builds those
 * coefficients for each enabled band and adds the per-filter dB values at every frequency. Adding
 * dB is the same as multiplying the linear gains of filters in series. AddPeakingBiquadDbInPlace
 * and AccumulateBandMagnitudeDb run the same evaluation for one filter, either into an accumulator
 * span or at a single frequency.
 */
using MineLix.Models;

namespace MineLix.Services;

/// <summary>
/// RBJ-style peaking filter magnitude for overlay only (normalized biquad, evaluated on unit circle).
/// </summary>
public static class ManualEqPeakingResponse
{
    /// <summary>
    /// Returns an empty array for no frequencies and all zeros (a flat 0 dB) when there are no
    /// bands or none yields valid coefficients. Otherwise each entry is the sum over valid enabled
    /// bands of 10·log10|H|² at that frequency.
    /// </summary>
    public static double[] SummedMagnitudeDb(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<ManualEqBandDto> bands,
        double sampleRateHz = 48000)
    {
        if (frequencyHz is null || frequencyHz.Count == 0)
            return [];

        var fs = sampleRateHz;
        if (bands is null || bands.Count == 0)
            return new double[frequencyHz.Count];

        // Bands rejected by BuildPeakCoefficients come back with length 0 and are dropped here, so
        // they add nothing to the sum.
        var peaks = bands.Where(b => b.Enabled)
            .Select(b => BuildPeakCoefficients(b, fs))
            .Where(static x => x.Length == 5)
            .ToList();

        if (peaks.Count == 0)
            return new double[frequencyHz.Count];

        var result = new double[frequencyHz.Count];
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            // Normalized angular frequency in radians per sample. For example, 1000 Hz at 48000 Hz
            // gives about 0.1309.
            var wStep = 2 * Math.PI * frequencyHz[i] / fs;
            double sumDb = 0;
            foreach (var co in peaks)
            {
                var b0 = co[0];
                var b1 = co[1];
                var b2 = co[2];
                var a1 = co[3];
                var a2 = co[4];
                var cosW = Math.Cos(wStep);
                var sinW = Math.Sin(wStep);
                var cos2 = Math.Cos(2 * wStep);
                var sin2 = Math.Sin(2 * wStep);
                // H(e^jw) = (b0 + b1·e^-jw + b2·e^-2jw) / (1 + a1·e^-jw + a2·e^-2jw). Expanding
                // e^-jkw as cos(kw) − j·sin(kw) gives these real parts and negated sine sums.
                var numRe = b0 + b1 * cosW + b2 * cos2;
                var numIm = -(b1 * sinW + b2 * sin2);
                var denRe = 1 + a1 * cosW + a2 * cos2;
                var denIm = -(a1 * sinW + a2 * sin2);
                const double eps = 1e-12;
                // The squared magnitude is used, so 10·log10 gives dB directly. The eps floor
                // keeps the division finite, and double.Epsilon keeps Log10 away from zero.
                var m2 = (numRe * numRe + numIm * numIm) / Math.Max(denRe * denRe + denIm * denIm, eps);
                sumDb += 10 * Math.Log10(Math.Max(m2, double.Epsilon));
            }

            result[i] = sumDb;
        }

        return result;
    }

    /// <param name="peakingCoeffsNormalized">[b0,b1,b2,a1,a2], a0=1 (RBJ peaking).</param>
    public static void AddPeakingBiquadDbInPlace(
        double[] peakingCoeffsNormalized,
        ReadOnlySpan<double> frequencyHz,
        double sampleRateHz,
        Span<double> magnitudeDbAccumulated)
    {
        if (peakingCoeffsNormalized.Length != 5 || frequencyHz.Length != magnitudeDbAccumulated.Length)
            return;

        var b0 = peakingCoeffsNormalized[0];
        var b1 = peakingCoeffsNormalized[1];
        var b2 = peakingCoeffsNormalized[2];
        var a1 = peakingCoeffsNormalized[3];
        var a2 = peakingCoeffsNormalized[4];
        for (var i = 0; i < frequencyHz.Length; i++)
        {
            var wStep = 2 * Math.PI * frequencyHz[i] / sampleRateHz;
            var cosW = Math.Cos(wStep);
            var sinW = Math.Sin(wStep);
            var cos2 = Math.Cos(2 * wStep);
            var sin2 = Math.Sin(2 * wStep);
            var numRe = b0 + b1 * cosW + b2 * cos2;
            var numIm = -(b1 * sinW + b2 * sin2);
            var denRe = 1 + a1 * cosW + a2 * cos2;
            var denIm = -(a1 * sinW + a2 * sin2);
            const double eps = 1e-12;
            var m2 = (numRe * numRe + numIm * numIm) / Math.Max(denRe * denRe + denIm * denIm, eps);
            magnitudeDbAccumulated[i] += 10 * Math.Log10(Math.Max(m2, double.Epsilon));
        }
    }

    /// <summary>RBJ peaking biquad normalized coefficients without importing Galbevel apply utilities.</summary>
    public static double[] BuildPeakCoefficients(ManualEqBandDto band, double sampleRateHz)
    {
        // Returns no coefficients for a non-finite value, a frequency outside 20–20000 Hz, a Q
        // outside 0.2–12, or a gain under 0.001 dB in magnitude. Such a band then draws nothing.
        if (!double.IsFinite(band.Freq) || band.Freq < 20 || band.Freq > 20000 ||
            !double.IsFinite(band.GainDb) || Math.Abs(band.GainDb) < 0.001 ||
            !double.IsFinite(band.Q) || band.Q < 0.2 || band.Q > 12)
            return [];

        // A is 10^(G/40), so the peak gain at the center frequency is A² = 10^(G/20), which is
        // exactly G dB. For +6 dB, A is about 1.413.
        var A = Math.Pow(10, band.GainDb / 40);
        var w0 = 2 * Math.PI * band.Freq / sampleRateHz;
        // Bandwidth term. At 1000 Hz, 48000 Hz and Q 1, sin(0.1309)/2 gives about 0.0653.
        var alpha = Math.Sin(w0) / (2 * band.Q);
        var cosW0 = Math.Cos(w0);
        var b0 = 1 + alpha * A;
        var b1 = -2 * cosW0;
        var b2 = 1 - alpha * A;
        var a0 = 1 + alpha / A;
        var a1 = -2 * cosW0;
        var a2 = 1 - alpha / A;
        // Dividing everything by a0 makes the leading denominator coefficient 1, which the
        // evaluators assume when they write the denominator as 1 + a1·… + a2·….
        return new[] { b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0 };
    }

    /// <summary>
    /// Single-frequency form of the same evaluation. A coefficient span of the wrong length returns
    /// 0 dB, so adding the result to a sum leaves it unchanged.
    /// </summary>
    public static double AccumulateBandMagnitudeDb(ReadOnlySpan<double> peakingNormalizedCoefficients5Sample, double frequencyHz, double sampleRateHz)
    {
        if (peakingNormalizedCoefficients5Sample.Length != 5)
            return 0;

        var b0 = peakingNormalizedCoefficients5Sample[0];
        var b1 = peakingNormalizedCoefficients5Sample[1];
        var b2 = peakingNormalizedCoefficients5Sample[2];
        var a1 = peakingNormalizedCoefficients5Sample[3];
        var a2 = peakingNormalizedCoefficients5Sample[4];
        var wStep = 2 * Math.PI * frequencyHz / sampleRateHz;
        var cosW = Math.Cos(wStep);
        var sinW = Math.Sin(wStep);
        var cos2 = Math.Cos(2 * wStep);
        var sin2 = Math.Sin(2 * wStep);
        var numRe = b0 + b1 * cosW + b2 * cos2;
        var numIm = -(b1 * sinW + b2 * sin2);
        var denRe = 1 + a1 * cosW + a2 * cos2;
        var denIm = -(a1 * sinW + a2 * sin2);
        const double eps = 1e-12;
        var mag2 = (numRe * numRe + numIm * numIm) / Math.Max(denRe * denRe + denIm * denIm, eps);
        return 10 * Math.Log10(Math.Max(mag2, double.Epsilon));
    }
}
