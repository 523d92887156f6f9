/*
 * Builds a quick frequency-response preview from one whole captured test sweep. It picks a
 * reference signal, which is either a second captured input channel or a freshly generated 20
 * Hz–20 kHz log sweep, and a mic channel. Both are trimmed to the active window found in the mic
 * signal and transformed with an FFT. Each bin of the mic spectrum is divided by the reference
 * spectrum with a regularized denominator, and only 20 Hz–20 kHz bins are kept, in dB, before
 * smoothing. Short input, extraction errors and too few usable bins all make it return false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>基于整段试扫捕获 WAV 的轻量频域预览（与分析管线无关）。</summary>
public static class SweepDiagnosticPreviewService
{
    private const double WienerEpsilonRelative = 2e-5;

    public static bool TryCompute(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int sampleRate,
        double sweepDurationSeconds,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SignalGeneratorService signalGenerator,
        int playbackChannels,
        out double[] frequenciesHz,
        out double[] magnitudeDb)
    {
        frequenciesHz = Array.Empty<double>();
        magnitudeDb = Array.Empty<double>();
        // The capture needs at least 256 samples per channel and never fewer than 512 in total:
        // stereo needs 512, and four channels need 1024.
        if (captureInterleaved.Count < Math.Max(captureChannels * 256, 512) || sampleRate <= 0)
            return false;

        var span = MaterializeSpan(captureInterleaved);
        int ch = Math.Max(1, captureChannels);
        float[] refMono;
        float[] micMono;
        try
        {
            // An external reference is read from a second captured channel, so a mono capture
            // cannot supply it.
            if (referenceSource == SweepReferenceSourceKind.ExternalInputChannel)
            {
                if (captureChannels < 2)
                    return false;
                // Channel indices are passed unclamped here, and any exception from extraction is
                // turned into false by the catch below.
                refMono = InterleavedAudioDownmix.ExtractChannel(span, ch, refChannelIndex);
                micMono = InterleavedAudioDownmix.ExtractChannel(span, ch, micChannelIndex);
            }
            else
            {
                // Only this branch clamps the mic index, so an out-of-range index falls back to
                // the last channel instead of failing.
                int micIdx = Math.Clamp(micChannelIndex, 0, Math.Max(0, ch - 1));
                micMono = InterleavedAudioDownmix.ExtractChannel(span, ch, micIdx);
                // The reference is regenerated with a fixed 20–20000 Hz range, so it matches the
                // capture only if the played sweep used the same range and duration.
                var genSpan = signalGenerator.GenerateLogSweep(20.0, 20000.0, sweepDurationSeconds, sampleRate, playbackChannels);
                refMono = InterleavedAudioDownmix.ToMono(genSpan, playbackChannels);
            }
        }
        catch
        {
            return false;
        }

        int n = Math.Min(refMono.Length, micMono.Length);
        if (n < 512)
            return false;

        // The active window is searched in the mic signal. The offset is clamped so that at least
        // 512 samples remain after it.
        var (offsetIn, activeLen) = SweepCaptureLevelSnapshotService.FindActiveWindow(new ReadOnlySpan<float>(micMono), sampleRate, sweepDurationSeconds);
        offsetIn = Math.Clamp(offsetIn, 0, n - 512);
        activeLen = Math.Min(activeLen, n - offsetIn);
        if (activeLen < 512)
            return false;

        // An external reference shares the mic's timeline and uses the same offset. A generated
        // reference starts at its own beginning.
        var xSpan = refMono.AsSpan(referenceSource == SweepReferenceSourceKind.ExternalInputChannel ? offsetIn : 0, activeLen);
        var ySpan = micMono.AsSpan(offsetIn, activeLen);

        // activeLen is clamped to [1024, 65536] and rounded up to a power of two. For example,
        // 48000 gives 65536, 600 gives 1024 with zero padding, and 100000 gives 65536 with the
        // copy truncated.
        int nfft = NextPow2(Math.Clamp(activeLen, 1024, 65536));
        int copyLen = Math.Min(activeLen, nfft);
        var xFft = new System.Numerics.Complex[nfft];
        var yFft = new System.Numerics.Complex[nfft];
        for (int i = 0; i < copyLen; i++)
        {
            xFft[i] = new System.Numerics.Complex(xSpan[i], 0);
            yFft[i] = new System.Numerics.Complex(ySpan[i], 0);
        }

        // Both spectra are left unscaled, so the scale factor cancels in the Y/X ratio.
        Fourier.Forward(xFft, FourierOptions.NoScaling);
        Fourier.Forward(yFft, FourierOptions.NoScaling);

        int half = nfft / 2;
        var freqT = new double[half];
        var magT = new double[half];
        int validCount = 0;
        // Bin 0 (DC) and the Nyquist bin are skipped. At 48 kHz and nfft 65536, bin 1 is about
        // 0.73 Hz, so bins below 20 Hz are dropped as well.
        for (int k = 1; k < half; k++)
        {
            double h = k * (double)sampleRate / nfft;
            if (h < 20.0 || h > 20000.0)
                continue;
            var xi = xFft[k];
            var yi = yFft[k];
            double denom = xi.Real * xi.Real + xi.Imaginary * xi.Imaginary;
            // Bins where the reference has almost no energy are dropped before dividing.
            if (denom < 1e-20)
                continue;
            double eps = denom + WienerEpsilonRelative;
            // hr and hi are the real and imaginary parts of Y·conj(X) / (|X|² + eps).
            double hr = (yi.Real * xi.Real + yi.Imaginary * xi.Imaginary) / eps;
            double hi = (yi.Imaginary * xi.Real - yi.Real * xi.Imaginary) / eps;
            var hm = Math.Sqrt(hr * hr + hi * hi);
            if (!double.IsFinite(hm) || hm <= 0)
                continue;
            freqT[validCount] = h;
            magT[validCount] = 20.0 * Math.Log10(hm);
            validCount++;
        }

        // Fewer than 32 surviving bins is treated as an unusable preview.
        if (validCount < 32)
            return false;

        if (validCount < freqT.Length)
        {
            Array.Resize(ref freqT, validCount);
            Array.Resize(ref magT, validCount);
        }

        // The frequencies are returned as computed, and only the magnitudes are smoothed, with a
        // width parameter of 1/12.
        double[] smoothed = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(freqT, magT, 1.0 / 12.0);
        frequenciesHz = freqT;
        magnitudeDb = smoothed;
        return true;
    }

    /// <summary>
    /// Returns the smallest power of two not below n, and never less than 1024; for example, 3000
    /// gives 4096.
    /// </summary>
    private static int NextPow2(int n)
    {
        int p = 1;
        while (p < n) p <<= 1;
        return Math.Max(p, 1024);
    }

    private static ReadOnlySpan<float> MaterializeSpan(IReadOnlyList<float> captureInterleaved)
    {
        // For a List this span views the list's own storage, so the list must not be changed while
        // the span is in use.
        if (captureInterleaved is List<float> l)
            return CollectionsMarshal.AsSpan(l);
        if (captureInterleaved is float[] a)
            return a.AsSpan();
        // Any other list type is copied element by element into a new array.
        var tmp = new float[captureInterleaved.Count];
        for (int i = 0; i < tmp.Length; i++)
            tmp[i] = captureInterleaved[i];
        return tmp.AsSpan();
    }
}
