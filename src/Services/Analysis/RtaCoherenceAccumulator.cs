/*
 * Accumulates averaged auto-spectra and cross-spectra of a reference signal and a microphone
 * signal, and turns them into magnitude-squared coherence per FFT bin. PushWelchSegments cuts both
 * inputs into Hann-windowed, half-overlapping segments and transforms each one. It adds each
 * segment's bin powers and cross product to running sums. The query methods divide those sums by
 * the frame count and form |Sxy|²/(Sxx·Syy). All sums and sizes sit behind one lock, and a new FFT
 * size discards what was accumulated.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MineLix.Services.Analysis;

/// <summary>
/// Chart-only magnitude-squared coherence (γ²) between reference playback buffer and microphone RMS.
/// Does not affect RTA cross-spectrum accumulation or correction.
/// </summary>
public sealed class RtaCoherenceAccumulator
{
    /// <summary>
    /// A single segment always yields γ² of 1 in every bin, so several frames are needed before the
    /// ratio carries information.
    /// </summary>
    public const int MinFrameCount = 4;

    private readonly object _lock = new();
    private double[] _sxx = Array.Empty<double>();
    private double[] _syy = Array.Empty<double>();
    private Complex32[] _sxy = Array.Empty<Complex32>();
    /// <summary>
    /// This holds fftSize/2. Bins 1 to _half − 1 are summed, leaving index 0 (DC) unused and the
    /// Nyquist bin outside the arrays.
    /// </summary>
    private int _half;
    private int _fftSize;
    private int _frameCount;

    public int FrameCount
    {
        get { lock (_lock) return _frameCount; }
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

    /// <summary>Welch-style 50% overlap segments with a Hann window.</summary>
    public int PushWelchSegments(ReadOnlySpan<float> refSamples, ReadOnlySpan<float> micSamples, int fftSize)
    {
        if (fftSize < 128 || refSamples.Length < 128 || micSamples.Length < 128)
            return 0;

        var n = Math.Min(refSamples.Length, micSamples.Length);
        var segLen = Math.Clamp(fftSize, 128, fftSize);
        if (n < segLen)
            return 0;

        // Segments advance by half their length. For example, fftSize 1024 over 4096 samples
        // starts segments at 0, 512 and so on up to 3072, giving 7 segments and a return of 7;
        // samples after the last full segment are dropped.
        var step = Math.Max(1, segLen / 2);
        var window = Window.Hann(segLen);
        var xMk = new Complex32[fftSize];
        var yMk = new Complex32[fftSize];
        var pushed = 0;

        lock (_lock)
        {
            // Buffers are resized, and the frame count cleared, only when fftSize differs from the
            // stored size, so calls with the same size keep averaging together.
            EnsureBuffers(fftSize);
            for (var start = 0; start + segLen <= n; start += step)
            {
                Array.Clear(xMk);
                Array.Clear(yMk);
                for (var i = 0; i < segLen; i++)
                {
                    var w = (float)window[i];
                    xMk[i] = new Complex32(refSamples[start + i] * w, 0f);
                    yMk[i] = new Complex32(micSamples[start + i] * w, 0f);
                }

                Fourier.Forward(xMk);
                Fourier.Forward(yMk);

                for (var k = 1; k < _half; k++)
                {
                    var x = xMk[k];
                    var y = yMk[k];
                    _sxx[k] += x.MagnitudeSquared();
                    _syy[k] += y.MagnitudeSquared();
                    // The cross term is Y·conj(X); only its magnitude is read later, so this phase
                    // convention does not change γ².
                    _sxy[k] += y * x.Conjugate();
                }

                _frameCount++;
                pushed++;
            }
        }

        return pushed;
    }

    /// <summary>Raw γ² on half-spectrum FFT bins (index 0 is DC, left as 0).</summary>
    public bool TryGetGamma2HalfBins(out double[] cohHalfBins, int minFrameCount = MinFrameCount)
    {
        cohHalfBins = Array.Empty<double>();
        lock (_lock)
        {
            if (_frameCount < minFrameCount || _half < 2)
                return false;

            cohHalfBins = new double[_half];
            var inv = 1.0 / _frameCount;
            for (var k = 1; k < _half; k++)
            {
                var sxx = _sxx[k] * inv;
                var syy = _syy[k] * inv;
                // A near-silent bin in either channel reports 0 instead of an unstable ratio.
                if (sxx < 1e-28 || syy < 1e-28)
                {
                    cohHalfBins[k] = 0d;
                    continue;
                }

                // Every average carries the same 1/frameCount factor, and any FFT scaling cancels
                // in the ratio too. The clamp trims float rounding that can push the result
                // slightly past 1.
                var cross = (_sxy[k] * (float)inv).MagnitudeSquared();
                var gamma2 = cross / (sxx * syy + 1e-40);
                cohHalfBins[k] = Math.Clamp(gamma2, 0d, 1d);
            }

            return true;
        }
    }

    public bool TryGetGamma2OnFrequencyGrid(
        IReadOnlyList<double> targetFreqHz,
        int fftSize,
        double sampleRate,
        out double[] gamma2,
        int minFrameCount = MinFrameCount)
    {
        gamma2 = Array.Empty<double>();
        if (!TryGetGamma2HalfBins(out var half, minFrameCount))
            return false;

        gamma2 = TransferFunctionCoherenceHelper.MapCoherenceToFrequencyGrid(
            targetFreqHz,
            half,
            fftSize,
            sampleRate);
        // Fails unless at least 8 grid points come back finite, even when enough frames exist.
        // fftSize and sampleRate are expected to describe the same bins last pushed.
        return TransferFunctionCoherenceHelper.CountFiniteGamma2(gamma2) >= 8;
    }

    private void EnsureBuffers(int fftSize)
    {
        var half = fftSize / 2;
        if (_fftSize == fftSize && _half == half && _sxx.Length == half)
            return;

        _fftSize = fftSize;
        _half = half;
        _sxx = new double[half];
        _syy = new double[half];
        _sxy = new Complex32[half];
        _frameCount = 0;
    }
}
