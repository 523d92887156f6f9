/*
 * Estimates the H1 transfer function from a reference channel to a microphone channel by Welch
 * averaging. PushWelchSegments cuts both signals into 50%-overlapped Hann-windowed segments, runs
 * FFTs, and blends the per-bin auto-spectra Sxx and Syy and the cross-spectrum Sxy into
 * accumulators. TryBuildSnapshot then forms magnitude and phase from Sxy/Sxx and coherence from
 * all three spectra. Accumulators are sized by the FFT size of the latest push; a new size
 * reallocates them and restarts the frame count, and a snapshot requested at a different size is
 * refused. One lock serialises pushes, snapshots, resets and the averaging-depth setting.
 */
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>
/// Welch H₁ transfer function REF→MIC trong lúc noise sweep.
/// </summary>
public sealed class NoiseTransferFunctionService
{
    /// <summary>
    /// Default minimum number of accumulated segments before TryBuildSnapshot will produce output.
    /// </summary>
    public const int MinWelchFrames = 4;
    /// <summary>
    /// Floor applied to |H| before taking the log, which caps magnitudes at −240 dB.
    /// </summary>
    public const double MagnitudeEpsilon = 1e-12;
    /// <summary>
    /// Bins whose Sxx falls below this value are treated as having no reference energy.
    /// </summary>
    public const double RegularizationEpsilon = 1e-18;

    /// <summary>
    /// REF external: thiếu REF → no-op TF (F4-040).
    /// </summary>
    public const bool RequiresExternalRefForTf = true;

    /// <summary>
    /// Kiểm tra routing REF; thiếu REF → thông báo UI, không crash (F4-040).
    /// </summary>
    public static bool TryValidateExternalRefRouting(
        int captureChannels,
        bool isSmaartAsio,
        int sweepReferenceSelectionIndex,
        out string? errorMessage)
    {
        errorMessage = null;
        // With fewer than two capture channels, there is no separate reference signal to divide
        // by.
        if (captureChannels < 2)
        {
            errorMessage = "Noise TF cần REF input. Kiểm tra routing REF.";
            return false;
        }

        // Outside the ASIO path, reference selection index 0 is rejected with a message, while any
        // other index passes.
        if (!isSmaartAsio && sweepReferenceSelectionIndex == 0)
        {
            errorMessage = "Noise TF cần External REF (Stereo L/R hoặc ASIO). Internal REF chưa hỗ trợ N1.";
            return false;
        }

        return true;
    }

    /// <summary>Alpha chung cho Sxx/Syy/Sxy trong một frame (F4-040).</summary>
    public static double ResolveBlendAlpha(int framesBeforePush, int averagingDepth)
    {
        // A negative count is treated as zero, so the first frame always gets alpha 1.
        if (framesBeforePush < 0)
        {
            framesBeforePush = 0;
        }

        // Depth 0 or below gives a cumulative mean; for example, the 4th frame (3 before it) gets
        // alpha 0.25, which weights all frames equally.
        if (averagingDepth <= 0) // infinite
        {
            return 1.0 / (framesBeforePush + 1);
        }

        // A finite depth gives a true mean until depth frames have been seen, then a fixed
        // exponential weight; for example, with depth 16 the 20th frame gets 1/16 = 0.0625.
        var n = Math.Max(1, averagingDepth);
        return 1.0 / Math.Min(framesBeforePush + 1, n);
    }

    public const int DefaultAveragingDepth = 16;
    public const int MaxAveragingDepth = 32;
    public const int InfiniteAveragingDepth = 0;

    private readonly object _lock = new();
    private int _half;
    private int _fftSize;
    private double[] _sxx = Array.Empty<double>();
    private double[] _syy = Array.Empty<double>();
    private Complex32[] _sxy = Array.Empty<Complex32>();
    private int _frameCount;
    private int _averagingDepth = DefaultAveragingDepth;

    public int AveragingDepth
    {
        get { lock (_lock) { return _averagingDepth; } }
        set
        {
            lock (_lock)
            {
                // Negative depths are stored as 0, which ResolveBlendAlpha treats as infinite
                // averaging.
                _averagingDepth = value < 0 ? 0 : value;
            }
        }
    }

    public int FrameCount
    {
        get { lock (_lock) { return _frameCount; } }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _sxx = Array.Empty<double>();
            _syy = Array.Empty<double>();
            _sxy = Array.Empty<Complex32>();
            _half = 0;
            _fftSize = 0;
            _frameCount = 0;
        }
    }

    /// <summary>Xử lý segment Welch 50% overlap từ mẫu mono 48k.</summary>
    public int PushWelchSegments(ReadOnlySpan<float> refSamples, ReadOnlySpan<float> micSamples, int fftSize)
    {
        // Inputs shorter than 128 samples, or an FFT size below 128, produce no segments.
        if (fftSize < 128 || refSamples.Length < 128 || micSamples.Length < 128)
        {
            return 0;
        }

        var frameLength = Math.Min(refSamples.Length, micSamples.Length);
        var useFft = Math.Clamp(fftSize, 128, fftSize);
        // A record shorter than one segment contributes nothing and leaves the accumulators
        // untouched.
        if (frameLength < useFft)
        {
            return 0;
        }

        // Half-size hop gives 50% overlap; for example, 4096 samples with an FFT of 1024 yields
        // starts 0, 512, …, 3072, which is 7 segments.
        var hop = Math.Max(1, useFft / 2);
        var window = Window.Hann(useFft);
        var refSpan = new Complex32[fftSize];
        var micSpan = new Complex32[fftSize];
        var processed = 0;

        lock (_lock)
        {
            // A changed FFT size reallocates the accumulators and zeroes _frameCount, so blending
            // restarts with alpha 1.
            EnsureBuffers(fftSize);

            for (var start = 0; start + useFft <= frameLength; start += hop)
            {
                // Fourier.Forward transforms in place, so both buffers are cleared before each
                // segment is refilled.
                Array.Clear(refSpan);
                Array.Clear(micSpan);
                for (var i = 0; i < useFft; i++)
                {
                    var windowValue = (float)window[i];
                    refSpan[i] = new Complex32(refSamples[start + i] * windowValue, 0);
                    micSpan[i] = new Complex32(micSamples[start + i] * windowValue, 0);
                }

                Fourier.Forward(refSpan);
                Fourier.Forward(micSpan);

                // Alpha depends on how many frames were accumulated before this segment, so it
                // shrinks within a single push as well as across pushes.
                var alpha = ResolveBlendAlpha(_frameCount, _averagingDepth);
                var beta = 1 - alpha;
                var alphaFloat = (float)alpha;
                var betaFloat = (float)beta;
                // Only bins 1 through half−1 are accumulated; the DC bin and the Nyquist bin are
                // never written.
                for (var k = 1; k < _half; k++)
                {
                    var x = refSpan[k];
                    var y = micSpan[k];
                    var sxx = x.MagnitudeSquared();
                    var syy = y.MagnitudeSquared();
                    // The cross term is Y·conj(X), so dividing by Sxx later yields mic relative to
                    // reference (H1).
                    var cross = y * x.Conjugate();
                    _sxx[k] = beta * _sxx[k] + alpha * sxx;
                    _syy[k] = beta * _syy[k] + alpha * syy;
                    // Sxy is kept as Complex32, so single-precision weights are used for it, while
                    // Sxx and Syy blend in double.
                    _sxy[k] = _sxy[k] * betaFloat + cross * alphaFloat;
                }

                // Counts every segment; the return value counts only the segments from this call.
                _frameCount++;
                processed++;
            }
        }

        return processed;
    }

    /// <summary>Trích xuất H₁/γ² từ accumulator hiện tại.</summary>
    public bool TryBuildSnapshot(
        int fftSize,
        int sampleRateHz,
        double refRmsDbfs,
        double micRmsDbfs,
        bool hasExternalRef,
        out NoiseTransferFunctionSnapshot? snapshot,
        int minFrameCount = MinWelchFrames)
    {
        snapshot = null;
        if (sampleRateHz < 1 || fftSize < 128)
        {
            return false;
        }

        double[] freq;
        double[] mag;
        double[] phase;
        double[] coh;
        var frameCount = 0;
        lock (_lock)
        {
            // A snapshot is refused if too few frames have been accumulated, no buffers exist, or
            // the requested FFT size differs from the accumulated one.
            if (_frameCount < minFrameCount || _half < 2 || _fftSize != fftSize)
            {
                return false;
            }

            frameCount = _frameCount;
            // Output index k−1 holds bin k; for example, an FFT of 1024 at 48000 Hz gives 511 bins
            // spaced 46.875 Hz apart.
            var bins = _half - 1;
            freq = new double[bins];
            mag = new double[bins];
            phase = new double[bins];
            coh = new double[bins];
            for (var k = 1; k < _half; k++)
            {
                var f = k * (double)sampleRateHz / fftSize;
                freq[k - 1] = f;
                var sxx = _sxx[k];
                var syy = _syy[k];
                var sxy = _sxy[k];
                // Bins without reference energy get NaN magnitude and phase and zero coherence,
                // which CountFinite later excludes.
                if (sxx < RegularizationEpsilon)
                {
                    mag[k - 1] = double.NaN;
                    phase[k - 1] = double.NaN;
                    coh[k - 1] = 0;
                    continue;
                }

                // H1 = Sxy / Sxx, computed in single precision.
                var h = sxy / (float)(sxx + RegularizationEpsilon);
                var hMag = h.Magnitude;
                mag[k - 1] = 20 * Math.Log10(Math.Max(hMag, MagnitudeEpsilon));
                // Phase comes from Atan2, so it lies in the range −π to π.
                phase[k - 1] = Math.Atan2(h.Imaginary, h.Real);
                if (syy < RegularizationEpsilon)
                {
                    coh[k - 1] = 0;
                }
                else
                {
                    // γ² = |Sxy|² / (Sxx·Syy) is clamped to [0, 1] to absorb rounding from the
                    // mixed-precision spectra.
                    var gamma2 = sxy.MagnitudeSquared() / (sxx * syy + RegularizationEpsilon);
                    coh[k - 1] = Math.Clamp(gamma2, 0, 1);
                }
            }
        }

        // Band averaging runs outside the lock because the arrays are local copies.
        var meanInBand = ComputeCoherenceMean(freq, coh, 200, 8000);
        snapshot = new NoiseTransferFunctionSnapshot
        {
            FrequenciesHz = freq,
            MagnitudeDb = mag,
            PhaseRadians = phase,
            CoherenceGamma2 = coh,
            CoherenceMean = meanInBand,
            RefRmsDbfs = refRmsDbfs,
            MicRmsDbfs = micRmsDbfs,
            WelchFrameCount = frameCount,
            SampleRateHz = sampleRateHz,
            HasExternalRef = hasExternalRef
        };
        // At this point snapshot is always set; the method returns true only when at least
        // DefaultAveragingDepth (16) magnitude bins are finite.
        return CountFinite(mag) >= DefaultAveragingDepth;
    }

    public static double ComputeCoherenceMean(IReadOnlyList<double> freqHz, IReadOnlyList<double> coh, double bandLoHz, double bandHiHz)
    {
        double sum = 0;
        var count = 0;
        // Iteration stops at the shorter of the two lists.
        for (var k = 0; k < freqHz.Count && k < coh.Count; k++)
        {
            var f = freqHz[k];
            // Both band edges are inclusive.
            if (f < bandLoHz || f > bandHiHz)
            {
                continue;
            }

            var g = coh[k];
            if (!double.IsFinite(g))
            {
                continue;
            }

            sum += g;
            count++;
        }

        // Fewer than 4 usable bins yields 0 instead of a mean, so a sparse band does not report
        // high coherence.
        return count < 4 ? 0 : sum / count;
    }

    private static int CountFinite(IReadOnlyList<double> values)
    {
        var n = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (double.IsFinite(values[i]))
            {
                n++;
            }
        }

        return n;
    }

    private void EnsureBuffers(int fftSize)
    {
        var half = fftSize / 2;
        // Buffers are reallocated only on a size change; reallocation zeroes every accumulator and
        // the frame count.
        if (_fftSize == fftSize && _half == half && _sxx.Length == half)
        {
            return;
        }

        _fftSize = fftSize;
        _half = half;
        _sxx = new double[half];
        _syy = new double[half];
        _sxy = new Complex32[half];
        _frameCount = 0;
    }
}
