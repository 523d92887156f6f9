/*
 * Estimates how far the MIC signal lags the REF signal with band-limited GCC-PHAT, then prefers an
 * early direct-path peak over a later, stronger reflection. FindDelay trims both inputs to the
 * shorter length and builds a peak-normalised correlation curve for non-negative lags with
 * ComputeBandLimitedGccPhat. It chooses a lag from that curve, refines it parabolically through
 * SweepMeasurementService, and scores the integer lag on band-limited copies made by
 * BandLimitCopy. Trust warnings come from low band correlation, a weak GCC peak and disagreement
 * with an optional DSP delay hint, and candidates from DelayCandidateEnumerator (asked for five)
 * are attached to the result.
 */
using System.Buffers;
using System.Collections.Generic;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>
/// Acoustic REF/MIC TF delay: band-limited GCC-PHAT (300–8000 Hz), capture-aware ±2000 ms window.
/// </summary>
public static class AcousticTfDelayFinder
{
    /// <summary>
    /// Pass band shared by ComputeBandLimitedGccPhat and BandLimitCopy. Every FFT bin whose
    /// mirrored frequency falls outside it is zeroed, and so is DC.
    /// </summary>
    public const double BandLoHz = 300.0;
    public const double BandHiHz = 8000.0;

    /// <summary>Legacy tight acoustic cap (same course room only).</summary>
    public const double MaxSearchMsAcoustic = 50.0;
    /// <summary>Capture-aware TF window (external REF; allows house FIR ~2000 ms).</summary>
    public const double MaxSearchMsExternalTf = 2100.0;

    /// <summary>
    /// Kept as an alias of the acoustic cap; FindDelay itself reads MaxSearchMsAcoustic when no
    /// override is given.
    /// </summary>
    [Obsolete("Use MaxSearchMsAcoustic or MaxSearchMsExternalTf")]
    public const double MaxSearchMs = MaxSearchMsAcoustic;

    /// <summary>First-arrival direct-path search window.</summary>
    public const double EarlyDirectWindowMs = 8.0;

    /// <summary>
    /// Fraction of the strongest in-range value that a first-arrival candidate must reach. The
    /// curve is normalised, so the strongest value is 1 whenever it had any energy. That gives 0.25
    /// for the full-range scan, 0.2125 (×0.85) inside the early window and 0.125 (×0.5) for the
    /// late-reflection override.
    /// </summary>
    public const double RelativePeakThreshold = 0.25;

    /// <summary>If DSP hint differs from chosen delay by more than this, mark suspect.</summary>
    public const double DspHintToleranceMs = 8.0;

    /// <param name="maxSearchMsOverride">Delay cap in ms; use <see cref="MaxSearchMsExternalTf"/> for external REF / FIR paths.</param>
    public static AcousticTfDelayResult FindDelay(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        double? dspPathDelayMsHint = null,
        double? maxSearchMsOverride = null)
    {
        // Without an override the 50 ms acoustic cap applies; external REF or FIR paths pass
        // MaxSearchMsExternalTf instead.
        double maxSearchMs = maxSearchMsOverride ?? MaxSearchMsAcoustic;
        int n = Math.Min(refMono.Length, micMono.Length);
        // Both spans are trimmed to the shorter length. Under 512 samples or a non-positive rate,
        // the method returns a zero delay flagged untrusted instead of throwing.
        if (n < 512 || sampleRate <= 0)
        {
            return new AcousticTfDelayResult
            {
                ChosenDelaySamples = 0,
                DelayTrustWarning = true,
                DelayTrustReason = "Buffer too short for acoustic delay search.",
                DelayMethodReason = "unavailable"
            };
        }

        // Lag limit in samples, kept at least 256 below the buffer length, then clamped to
        // 64…200000. For example, at 48 kHz with the 50 ms cap, a 1 s buffer gives min(47744,
        // 2400) = 2400; the 2100 ms cap gives 100800 when the buffer is long enough.
        var maxLag = (int)Math.Min(n - 256, maxSearchMs * 0.001 * sampleRate);
        maxLag = Math.Clamp(maxLag, 64, 200_000);
        // Only lags 0…maxLag are kept, so only a MIC arriving after the REF can be found.
        double[] corr = ComputeBandLimitedGccPhat(refMono.Slice(0, n), micMono.Slice(0, n), sampleRate, corrLength: maxLag + 1);

        if (corr.Length < 4)
        {
            return new AcousticTfDelayResult
            {
                ChosenDelaySamples = 0,
                DelayTrustWarning = true,
                DelayTrustReason = "GCC-PHAT correlation unavailable.",
                DelayMethodReason = "unavailable"
            };
        }

        var searchMax = Math.Min(maxLag, corr.Length - 1);

        // Global maximum over the searched range. Starting from 0 means an all-zero curve leaves
        // index 0 with strength 0, which later trips the weak-peak warning.
        int strongestIdx = 0;
        double strongest = 0;
        for (int i = 0; i <= searchMax; i++)
        {
            double v = corr[i];
            if (v > strongest)
            {
                strongest = v;
                strongestIdx = i;
            }
        }

        double threshold = strongest * RelativePeakThreshold;
        int chosen = strongestIdx;
        string method = "strongest-peak";

        // Early direct-path window in samples, capped at searchMax; 8 ms at 48 kHz is 384.
        int earlyWindow = Math.Min(searchMax, (int)(EarlyDirectWindowMs * 0.001 * sampleRate));
        int earlyWindowMax = 0;
        double earlyWindowPeak = 0;
        for (int i = 0; i <= earlyWindow; i++)
        {
            if (corr[i] > earlyWindowPeak)
            {
                earlyWindowPeak = corr[i];
                earlyWindowMax = i;
            }
        }

        // When the early window holds a value of at least 85% of the threshold, only that window
        // is scanned, for the first local maximum at that lower level. Otherwise the whole range
        // is scanned for the first local maximum at the full threshold. If the scan finds nothing,
        // the strongest peak stays chosen.
        if (earlyWindowPeak >= threshold * 0.85)
        {
            for (int i = 0; i <= earlyWindow; i++)
            {
                if (corr[i] < threshold * 0.85) continue;
                if (!IsLocalPeak(corr, i, searchMax)) continue;
                chosen = i;
                method = "first-arrival (early direct window)";
                break;
            }
        }
        else
        {
            for (int i = 0; i <= searchMax; i++)
            {
                if (corr[i] < threshold) continue;
                if (!IsLocalPeak(corr, i, searchMax)) continue;
                chosen = i;
                method = "first-arrival";
                break;
            }
        }

        // A late choice is replaced by the early window's own maximum when that reaches half the
        // threshold. With threshold 0.25, an early peak of 0.15 at 2 ms fails the 0.2125 test, so
        // the full scan picks a 40 ms peak; then 0.15 ≥ 0.125 moves the choice back to 2 ms.
        if (chosen > earlyWindow && earlyWindowPeak >= threshold * 0.5)
        {
            chosen = earlyWindowMax;
            method = "early-window direct peak (preferred over late reflection)";
        }

        // Parabolic refinement around the integer lag gives a fractional delay. ChosenDelayMs
        // reports this refined value, while ChosenDelaySamples and DirectPeakDelayMs stay on the
        // integer lag.
        double refinedDelay = SweepMeasurementService.RefineAlignmentDelaySamplesParabolic(
            refMono.Slice(0, n), micMono.Slice(0, n), chosen, searchMax);

        double directMs = chosen / sampleRate * 1000.0;
        double strongMs = strongestIdx / sampleRate * 1000.0;
        double chosenMs = refinedDelay / sampleRate * 1000.0;

        // Trust is scored at the integer lag on separately band-limited copies. Its magnitude is
        // used, so an inverted MIC still counts as correlated.
        ScoreBandLimitedCorrelation(refMono.Slice(0, n), micMono.Slice(0, n), sampleRate, chosen, out double corrBefore);
        double trustCorr = Math.Clamp(AlignmentCorrelationSemantics.Abs(corrBefore), 0, 1);

        bool warn = false;
        var reasons = new List<string>();
        if (trustCorr < 0.12)
        {
            warn = true;
            reasons.Add($"band-limited corr {trustCorr:0.000} low");
        }

        // Informational only: a stronger, later peak is noted in the reason text but does not set
        // the warning.
        if (Math.Abs(strongMs - directMs) > 2.0 && chosen < strongestIdx)
        {
            reasons.Add($"strongest peak @ {strongMs:0.###} ms vs chosen @ {chosenMs:0.###} ms");
        }

        // The hint is compared with the refined delay. A mismatch over 8 ms always warns, while a
        // match only annotates first-arrival methods.
        if (dspPathDelayMsHint is { } hintMs && double.IsFinite(hintMs))
        {
            double hintError = Math.Abs(chosenMs - hintMs);
            if (hintError > DspHintToleranceMs)
            {
                warn = true;
                reasons.Add($"chosen delay {chosenMs:0.###} ms far from DSP hint {hintMs:0.###} ms (Δ={hintError:0.###} ms)");
            }
            else if (method.StartsWith("first-arrival", StringComparison.Ordinal))
            {
                method += $" · DSP hint {hintMs:0.###} ms consistent";
            }
        }

        // With the normalised curve, strongest is 1 unless the raw peak was at most 1e-12, so this
        // warns exactly for a near-empty correlation.
        if (strongest < 0.05)
        {
            warn = true;
            reasons.Add("GCC peak weak");
        }

        IReadOnlyList<DelayCandidateEntry> topCandidates = DelayCandidateEnumerator.FromCorrelationCurve(corr, sampleRate, 5);

        return new AcousticTfDelayResult
        {
            ChosenDelaySamples = chosen,
            ChosenDelayMs = chosenMs,
            DirectPeakDelayMs = directMs,
            StrongestPeakDelayMs = strongMs,
            DelayMethodReason = method,
            DelayTrustWarning = warn,
            DelayTrustReason = reasons.Count > 0 ? string.Join("; ", reasons) : "direct peak clear in 300–8000 Hz band",
            BandCoherenceMean = trustCorr,
            ChosenPeakCorrelation = corrBefore,
            TopCandidates = topCandidates
        };
    }

    /// <summary>
    /// Uses the same lag window and correlation as FindDelay, but without the short-buffer guard
    /// and with the external 2100 ms cap as default.
    /// </summary>
    internal static IReadOnlyList<DelayCandidateEntry> EnumerateCandidatesForTests(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        double maxSearchMs = MaxSearchMsExternalTf)
    {
        int n = Math.Min(refMono.Length, micMono.Length);
        var maxLag = (int)Math.Min(n - 256, maxSearchMs * 0.001 * sampleRate);
        maxLag = Math.Clamp(maxLag, 64, 200_000);
        double[] corr = ComputeBandLimitedGccPhat(refMono.Slice(0, n), micMono.Slice(0, n), sampleRate, corrLength: maxLag + 1);
        return DelayCandidateEnumerator.FromCorrelationCurve(corr, sampleRate, 5);
    }

    /// <summary>
    /// Returns the absolute real part of the PHAT-weighted cross-correlation for lags
    /// 0…corrLength−1. Both signals are zero-padded to a power of two of at least 2n − 1 (and at
    /// least 4096), so positive lags do not wrap onto negative ones. Each in-band bin of MIC ×
    /// conj(REF) is scaled to unit magnitude, keeping phase only, and bins below 1e-18 magnitude
    /// are dropped. The result is divided by its largest value, so the peak is 1.
    /// </summary>
    private static double[] ComputeBandLimitedGccPhat(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        int corrLength)
    {
        int n = Math.Min(refMono.Length, micMono.Length);
        // For example, n = 3000 needs 5999 points, which rounds up to 8192.
        int fft = NextPow2(Math.Max(4096, 2 * n - 1));
        var aRent = ArrayPool<Complex32>.Shared.Rent(fft);
        var bRent = ArrayPool<Complex32>.Shared.Rent(fft);
        try
        {
            Array.Clear(aRent, 0, fft);
            Array.Clear(bRent, 0, fft);
            for (int i = 0; i < n; i++)
            {
                aRent[i] = new Complex32(refMono[i], 0f);
                bRent[i] = new Complex32(micMono[i], 0f);
            }

            Fourier.Forward(aRent);
            Fourier.Forward(bRent);

            int half = fft / 2;
            for (int k = 0; k < fft; k++)
            {
                // Bins above Nyquist are folded to their mirrored frequency, so both halves of the
                // spectrum are kept or dropped together.
                double hz = k <= half ? k * sampleRate / fft : (fft - k) * sampleRate / fft;
                bool inBand = hz >= BandLoHz && hz <= BandHiHz && k > 0;
                if (!inBand)
                {
                    aRent[k] = Complex32.Zero;
                    bRent[k] = Complex32.Zero;
                    continue;
                }

                // The weighted cross-spectrum is written into aRent in place; bRent is not read
                // after this loop.
                var cross = bRent[k] * aRent[k].Conjugate();
                float mag = cross.Magnitude;
                if (mag < 1e-18f)
                    aRent[k] = Complex32.Zero;
                else
                {
                    float inv = 1f / mag;
                    aRent[k] = new Complex32(cross.Real * inv, cross.Imaginary * inv);
                }
            }

            Fourier.Inverse(aRent);

            int take = Math.Min(corrLength, fft);
            var corr = new double[take];
            for (int i = 0; i < take; i++)
            {
                var re = aRent[i].Real;
                // The absolute value makes a polarity-inverted MIC give a positive peak;
                // non-finite values are zeroed so they cannot become the maximum.
                corr[i] = float.IsFinite(re) ? Math.Abs(re) : 0.0;
            }

            double peak = 0;
            for (int i = 0; i < take; i++)
                peak = Math.Max(peak, corr[i]);
            // Normalising by the peak makes the FFT scaling convention irrelevant to the
            // thresholds in FindDelay.
            if (peak > 1e-12)
            {
                for (int i = 0; i < take; i++)
                    corr[i] /= peak;
            }

            return corr;
        }
        finally
        {
            ArrayPool<Complex32>.Shared.Return(aRent);
            ArrayPool<Complex32>.Shared.Return(bRent);
        }
    }

    /// <summary>
    /// Band-limits each signal separately, then passes the correlation at delaySamples to
    /// SweepMeasurementService; the sign is kept in corr.
    /// </summary>
    private static void ScoreBandLimitedCorrelation(
        ReadOnlySpan<float> refMono,
        ReadOnlySpan<float> micMono,
        double sampleRate,
        int delaySamples,
        out double corr)
    {
        var ref2 = BandLimitCopy(refMono, sampleRate);
        var mic2 = BandLimitCopy(micMono, sampleRate);
        corr = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
            ref2, mic2, delaySamples);
    }

    private static float[] BandLimitCopy(ReadOnlySpan<float> mono, double sampleRate)
    {
        int n = mono.Length;
        // Padding here only reaches the next power of two of at least 512, so the mask acts on one
        // block of fft samples, and the output is cut back to n.
        int fft = NextPow2(Math.Max(512, n));
        var rent = ArrayPool<Complex32>.Shared.Rent(fft);
        try
        {
            Array.Clear(rent, 0, fft);
            for (int i = 0; i < n; i++)
                rent[i] = new Complex32(mono[i], 0f);

            Fourier.Forward(rent);
            int half = fft / 2;
            for (int k = 0; k < fft; k++)
            {
                double hz = k <= half ? k * sampleRate / fft : (fft - k) * sampleRate / fft;
                // Same band mask as the GCC path, with DC removed as well.
                if (hz < BandLoHz || hz > BandHiHz || k == 0)
                    rent[k] = Complex32.Zero;
            }

            Fourier.Inverse(rent);
            var outv = new float[n];
            for (int i = 0; i < n; i++)
                outv[i] = rent[i].Real;
            return outv;
        }
        finally
        {
            ArrayPool<Complex32>.Shared.Return(rent);
        }
    }

    /// <summary>
    /// Index 0 counts as a peak by itself, and indices at or past maxIndex never do. An interior
    /// point must be at least equal to both neighbours, so a flat top qualifies at its first
    /// sample.
    /// </summary>
    private static bool IsLocalPeak(IReadOnlyList<double> corr, int index, int maxIndex)
    {
        if (index <= 0 || index >= maxIndex)
            return index == 0;
        return corr[index] >= corr[index - 1] && corr[index] >= corr[index + 1];
    }

    /// <summary>
    /// Rounds up to a power of two by smearing the highest set bit. The first decrement keeps exact
    /// powers unchanged (4096 → 4096, 5000 → 8192).
    /// </summary>
    private static int NextPow2(int x)
    {
        x--;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }
}
