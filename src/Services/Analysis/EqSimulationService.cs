/*
 * Predicts how parametric peaking EQ bands reshape a magnitude response. Each band becomes
 * normalized peaking biquad coefficients in the common audio-cookbook form. These are evaluated as
 * dB at every requested frequency. The per-band dB curves are added pointwise, because cascaded
 * filters multiply in linear magnitude. SimulateMeasured adds that total to a measurement, and the
 * row overload first drops disabled and non-PEQ rows. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed class EqSimulationService
{
    public double[] SumPeqMagnitudeDb(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<EqPeqBand> bands,
        double sampleRate)
    {
        int n = frequencyHz.Count;
        var mag = new double[n];
        if (bands.Count == 0)
        {
            // With no bands the result is a zero curve of the frequency list's length.
            return mag;
        }

        foreach (EqPeqBand b in bands)
        {
            // A band is included when its kind is "PEQ" in any letter case, or null or empty. Any
            // other kind is skipped.
            if (!string.Equals(b.FilterKind, "PEQ", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(b.FilterKind))
            {
                continue;
            }

            double[] band = PeakingMagnitudesDb(frequencyHz, sampleRate, b.FrequencyHz, b.GainDb, b.Q);
            for (int j = 0; j < n; j++)
            {
                mag[j] += band[j];
            }
        }

        return mag;
    }

    public double[] SumPeqMagnitudeDbFromPeqBandRows(
        IReadOnlyList<double> frequencyHz,
        IEnumerable<PeqBandRow> rows,
        double sampleRate)
    {
        var list = new List<EqPeqBand>();
        foreach (PeqBandRow r in rows)
        {
            // A blank Type counts as PEQ. Disabled rows and other types are dropped. Q is floored
            // at 0.2, so a row with Q 0.05 is simulated at 0.2.
            if (!r.IsEnabled || !string.Equals(string.IsNullOrWhiteSpace(r.Type) ? "PEQ" : r.Type, "PEQ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            list.Add(new EqPeqBand(r.Frequency, r.Gain, Math.Max(0.2, r.Q), "PEQ"));
        }

        return SumPeqMagnitudeDb(frequencyHz, list, sampleRate);
    }

    /// <summary>
    /// Chuyển sang miền measured: M = R - (-P) = R + P, với P là biên độ PEQ + (vẽ peaking) trả dB âm (cut) / dương (boost).
    /// </summary>
    public double[] SimulateMeasured(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> measuredDb,
        IReadOnlyList<EqPeqBand> bands,
        double sampleRate)
    {
        // Only the measured length is checked, so frequencyHz drives the size of P.
        if (frequencyHz.Count != measuredDb.Count)
        {
            throw new System.ArgumentException("frequencyHz và measuredDb phải cùng độ dài.");
        }

        double[] P = SumPeqMagnitudeDb(frequencyHz, bands, sampleRate);
        var result = new double[measuredDb.Count];
        for (int i = 0; i < result.Length; i++)
        {
            // Gains add in dB: a measured +3 dB point under a −4 dB cut becomes −1 dB.
            result[i] = measuredDb[i] + P[i];
        }

        return result;
    }

    public double[] PeakingMagnitudesDb(
        IReadOnlyList<double> frequencyHz,
        double sampleRate,
        double centerHz,
        double gainDb,
        double q)
    {
        BiquadCoeffs c = PeakingCoefficients(sampleRate, centerHz, gainDb, q);
        int n = frequencyHz.Count;
        var out_ = new double[n];
        for (int i = 0; i < n; i++)
        {
            out_[i] = MagnitudeDbFromBiquad(c, frequencyHz[i], sampleRate);
        }

        return out_;
    }

    private readonly struct BiquadCoeffs
    {
        public BiquadCoeffs(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            B0 = b0;
            B1 = b1;
            B2 = b2;
            A0 = a0;
            A1 = a1;
            A2 = a2;
        }

        public double B0 { get; }
        public double B1 { get; }
        public double B2 { get; }
        public double A0 { get; }
        public double A1 { get; }
        public double A2 { get; }

        public static BiquadCoeffs Normalized(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            // A near-zero a0 falls back to the identity filter, which is 0 dB everywhere, instead
            // of dividing by it.
            if (Math.Abs(a0) < 1e-20)
            {
                return new BiquadCoeffs(1, 0, 0, 1, 0, 0);
            }

            return new BiquadCoeffs(
                b0 / a0,
                b1 / a0,
                b2 / a0,
                1,
                a1 / a0,
                a2 / a0);
        }
    }

    private static BiquadCoeffs PeakingCoefficients(double sampleRate, double fcHz, double gainDb, double q)
    {
        // Invalid parameters give the identity filter, so that band contributes 0 dB.
        if (sampleRate <= 0 || fcHz <= 0 || q <= 0)
        {
            return new BiquadCoeffs(1, 0, 0, 1, 0, 0);
        }

        // Keeps the centre just below Nyquist: at 48 kHz the cap is 23952 Hz.
        fcHz = Math.Clamp(fcHz, 1, sampleRate * 0.499);
        double w0 = 2 * Math.PI * fcHz / sampleRate;
        double sn0 = Math.Sin(w0);
        double cs0 = Math.Cos(w0);
        double alpha = sn0 / (2.0 * q);
        // A is 10^(gain/40). For example, +6 dB gives A ≈ 1.413, and the peak at w0 then equals
        // the requested gain.
        double a = Math.Sqrt(Math.Pow(10.0, gainDb / 20.0));
        double b0 = 1.0 + alpha * a;
        double b1 = -2.0 * cs0;
        double b2 = 1.0 - alpha * a;
        double a0 = 1.0 + alpha / a;
        double a1 = -2.0 * cs0;
        double a2 = 1.0 - alpha / a;

        return BiquadCoeffs.Normalized(b0, b1, b2, a0, a1, a2);
    }

    private static double MagnitudeDbFromBiquad(BiquadCoeffs c, double fHz, double sampleRate)
    {
        if (fHz <= 0 || sampleRate <= 0)
        {
            return 0;
        }

        // Evaluates H(e^jw) with z^-1 = cos w − j·sin w, forms the real and imaginary parts of the
        // numerator and denominator, divides them as complex numbers, then takes the modulus.
        double w = 2 * Math.PI * fHz / sampleRate;
        double cw = Math.Cos(w);
        double sw = -Math.Sin(w);
        double c2w = Math.Cos(2 * w);
        double s2w = -Math.Sin(2 * w);
        double nr = c.B0 + c.B1 * cw + c.B2 * c2w;
        double ni = c.B1 * sw + c.B2 * s2w;
        double dr = c.A0 + c.A1 * cw + c.A2 * c2w;
        double di = c.A1 * sw + c.A2 * s2w;
        double d2 = dr * dr + di * di;
        if (d2 < 1e-30)
        {
            return 0;
        }

        double rr = (nr * dr + ni * di) / d2;
        double ii = (ni * dr - nr * di) / d2;
        double m = Math.Sqrt(rr * rr + ii * ii);
        // The tiny offset keeps the logarithm finite when the magnitude is exactly zero.
        return 20.0 * Math.Log10(m + 1e-20);
    }
}
