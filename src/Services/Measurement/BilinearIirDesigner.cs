/*
 * Builds A- and C-weighting denominators in descending powers of s by convolving squared and
 * single pole factors. Each is paired with a pure s⁴ or s² numerator, and both are mapped to the z
 * domain with BilinearTransform. NormalizeBa then scales so a[0] is 1, and
 * NormalizeDigitalGainAtFrequencyHz rescales only b, using EvalDigitalTf, so the response
 * magnitude at 1 kHz is 1. The digital arrays hold coefficients in ascending powers of z⁻¹, the
 * order EvalDigitalTf expects.
 */
using System.Numerics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Analog A-weighting / C-weighting prototypes (IEC 61672 pole frequencies),
/// discretized via the bilinear transform at the target sample rate, then normalized
/// so the digital transfer function has 0 dB gain at 1 kHz exactly.
/// Coefficients are returned as direct-form polynomials (b, a) with a[0] = 1.
/// </summary>
internal static class BilinearIirDesigner
{
    public static void DesignAcousticAWeighting(double sampleRate, out double[] b, out double[] a)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // A(s) = s⁴
        //        / ((s + w1)²·(s + w2)·(s + w3)·(s + w4)²)
        var d0 = new[] { 1.0, 2.0 * W1, W1 * W1 };
        var d1 = new[] { 1.0, W2 };
        var d2 = new[] { 1.0, W3 };
        var d34 = new[] { 1.0, 2.0 * W4, W4 * W4 };
        // Convolving the descending-power factors multiplies the polynomials into a degree-6
        // denominator: (s + W1)² and (s + W4)² contribute two each, and W2 and W3 one each.
        var den = PolyConv(PolyConv(PolyConv(d0, d1), d2), d34);

        // The numerator array is s⁴ written highest power first, so the z-domain result has degree
        // max(4, 6) = 6.
        BilinearTransform(new[] { 1.0, 0.0, 0.0, 0.0, 0.0 }, den, sampleRate, out var bz, out var az);

        // Dividing both arrays by a[0] leaves the response unchanged but makes a[0] equal 1, the
        // direct-form convention.
        NormalizeBa(ref bz, ref az);
        NormalizeDigitalGainAtFrequencyHz(bz, az, sampleRate, 1000.0);

        b = bz;
        a = az;
    }

    public static void DesignAcousticCWeighting(double sampleRate, out double[] b, out double[] a)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // C(s) = s² / ((s + w1)²·(s + w4)²)
        var den1 = new[] { 1.0, 2.0 * W1, W1 * W1 };
        var den2 = new[] { 1.0, 2.0 * W4, W4 * W4 };
        // (s + W1)²·(s + W4)² has degree 4 against an s² numerator, so the digital filter is of
        // order 4.
        var den = PolyConv(den1, den2);
        BilinearTransform(new[] { 1.0, 0.0, 0.0 }, den, sampleRate, out var bz, out var az);

        NormalizeBa(ref bz, ref az);
        NormalizeDigitalGainAtFrequencyHz(bz, az, sampleRate, 1000.0);

        b = bz;
        a = az;
    }

    /// <summary>Scale b so |H(e^jω)| = 1 at angular rate ω = 2π f_Hz / f_s.</summary>
    public static void NormalizeDigitalGainAtFrequencyHz(
        double[] b,
        double[] a,
        double sampleRate,
        double fHz)
    {
        // Example: 1000 Hz at a 48000 Hz rate gives ω = 2π/48 ≈ 0.1309 rad per sample.
        var omega = 2 * Math.PI * fHz / sampleRate;
        var h = EvalDigitalTf(b, a, omega);
        var m = h.Magnitude;
        // A near-zero magnitude leaves b untouched instead of dividing by it.
        if (m < 1e-30)
            return;
        // Only b is scaled, so the poles stay put and the whole response changes by the same
        // factor.
        var scale = 1.0 / m;
        for (var i = 0; i < b.Length; i++)
            b[i] *= scale;
    }

    /// <summary>
    /// Evaluate H(e^{j·omega}) for direct-form z-transfer b / a,
    /// i.e. Σ b_k e^{-j k ω} / Σ a_k e^{-j k ω}.
    /// </summary>
    public static Complex EvalDigitalTf(double[] b, double[] a, double omegaRadPerSample)
    {
        // u is e^{-jω}, and nu steps through its powers, so coefficient k is weighted by e^{-jkω}
        // without an exponential per term.
        var u = Complex.FromPolarCoordinates(1, -omegaRadPerSample);
        Complex nu = 1;
        Complex num = 0;
        for (var k = 0; k < b.Length; k++)
        {
            num += b[k] * nu;
            nu *= u;
        }

        nu = 1;
        Complex den = 0;
        for (var k = 0; k < a.Length; k++)
        {
            den += a[k] * nu;
            nu *= u;
        }

        return num / den;
    }

    private static void NormalizeBa(ref double[] b, ref double[] a)
    {
        // An empty array or a zero leading coefficient leaves both arrays unchanged.
        if (a.Length == 0 || Math.Abs(a[0]) < 1e-30)
            return;
        var a0 = a[0];
        for (var i = 0; i < a.Length; i++) a[i] /= a0;
        for (var i = 0; i < b.Length; i++) b[i] /= a0;
    }

    /// <summary>
    /// Substitutes s = 2·fs·(1 − z⁻¹)/(1 + z⁻¹) and multiplies through by (1 + z⁻¹)^d, where d is
    /// the larger analog degree, so both outputs have length d + 1.
    /// </summary>
    private static void BilinearTransform(
        double[] b,
        double[] a,
        double fs,
        out double[] bz,
        out double[] az)
    {
        var dB = b.Length - 1;
        var dA = a.Length - 1;
        var d = Math.Max(dB, dA);
        var pB = new double[d + 1];
        var pA = new double[d + 1];

        // The coefficient of s^k, b[dB − k], becomes (2fs)^k·(1 − z⁻¹)^k·(1 + z⁻¹)^(d−k).
        // Expanding both binomials and keeping terms with l + m = i gives the coefficient of z⁻ⁱ,
        // with sign (−1)^l from the first binomial.
        for (var i = 0; i <= d; i++)
        {
            double acc = 0;
            for (var k = 0; k <= dB; k++)
            {
                for (var l = 0; l <= k; l++)
                {
                    for (var m = 0; m <= d - k; m++)
                    {
                        if (l + m != i)
                            continue;
                        acc += Comb(k, l)
                               * Comb(d - k, m)
                               * b[dB - k]
                               * Math.Pow(2 * fs, k)
                               * ((l & 1) == 0 ? 1 : -1);
                    }
                }
            }

            pB[i] = acc;
        }

        // The same expansion is applied to the denominator, using the same d so numerator and
        // denominator line up term by term.
        for (var i = 0; i <= d; i++)
        {
            double acc = 0;
            for (var k = 0; k <= dA; k++)
            {
                for (var l = 0; l <= k; l++)
                {
                    for (var m = 0; m <= d - k; m++)
                    {
                        if (l + m != i)
                            continue;
                        acc += Comb(k, l)
                               * Comb(d - k, m)
                               * a[dA - k]
                               * Math.Pow(2 * fs, k)
                               * ((l & 1) == 0 ? 1 : -1);
                    }
                }
            }

            pA[i] = acc;
        }

        bz = pB;
        az = pA;
    }

    /// <summary>
    /// Plain polynomial product: inputs of m and n terms give m + n − 1 terms, for example [1,
    /// a]·[1, b] = [1, a + b, ab].
    /// </summary>
    private static double[] PolyConv(double[] p, double[] q)
    {
        var r = new double[p.Length + q.Length - 1];
        for (var i = 0; i < p.Length; i++)
        {
            for (var j = 0; j < q.Length; j++)
                r[i + j] += p[i] * q[j];
        }

        return r;
    }

    /// <summary>Binomial coefficient C(n, k).</summary>
    private static double Comb(int n, int k)
    {
        // Out-of-range k yields 0. Using the smaller of k and n − k shortens the loop, and each
        // step stays an integer: for C(4, 2), 4/1 = 4, then 4·3/2 = 6.
        if (k < 0 || k > n)
            return 0;
        if (k > n - k)
            k = n - k;
        double r = 1;
        for (var i = 0; i < k; i++)
            r = r * (n - i) / (i + 1);
        return r;
    }

    // IEC 61672 analog prototype pole angular frequencies (rad/s).
    private static readonly double W1 = 129.42731529303637;
    private static readonly double W2 = 676.4015487589464;
    private static readonly double W3 = 4636.125122258764;
    private static readonly double W4 = 76618.52508695953;
}
