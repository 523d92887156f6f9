/*
 * Turns a measured transfer function into FIR correction taps by designing the filter in the
 * frequency domain. TryBuildToTargetDegrees samples the measured phase at each FFT bin and shifts
 * it towards one target phase, weighted by the band mask. That target is either given or derived
 * from the region's phase slope. In MagnitudeAndPhase mode it also applies a capped
 * inverse-magnitude gain, and every bin gets a centring delay. The Hermitian-mirrored spectrum is
 * inverse-transformed, cut to the tap count, Hann-windowed and peak-normalised. The helpers are
 * static and keep no state between calls.
 */
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Builds linear-phase FIR taps from a measured TF phase region (frequency domain → IFFT).
/// </summary>
public static class PhaseFirCorrectionBuilder
{
    /// <summary>Maximum magnitude EQ boost in phase-cleanup mode (dB).</summary>
    public const double MaxMagnitudeBoostDb = 3.0;

    /// <summary>
    /// Passes NaN as the target, so TryBuildToTargetDegrees derives the target phase from the
    /// region's measured slope instead of using a fixed angle.
    /// </summary>
    public static BuildResult TryBuild(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds region,
        double delayCompensationMs,
        PhaseFirExportOptions options)
        => TryBuildToTargetDegrees(frequenciesHz, phaseRadians, magnitudeDb, region, delayCompensationMs, double.NaN, options);

    public static BuildResult TryBuildToTargetDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> magnitudeDb,
        PhaseRegionBounds region,
        double delayCompensationMs,
        double targetPhaseDegrees,
        PhaseFirExportOptions options)
    {
        // The three series must line up index by index and hold at least 16 points; a failed check
        // returns an empty tap array with Success false rather than throwing.
        if (!region.IsValid || frequenciesHz.Count != phaseRadians.Count ||
            frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count < 16)
        {
            return new BuildResult([], "Insufficient TF data for FIR.", false);
        }

        // Requested tap counts snap up to 512, 1024, 2048 or 4096; for example 700 becomes 1024,
        // and anything above 2048 becomes 4096.
        int taps = NextValidTapCount(options.TapCount);
        // A zero or negative sample rate falls back to 48 kHz.
        double fs = options.SampleRateHz > 0 ? options.SampleRateHz : 48000;
        // The FFT is at least twice the tap count, so the impulse is designed on a finer grid than
        // is kept: 1024 taps give nfft 2048, and 512 taps give 1024.
        int nfft = NextPow2(Math.Max(taps * 2, 512));
        if (nfft < taps)
        {
            nfft = NextPow2(taps);
        }

        int half = nfft / 2;

        // Bins that are never filled keep zero magnitude: DC, Nyquist, and any bin whose phase
        // interpolation fails.
        var spectrum = new Complex[nfft];
        for (int i = 0; i < nfft; i++)
        {
            spectrum[i] = Complex.Zero;
        }

        // The safe phase-only mode builds the same spectrum as plain phase-only; only
        // MagnitudeAndPhase moves the gain away from 1.
        var fullMode = options.Mode == PhaseFirExportMode.PhaseOnlySafe
            ? PhaseFirExportMode.PhaseOnly
            : options.Mode;

        // A finite target in degrees is used as given; otherwise the flat target comes from the
        // region analysis.
        double targetPhase = double.IsFinite(targetPhaseDegrees)
            ? targetPhaseDegrees * (Math.PI / 180.0)
            : ComputeFlatTargetPhaseRad(frequenciesHz, phaseRadians, region, delayCompensationMs);

        // Fills the positive-frequency bins 1 to half - 1 at frequency k * fs / nfft; for example,
        // bin 10 at 48 kHz with nfft 2048 is 234.375 Hz.
        for (int k = 1; k < half; k++)
        {
            double f = (k * fs) / nfft;
            double phi = InterpolatePhaseRad(frequenciesHz, phaseRadians, f);
            // Bins whose measured phase cannot be interpolated stay at zero instead of receiving a
            // guessed correction.
            if (!double.IsFinite(phi))
            {
                continue;
            }

            // Masked FIR: full-strength flattening inside the selected band, no overlay correction outside it.
            double wPhase = CosineBandFadeWeight(f, region.LowHz, region.HighHz, 1.0 / 6.0);
            // Adding 2π·f·delay removes the chosen delay from the measured phase before it is
            // compared with the target; 1 ms at 1 kHz adds exactly 2π.
            double delayCompSec = delayCompensationMs / 1000.0;
            double phiCorrected = phi + 2 * Math.PI * f * delayCompSec;
            // The correction is the phase gap scaled by the band weight: full inside the region,
            // easing to zero across the sixth-octave fades, and zero beyond them.
            double deltaPhi = wPhase > 0 ? wPhase * (targetPhase - phiCorrected) : 0;

            double mag = 1.0;
            if (fullMode == PhaseFirExportMode.MagnitudeAndPhase)
            {
                double refDb = InterpolateLinearLog(frequenciesHz, magnitudeDb, f);
                if (double.IsFinite(refDb))
                {
                    // The gain inverts the measured level: +6 dB gives about 0.5, while −6 dB
                    // would give about 2.0 but is capped at +3 dB, about 1.41.
                    mag = Math.Pow(10, -refDb / 20.0);
                    mag = Math.Min(mag, Math.Pow(10, MaxMagnitudeBoostDb / 20.0));
                }
            }

            // A pure delay of taps / 2 samples centres the impulse in the kept taps, under the
            // Hann window; without it the main lobe sits at tap 0, where the window is zero.
            double centreDelayPhi = -2 * Math.PI * k * (taps / 2) / (double)nfft;
            // Each bin holds the gain plus the correction and centring phases; with 1024 taps the
            // centring delay is 512 samples.
            spectrum[k] = Complex.FromPolarCoordinates(mag, deltaPhi + centreDelayPhi);
            if (k < half)
            {
                // Mirroring each bin as its complex conjugate makes the spectrum Hermitian, so the
                // inverse transform is real and the imaginary parts can be dropped.
                spectrum[nfft - k] = Complex.Conjugate(spectrum[k]);
            }
        }

        // Transforms the spectrum array in place; its absolute scale does not matter because
        // NormalizePeak rescales the result.
        Fourier.Inverse(spectrum, FourierOptions.AsymmetricScaling);

        // Only the first taps samples of the nfft-long impulse are kept; thanks to the centring
        // delay, the main lobe lands in the middle of this slice.
        var impulse = new double[taps];
        for (int i = 0; i < taps; i++)
        {
            impulse[i] = spectrum[i].Real;
        }

        // The window tapers the cut ends to zero, and normalising then sets the largest absolute
        // tap to 0.99.
        ApplyHannWindow(impulse);
        NormalizePeak(impulse, 0.99);
        return new BuildResult(impulse, $"FIR built · {taps} taps @ {fs:0} Hz", true);
    }

    /// <summary>
    /// Derives one target phase from the region analysis: the fitted slope in degrees per Hz,
    /// converted to radians and multiplied by the region's geometric centre frequency (about 632.5
    /// Hz for 200–2000 Hz). If the analyzer returns null, the target is 0 rad.
    /// </summary>
    private static double ComputeFlatTargetPhaseRad(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseRadians,
        PhaseRegionBounds region,
        double delayCompensationMs)
    {
        var analysis = PhaseRegionAnalyzer.Analyze(
            phaseRadians,
            frequenciesHz,
            magnitudeDb: null,
            coherenceGamma2: null,
            region,
            delayCompensationMs,
            delayCompensationOn: true);
        if (analysis is null)
        {
            return 0;
        }

        // f0 = region geometric center.
        double f0 = Math.Sqrt(region.LowHz * region.HighHz);
        double slopeRadPerLn = analysis.PhaseSlopeDegPerHz * (Math.PI / 180.0) * f0;
        return slopeRadPerLn;
    }

    /// <summary>
    /// Linear trapezoid weight: 0 outside fadeLo..fadeHi, 1 inside lo..hi, and a straight ramp
    /// between; the 1e-9 floor avoids dividing by zero when a fade edge meets the band edge.
    /// </summary>
    internal static double BandFadeWeight(double f, double fadeLo, double lo, double hi, double fadeHi)
    {
        if (f < fadeLo || f > fadeHi)
        {
            return 0;
        }

        if (f >= lo && f <= hi)
        {
            return 1;
        }

        if (f < lo)
        {
            return Math.Clamp((f - fadeLo) / Math.Max(lo - fadeLo, 1e-9), 0, 1);
        }

        return Math.Clamp((fadeHi - f) / Math.Max(fadeHi - hi, 1e-9), 0, 1);
    }

    /// <summary>Hard mask with cosine fade only at the outer edges (no interior boost outside the region).</summary>
    internal static double CosineBandFadeWeight(
        double f,
        double lo,
        double hi,
        double fadeOctaves = 1.0 / 6.0)
    {
        // A region with a non-positive low edge or reversed bounds gets weight 0 at every
        // frequency, so no phase correction is applied.
        if (lo <= 0 || hi <= lo)
        {
            return 0;
        }

        // Fade edges lie fadeOctaves beyond the band; with the default sixth octave, 200–2000 Hz
        // fades in from about 178.2 Hz and out to about 2244.9 Hz.
        double fadeLo = lo / Math.Pow(2, fadeOctaves);
        double fadeHi = hi * Math.Pow(2, fadeOctaves);
        if (f < fadeLo || f > fadeHi)
        {
            return 0;
        }

        if (f >= lo && f <= hi)
        {
            return 1;
        }

        if (f < lo)
        {
            double t = (f - fadeLo) / Math.Max(lo - fadeLo, 1e-9);
            t = Math.Clamp(t, 0, 1);
            // Raised-cosine ramp from 0 at the fade edge to 1 at the band edge; at t = 0.5 the
            // weight is 0.5.
            return 0.5 * (1 - Math.Cos(Math.PI * t));
        }

        {
            // Applies the same ramp mirrored on the high side, measured down from fadeHi.
            double t = (fadeHi - f) / Math.Max(fadeHi - hi, 1e-9);
            t = Math.Clamp(t, 0, 1);
            return 0.5 * (1 - Math.Cos(Math.PI * t));
        }
    }

    private static double InterpolatePhaseRad(
        IReadOnlyList<double> xs,
        IReadOnlyList<double> phaseRad,
        double x)
    {
        // Phase goes to degrees so the shared display interpolator can be reused, and the result
        // comes back as radians.
        double phaseDeg = PhaseDisplayHelper.InterpolatePhaseAtFrequency(
            xs,
            WrapToDegrees(phaseRad, xs.Count),
            x);
        if (!double.IsFinite(phaseDeg))
        {
            return double.NaN;
        }

        return phaseDeg * (Math.PI / 180.0);
    }

    /// <summary>
    /// Scales each radian value to degrees without changing its range; positions beyond
    /// phaseRad.Count stay 0.
    /// </summary>
    private static double[] WrapToDegrees(IReadOnlyList<double> phaseRad, int count)
    {
        var deg = new double[count];
        for (int i = 0; i < count && i < phaseRad.Count; i++)
        {
            deg[i] = phaseRad[i] * (180.0 / Math.PI);
        }

        return deg;
    }

    /// <summary>Interpolate magnitude (dB) on linear Hz grid log-linearly.</summary>
    private static double InterpolateLinearLog(
        IReadOnlyList<double> xs,
        IReadOnlyList<double> ys,
        double x)
    {
        // Returns NaN for empty or mismatched data, or for a non-positive frequency, because the
        // log of x is taken below.
        if (xs.Count == 0 || xs.Count != ys.Count || x <= 0)
        {
            return double.NaN;
        }

        // Frequencies outside the measured range take the first or last level instead of
        // extrapolating.
        if (x <= xs[0])
        {
            return ys[0];
        }

        int last = xs.Count - 1;
        if (x >= xs[last])
        {
            return ys[last];
        }

        for (int i = 1; i < xs.Count; i++)
        {
            if (x <= xs[i])
            {
                double fx0 = xs[i - 1];
                double fx1 = xs[i];
                // A repeated or descending frequency pair would give a zero or negative log span,
                // so the upper point's level is used directly.
                if (fx1 <= fx0)
                {
                    return ys[i];
                }

                // Interpolates along log frequency: about 316 Hz lies halfway between 100 Hz and
                // 1000 Hz, giving t = 0.5.
                double t = (Math.Log(x) - Math.Log(fx0)) / (Math.Log(fx1) - Math.Log(fx0));
                return ys[i - 1] + t * (ys[i] - ys[i - 1]);
            }
        }

        return double.NaN;
    }

    private static void ApplyHannWindow(double[] impulse)
    {
        int n = impulse.Length;
        if (n < 2)
        {
            return;
        }

        for (int i = 0; i < n; i++)
        {
            // Symmetric Hann window over n - 1 intervals: both end taps become 0, and for n = 4
            // the weights are 0, 0.75, 0.75, 0.
            double w = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1)));
            impulse[i] *= w;
        }
    }

    private static void NormalizePeak(double[] impulse, double targetPeak)
    {
        double peak = 0;
        for (int i = 0; i < impulse.Length; i++)
        {
            peak = Math.Max(peak, Math.Abs(impulse[i]));
        }

        // A near-silent impulse is left unscaled rather than divided by almost zero.
        if (peak < 1e-12)
        {
            return;
        }

        // For example, a peak of 0.5 gives a scale of 1.98.
        double scale = targetPeak / peak;
        for (int i = 0; i < impulse.Length; i++)
        {
            impulse[i] *= scale;
        }
    }

    private static int NextValidTapCount(int taps)
    {
        return taps switch
        {
            <= 512 => 512,
            <= 1024 => 1024,
            <= 2048 => 2048,
            _ => 4096
        };
    }

    /// <summary>
    /// Returns the smallest power of two not below n: 1 for n ≤ 1, and 2048 for 1500.
    /// </summary>
    private static int NextPow2(int n)
    {
        int p = 1;
        while (p < n)
        {
            p <<= 1;
        }

        return p;
    }

    public sealed record BuildResult(double[] Taps, string Message, bool Success);
}
