/*
 * Estimates a cable's frequency response from a reference signal and a time-aligned capture of it.
 * Both signals are zero-padded to one power-of-two FFT and divided bin by bin with a regularized
 * (Wiener-style) ratio that also yields a per-bin confidence. The response is then sampled at
 * log-spaced frequencies, phase-unwrapped, blanked where confidence is low, optionally smoothed,
 * and its phase is cut off above the highest-frequency abrupt step. An optional plain Y/X ratio on
 * the same grid is returned for comparison, and input that is too short, silent or leaves an empty
 * display range yields an empty result.
 */
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

/// <summary>
/// Cable sweep transfer estimation.
/// Bounded FFT size (≤ 131072).
///
/// H_est(f) = S_y · conj(S_x) / (|S_x|² + reg)
/// Mag dB = 20·log10(|H|). Phase unwrapped ONCE here (in radians), before display.
/// </summary>
public static class CableSweepTransferAnalyzer
{
    private const double MagDbFloor = -120.0;
    private const double WienerEpsilonRelative = 1.0e-6;
    private const double RegPower = 0.42;
    /// <summary>
    /// Regularization never drops below this share of the strongest reference bin's power, so weak
    /// bins cannot produce huge ratios.
    /// </summary>
    private const double MinRegVsMax = 8.0e-8;
    /// <summary>
    /// Because confidence is sxPower/(sxPower+reg), the value 0.12 means a point is shown only when
    /// the reference power is at least about 0.136 times the regularization term.
    /// </summary>
    private const double MinConfidenceForDisplay = 0.12;
    private const int TargetLogPoints = 256;

    /// <summary>
    /// All non-raw arrays are parallel and indexed by the log-spaced frequency points; the Raw
    /// arrays stay null unless raw debug output was requested.
    /// </summary>
    public sealed record TransferResult(
        double[] FrequencyHz,
        double[] MagnitudeDb,
        double[] PhaseDeg,
        double[] CoherenceOrConfidence,
        bool PhaseUnwrapped,
        double PhaseReliableUpToHz,
        string PhaseReliabilityNote,
        double[]? RawFrequencyHz = null,
        double[]? RawMagnitudeDb = null,
        double[]? RawPhaseDeg = null);

    /// <summary>UI entry point: Wiener transfer + log-spaced sampling in [freqMinHz, freqMaxHz].</summary>
    public static TransferResult AnalyzeReal(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> alignedCapturedMono,
        int sampleRate,
        double freqMinHz,
        double freqMaxHz,
        bool smoothSixthOctave = false,
        bool includeRawDebug = false)
    {
        // Forwards every argument unchanged, so both entry points give identical results.
        return AnalyzeTransfer(
            referenceMono,
            alignedCapturedMono,
            sampleRate,
            freqMinHz,
            freqMaxHz,
            smoothSixthOctave,
            includeRawDebug);
    }

    public static TransferResult AnalyzeTransfer(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> alignedCapturedMono,
        int sampleRate,
        double freqMinHz,
        double freqMaxHz,
        bool smoothSixthOctave = false,
        bool includeRawDebug = false)
    {
        DiagnosticLog.CableTest("response_source=TransferAnalyzer");
        DiagnosticLog.CableTest($"transfer_analyze smoothing={(smoothSixthOctave ? "1/6oct" : "none")} rawDebug={includeRawDebug}");

        if (referenceMono.Length < 512 || alignedCapturedMono.Length < 512 || sampleRate < 4000)
        {
            return Empty();
        }

        int used = Math.Min(referenceMono.Length, alignedCapturedMono.Length);
        // Examples: 10000 usable samples clamp to 10000 and round up to nFft 16384; 600 samples
        // give nFft 4096 with zero padding; 200000 samples clamp to 131072, and the next line
        // trims used to match.
        int nFft = NextPow2(Math.Clamp(used, 4096, 131072));
        used = Math.Min(used, nFft);

        Complex[] refSpec = ForwardFftPadded(referenceMono, used, nFft);
        Complex[] capSpec = ForwardFftPadded(alignedCapturedMono, used, nFft);

        double binHz = sampleRate / (double)nFft;
        double refPowerMax = 0;
        for (int k = 0; k < nFft; k++)
        {
            // Scans all nFft bins, including the mirrored upper half, to find the strongest
            // reference bin.
            double p = refSpec[k].MagnitudeSquared();
            if (p > refPowerMax)
            {
                refPowerMax = p;
            }
        }

        // A near-silent reference would make every ratio meaningless, so it is treated as no
        // result.
        if (refPowerMax < 1e-18)
        {
            return Empty();
        }

        Complex[] transferSpec = new Complex[nFft];
        double[] confidenceSpec = new double[nFft];

        for (int k = 0; k < nFft; k++)
        {
            Complex sx = refSpec[k];
            Complex sy = capSpec[k];
            double sxPower = sx.MagnitudeSquared();
            double snr = sxPower / (refPowerMax + 1e-30);
            // reg = max(1e-6·snr^0.42·Pmax, 8e-8·Pmax). At snr 1 this gives 1e-6·Pmax; below an
            // snr of about 2.4e-3 the floor term wins. Weaker bins thus get a smaller absolute
            // term but a larger one relative to their own power.
            double reg = Math.Max(
                WienerEpsilonRelative * Math.Pow(Math.Clamp(snr, 1e-22, 1.0), RegPower) * refPowerMax,
                MinRegVsMax * refPowerMax);

            // The 1e-24 keeps the denominator non-zero even if both power terms are zero.
            double den = sxPower + reg + 1e-24;
            // When reg is small next to sxPower, this equals Sy/Sx; as reg dominates, it shrinks
            // toward zero rather than blowing up.
            transferSpec[k] = sy * Complex.Conjugate(sx) / den;
            // Confidence lies in [0, 1) and approaches 1 only where the reference power clearly
            // exceeds reg.
            confidenceSpec[k] = sxPower / den;
        }

        // The display range stops at 0.48 of the sample rate, just below Nyquist (23040 Hz at 48
        // kHz), and starts no lower than one bin.
        double nyquist = sampleRate * 0.48;
        double displayFMin = Math.Max(freqMinHz, binHz);
        double displayFMax = Math.Min(freqMaxHz, nyquist);
        if (displayFMax <= displayFMin)
        {
            return Empty();
        }

        var (freq, magDb, phaseDeg, conf) = SampleLogSpacedTransfer(
            transferSpec,
            confidenceSpec,
            nFft,
            sampleRate,
            displayFMin,
            displayFMax,
            TargetLogPoints);

        if (freq.Length == 0)
        {
            return Empty();
        }

        // Phase is passed to the unwrapper in radians, with 1000.0 given alongside the
        // frequencies, and the result is written back in degrees.
        var phaseRad = PhaseAnalysisTools.UnwrapRadiansFromReference(
            freq,
            phaseDeg.Select(p => p * Math.PI / 180.0).ToArray(),
            1000.0);
        for (int i = 0; i < phaseDeg.Length; i++)
        {
            phaseDeg[i] = phaseRad[i] * (180.0 / Math.PI);
        }

        // Masking comes after unwrapping, so the NaN points it creates are skipped by smoothing
        // and by the phase reliability scan that follow.
        ApplyConfidenceMask(freq, conf, magDb, phaseDeg);

        if (smoothSixthOctave)
        {
            SmoothSixthOctave(freq, magDb);
        }

        // When smoothing is on, this check sees the smoothed magnitude, so the 12 dB step test
        // runs on averaged values.
        var (phaseReliableUpToHz, phaseNote, phaseMasked) =
            ApplyPhaseReliabilityMask(freq, magDb, phaseDeg);

        double[]? rawFreq = null, rawMag = null, rawPhase = null;
        if (includeRawDebug)
        {
            // The debug ratio uses the raw spectra with no regularization, so it shows what the
            // Wiener term suppresses.
            var raw = BuildNaiveFftRatioDebug(refSpec, capSpec, nFft, sampleRate, displayFMin, displayFMax, TargetLogPoints);
            rawFreq = raw.Frequency;
            rawMag = raw.MagnitudeDb;
            rawPhase = raw.PhaseDeg;
        }

        // Only finite values are logged, because masked points are NaN.
        var finiteMag = magDb.Where(double.IsFinite).ToArray();
        DiagnosticLog.CableTest(
            $"transfer_response points={freq.Length} freqMin={displayFMin:F0} freqMax={displayFMax:F0} " +
            $"magMin={(finiteMag.Length > 0 ? finiteMag.Min() : double.NaN):F1} " +
            $"magMax={(finiteMag.Length > 0 ? finiteMag.Max() : double.NaN):F1}");
        DiagnosticLog.CableTest($"phase_reliability usableHz={(double.IsFinite(phaseReliableUpToHz) ? phaseReliableUpToHz : double.NaN):F0}");

        // The returned phase is the reliability-masked copy, while the confidence array is
        // returned unmasked.
        return new TransferResult(
            freq,
            magDb,
            phaseMasked,
            conf,
            PhaseUnwrapped: true,
            PhaseReliableUpToHz: phaseReliableUpToHz,
            PhaseReliabilityNote: phaseNote,
            rawFreq,
            rawMag,
            rawPhase);
    }

    /// <summary>
    /// Builds pointCount (at least 32) frequencies spaced evenly in log from fMin to fMax
    /// inclusive, and reads H and confidence at each one by linear interpolation between
    /// neighbouring bins.
    /// </summary>
    private static (double[] Freq, double[] MagDb, double[] PhaseDeg, double[] Confidence)
        SampleLogSpacedTransfer(
            Complex[] transferSpec,
            double[] confidence,
            int nFft,
            int sampleRate,
            double fMin,
            double fMax,
            int pointCount)
    {
        int pts = Math.Max(32, pointCount);
        double[] freq = new double[pts];
        double[] magDb = new double[pts];
        double[] phaseDeg = new double[pts];
        double[] conf = new double[pts];

        double logMin = Math.Log10(fMin);
        double logMax = Math.Log10(fMax);
        int maxBin = nFft / 2;

        for (int i = 0; i < pts; i++)
        {
            double u = pts == 1 ? 0.5 : i / (double)(pts - 1);
            double f = Math.Pow(10.0, logMin + (logMax - logMin) * u);
            freq[i] = f;

            // Example: 1000 Hz with nFft 16384 at 48 kHz gives binPos 341.33, so k0 is 341 and t
            // is 0.33.
            double binPos = f * nFft / sampleRate;
            int k0 = (int)Math.Floor(binPos);
            // The clamp keeps k0 off DC and keeps k0+1 inside the positive-frequency half.
            k0 = Math.Clamp(k0, 1, maxBin - 2);
            double t = binPos - k0;

            // The complex values are interpolated rather than their magnitudes, so two bins with
            // opposing phase can partly cancel.
            Complex h0 = transferSpec[k0] * (1.0 - t) + transferSpec[k0 + 1] * t;
            double c0 = confidence[k0] * (1.0 - t) + confidence[k0 + 1] * t;

            // The floor caps the lowest magnitude at -240 dB instead of -infinity.
            double mag = Math.Max(h0.Magnitude, 1e-12);
            magDb[i] = 20.0 * Math.Log10(mag);
            phaseDeg[i] = h0.Phase * (180.0 / Math.PI);
            conf[i] = c0;
        }

        return (freq, magDb, phaseDeg, conf);
    }

    private static void ApplyConfidenceMask(double[] freq, double[] conf, double[] magDb, double[] phaseDeg)
    {
        for (int i = 0; i < freq.Length; i++)
        {
            // The negated comparison also masks points whose confidence is NaN.
            if (!(conf[i] >= MinConfidenceForDisplay))
            {
                magDb[i] = double.NaN;
                phaseDeg[i] = double.NaN;
            }
        }
    }

    private static (double[] Frequency, double[] MagnitudeDb, double[] PhaseDeg) BuildNaiveFftRatioDebug(
        Complex[] refSpec,
        Complex[] capSpec,
        int nFft,
        int sampleRate,
        double fMin,
        double fMax,
        int pointCount)
    {
        int pts = Math.Max(32, pointCount);
        var freq = new double[pts];
        var mag = new double[pts];
        var ph = new double[pts];
        double logMin = Math.Log10(fMin);
        double logMax = Math.Log10(fMax);

        for (int i = 0; i < pts; i++)
        {
            double u = pts == 1 ? 0.5 : i / (double)(pts - 1);
            double f = Math.Pow(10.0, logMin + (logMax - logMin) * u);
            freq[i] = f;
            double binPos = f * nFft / sampleRate;
            int k0 = (int)Math.Floor(binPos);
            k0 = Math.Clamp(k0, 1, nFft / 2 - 2);
            double t = binPos - k0;
            Complex xs = refSpec[k0] * (1 - t) + refSpec[k0 + 1] * t;
            // Near-zero reference bins would give unbounded ratios, so they are marked NaN
            // instead.
            if (xs.Magnitude < 1e-9)
            {
                mag[i] = double.NaN;
                ph[i] = double.NaN;
                continue;
            }

            Complex ys = capSpec[k0] * (1 - t) + capSpec[k0 + 1] * t;
            Complex h = ys / xs;
            mag[i] = 20.0 * Math.Log10(Math.Max(h.Magnitude, 1e-12));
            ph[i] = h.Phase * (180.0 / Math.PI);
        }

        return (freq, mag, ph);
    }

    /// <summary>
    /// Scans adjacent point pairs from the top frequency downward. The first pair with a phase
    /// slope above 180°/octave or a magnitude step above 12 dB sets the cutoff, and phase from that
    /// pair's upper point onward is blanked.
    /// </summary>
    private static (double PhaseReliableUpToHz, string Note, double[] PhaseMasked) ApplyPhaseReliabilityMask(
        double[] freq,
        double[] magDb,
        double[] phaseDeg)
    {
        // With fewer than 4 points, nothing is masked and the cutoff is NaN.
        if (freq.Length < 4 || phaseDeg.Length != freq.Length)
        {
            return (double.NaN, string.Empty, phaseDeg);
        }

        // By default the cutoff is the top frequency, meaning the whole range is treated as
        // reliable.
        double cutoff = freq[^1];
        double[] masked = (double[])phaseDeg.Clone();

        for (int i = freq.Length - 1; i >= 1; i--)
        {
            if (!double.IsFinite(freq[i]) || !double.IsFinite(freq[i - 1]))
            {
                continue;
            }

            if (!double.IsFinite(phaseDeg[i]) || !double.IsFinite(phaseDeg[i - 1]))
            {
                continue;
            }

            double octaves = Math.Log2(freq[i] / freq[i - 1]);
            if (octaves <= 0)
            {
                continue;
            }

            // The phase step is scaled to degrees per octave. With 256 points from 20 Hz to 20
            // kHz, the spacing is about 0.039 octave, so a step of about 7° already exceeds
            // 180°/octave. The magnitude step is not scaled.
            double dPhaseDeg = Math.Abs(phaseDeg[i] - phaseDeg[i - 1]) / octaves;
            double dMagDb = double.IsFinite(magDb[i]) && double.IsFinite(magDb[i - 1])
                ? Math.Abs(magDb[i] - magDb[i - 1])
                : 0;

            if (dPhaseDeg > 180.0 || dMagDb > 12.0)
            {
                cutoff = freq[i - 1];
                for (int j = i; j < masked.Length; j++)
                {
                    masked[j] = double.NaN;
                }

                break;
            }
        }

        // A note is produced only when the cutoff falls below 85% of the top frequency, for
        // example under 17000 Hz when the range ends at 20 kHz.
        string note = double.IsFinite(cutoff) && cutoff < freq[^1] * 0.85
            ? $"Phase unreliable above {cutoff:F0} Hz"
            : string.Empty;

        return (cutoff, note, masked);
    }

    private static TransferResult Empty() =>
        new(
            Array.Empty<double>(),
            Array.Empty<double>(),
            Array.Empty<double>(),
            Array.Empty<double>(),
            PhaseUnwrapped: false,
            PhaseReliableUpToHz: double.NaN,
            PhaseReliabilityNote: string.Empty);

    private static void SmoothSixthOctave(double[] freqs, double[] magDb)
    {
        if (freqs.Length < 3)
        {
            return;
        }

        // The value is 1/12 octave either side of each point, which spans a 1/6-octave window in
        // total.
        const double ratio = 0.08333333333333333;
        // Averages read from this unsmoothed copy, so earlier results do not feed into later
        // points.
        double[] magCopy = (double[])magDb.Clone();

        for (int i = 0; i < freqs.Length; i++)
        {
            if (!double.IsFinite(magCopy[i]))
            {
                continue;
            }

            double f = freqs[i];
            double fLo = f / Math.Pow(2.0, ratio);
            double fHi = f * Math.Pow(2.0, ratio);
            double sum = 0;
            int count = 0;
            for (int k = 0; k < freqs.Length; k++)
            {
                if (freqs[k] < fLo || freqs[k] > fHi || !double.IsFinite(magCopy[k]))
                {
                    continue;
                }

                sum += magCopy[k];
                count++;
            }

            // Count is at least 1 here, because the point itself is finite and lies inside its own
            // window.
            if (count > 0)
            {
                magDb[i] = sum / count;
            }
        }
    }

    private static Complex[] ForwardFftPadded(ReadOnlySpan<float> mono, int usedSamples, int nFft)
    {
        var buffer = new Complex[nFft];
        int n = Math.Min(usedSamples, mono.Length);
        for (int i = 0; i < n; i++)
        {
            buffer[i] = new Complex(mono[i], 0);
        }

        // Both spectra use the same scaling, so it cancels in the transfer ratio.
        Fourier.Forward(buffer, FourierOptions.AsymmetricScaling);
        return buffer;
    }

    /// <summary>
    /// Returns the smallest power of two that is at least n, for example 16384 for 10000, and
    /// returns 1 when n is 1 or less.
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
}
