/*
 * Estimates magnitude-squared coherence between a reference channel and a mic channel.
 * TryComputeFromInterleavedRefMic is the full path: it checks the channel indices, de-interleaves
 * both channels with TryExtractRefMicMono, and gets γ² per FFT bin from the Hann-windowed,
 * 50%-overlapped Welch estimate in ComputeWelchMagnitudeCoherenceGamma2. It then maps those bins
 * onto the caller's frequency grid by log-f interpolation. TryResolveDuplexRefMicChannels turns
 * device and sweep settings into the two channel indices beforehand. The class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MineLix.Services.Analysis;

/// <summary>
/// Coherence chuẩn H1/ Welch: γ²(f) = |S_xy(f)|² / (S_xx(f)·S_yy(f)) với trung bình theo segment (cùng cửa sổ Hann).
/// Tham chiếu: Welch (1967); Oppenheim &amp; Schafer (2010), x̂→Ŷ; cohere trong MATLAB/SciPy là biến thể có hiệu chỉnh.
/// Chỉ dùng cho kênh mic — không dùng như phổ mic đã đạt chuẩn “chính xác 100%”.
/// </summary>
public static class TransferFunctionCoherenceHelper
{
    /// <summary>
    /// Trả về γ² cho bin 0..Nfft/2 (phổ một phía); segmentCount &gt; 0 khi tính được.
    /// </summary>
    public static double[] ComputeWelchMagnitudeCoherenceGamma2(
        ReadOnlySpan<float> refSamples,
        ReadOnlySpan<float> micSamples,
        int fftSize,
        out int segmentCount)
    {
        segmentCount = 0;
        var half = fftSize / 2;
        // An FFT below 128 or inputs shorter than 128 samples return an all-zero array with
        // segmentCount 0, at least two entries long so that InterpolateCoherenceGamma2 still
        // accepts it.
        if (fftSize < 128 || refSamples.Length < 128 || micSamples.Length < 128 || half < 2)
        {
            return new double[Math.Max(2, half)];
        }

        // Only the length both channels share is analysed. If that length is shorter than fftSize,
        // the segment shrinks to a power of two clamped to 128..fftSize. hop is half a segment for
        // 50% overlap; e.g. 48000 samples with fftSize 4096 give hop 2048 and 22 segments.
        var n = Math.Min(refSamples.Length, micSamples.Length);
        var segLen = fftSize;
        if (n < segLen)
        {
            segLen = NextPow2(Math.Max(128, n));
        }

        segLen = Math.Clamp(segLen, 128, fftSize);
        var hop = Math.Max(1, segLen / 2);

        var windowArr = Window.Hann(segLen);
        double windowEnergy = 0;
        for (var i = 0; i < segLen; i++)
        {
            windowEnergy += windowArr[i] * windowArr[i];
        }

        if (windowEnergy < 1e-18)
        {
            return new double[Math.Max(2, half)];
        }

        var sxx = new double[half];
        var syy = new double[half];
        var sxy = new Complex32[half];

        // Buffers stay fftSize long, so a shorter segment is zero-padded and bin k always means
        // k·sampleRate/fftSize; they are cleared on each pass to drop the previous segment.
        var refBuf = new Complex32[fftSize];
        var micBuf = new Complex32[fftSize];

        for (var start = 0; start + segLen <= n; start += hop)
        {
            Array.Clear(refBuf, 0, refBuf.Length);
            Array.Clear(micBuf, 0, micBuf.Length);
            for (var i = 0; i < segLen; i++)
            {
                var wr = (float)windowArr[i];
                refBuf[i] = new Complex32(refSamples[start + i] * wr, 0f);
                micBuf[i] = new Complex32(micSamples[start + i] * wr, 0f);
            }

            Fourier.Forward(refBuf);
            Fourier.Forward(micBuf);

            // Bin 0 (DC) is skipped and stays 0. The cross-spectrum accumulates Y·conj(X), and
            // unrelated segments partly cancel in this complex sum, which is what pulls γ² below
            // 1.
            for (var k = 1; k < half; k++)
            {
                var xk = refBuf[k];
                var yk = micBuf[k];
                sxx[k] += xk.MagnitudeSquared();
                syy[k] += yk.MagnitudeSquared();
                sxy[k] += yk * xk.Conjugate();
            }

            segmentCount++;
        }

        var coherenceGamma2 = new double[half];
        // No full segment fitted, so every bin is reported as 0 coherence.
        if (segmentCount <= 0)
        {
            return coherenceGamma2;
        }

        // Trung bình ensemble theo segment
        var invSegments = 1.0 / segmentCount;
        for (var k = 1; k < half; k++)
        {
            var pxx = sxx[k] * invSegments;
            var pyy = syy[k] * invSegments;
            // A near-silent channel in a bin would make the ratio meaningless, so that bin is set
            // to 0 rather than to NaN or a huge value.
            if (pxx < 1e-28 || pyy < 1e-28)
            {
                coherenceGamma2[k] = 0;
                continue;
            }

            // γ² = |Sxy|² / (Sxx·Syy) on the segment averages; with a single segment this is
            // exactly 1 for every bin with energy, so only averaging over many segments makes it
            // informative. The clamp removes float rounding just outside 0..1.
            var cross = (sxy[k] * (float)invSegments).MagnitudeSquared();
            var gamma = cross / ((pxx * pyy) + 1e-40);
            coherenceGamma2[k] = Math.Clamp(gamma, 0, 1);
        }

        return coherenceGamma2;
    }

    /// <summary>
    /// Counts entries that are neither NaN nor infinite; TryComputeFromInterleavedRefMic uses this
    /// count as its final quality gate.
    /// </summary>
    public static int CountFiniteGamma2(IReadOnlyList<double> values)
    {
        var c = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (double.IsFinite(values[i]))
            {
                c++;
            }
        }

        return c;
    }

    /// <summary>
    /// Coherence đồ thị: nội suy log10 f giữa bin tuyến tính dương gần nhất, không dùng bin 0.
    /// </summary>
    public static double InterpolateCoherenceGamma2(
        double fHz,
        double[] cohNfft,
        int nFft,
        double sampleRate)
    {
        // Frequencies at or below 0, or a table with fewer than two bins, read as 0 coherence.
        if (fHz <= 0 || cohNfft.Length < 2)
        {
            return 0;
        }

        var half = cohNfft.Length;
        // Bin k sits at k·sampleRate/nFft, so the last stored bin marks the top of the range, and
        // anything at or above it takes that bin's value.
        var maxF = (half - 1) * sampleRate / nFft;
        if (fHz >= maxF)
        {
            return cohNfft[half - 1];
        }

        // Example: nFft 4096 at 48000 Hz spaces bins 11.72 Hz apart, so 100 Hz gives lo = 8,
        // between 93.75 and 105.47 Hz, and t is taken in log10 f. Frequencies below bin 1 are
        // pinned to bin 1, then clamped to t = 0, so they read cohNfft[1].
        var lo = (int)Math.Floor(fHz * nFft / sampleRate);
        // Bin 0 (DC) không dùng để nội suy dải thấp.
        if (lo < 1)
        {
            lo = 1;
        }

        // Keeps lo + 1 from reading past the end of the array.
        if (lo >= half - 1)
        {
            return cohNfft[half - 1];
        }

        var fLo = lo * sampleRate / nFft;
        var fHi = (lo + 1) * sampleRate / nFft;
        var logp = Math.Log10(Math.Max(fHz, 1e-6));
        var logL = Math.Log10(fLo);
        var logH = Math.Log10(fHi);
        var t = (logp - logL) / (logH - logL + 1e-30);
        t = Math.Clamp(t, 0, 1);
        return cohNfft[lo] + (t * (cohNfft[lo + 1] - cohNfft[lo]));
    }

    public static double[] MapCoherenceToFrequencyGrid(
        IReadOnlyList<double> targetFreqHz,
        double[] cohHalfBins,
        int fftSize,
        double sampleRate)
    {
        var gamma = new double[targetFreqHz.Count];
        for (var i = 0; i < targetFreqHz.Count; i++)
        {
            gamma[i] = InterpolateCoherenceGamma2(
                targetFreqHz[i],
                cohHalfBins,
                fftSize,
                sampleRate);
        }

        return gamma;
    }

    /// <summary>
    /// Tính H1–γ² (kênh mic vs kênh ref, cùng kích thước) trên lưới trace.
    /// Ước lượng thống kê từ interleaved mẫu; mic chỉ tin cậy tại chỗ γ² cao.
    /// </summary>
    public static bool TryComputeFromInterleavedRefMic(
        ReadOnlySpan<float> interleaved,
        int channels,
        int refChannelIndex,
        int micChannelIndex,
        int fftSize,
        double sampleRate,
        IReadOnlyList<double> targetFreqHz,
        out double[] coherenceGamma2)
    {
        // The call needs two channels, at least fftSize whole frames and a non-empty target grid;
        // if any is missing, coherenceGamma2 stays empty.
        coherenceGamma2 = Array.Empty<double>();
        if (channels < 2 || interleaved.Length < fftSize * channels || targetFreqHz.Count == 0)
        {
            return false;
        }

        // Out-of-range indices are clamped into the channel range; if they then coincide, there is
        // no pair to compare.
        var ri = Math.Clamp(refChannelIndex, 0, channels - 1);
        var mi = Math.Clamp(micChannelIndex, 0, channels - 1);
        if (ri == mi)
        {
            return false;
        }

        // All whole frames are extracted and analysed.
        if (!TryExtractRefMicMono(
                interleaved,
                channels,
                ri,
                mi,
                interleaved.Length / channels,
                out var refM,
                out var micM))
        {
            return false;
        }

        var gammaHalf = ComputeWelchMagnitudeCoherenceGamma2(
            refM,
            micM,
            fftSize,
            out var segments);
        // Zero segments means no full segment fitted; all bins would be 0, so nothing is reported.
        if (segments <= 0)
        {
            return false;
        }

        coherenceGamma2 = MapCoherenceToFrequencyGrid(
            targetFreqHz,
            gammaHalf,
            fftSize,
            sampleRate);
        // The mapped grid is returned through coherenceGamma2 even when fewer than 8 finite values
        // make the call report false.
        return CountFinite(coherenceGamma2) >= 8;
    }

    /// <summary>Trích kênh ref / mic mono từ mẫu interleaved.</summary>
    public static bool TryExtractRefMicMono(
        ReadOnlySpan<float> interleaved,
        int channels,
        int refChannelIndex,
        int micChannelIndex,
        int sampleCount,
        out float[] refMono,
        out float[] micMono)
    {
        refMono = Array.Empty<float>();
        micMono = Array.Empty<float>();
        // sampleCount counts frames, so the buffer must hold sampleCount·channels samples, and at
        // least 128 frames are required.
        if (channels < 2 || sampleCount < 128 || interleaved.Length < sampleCount * channels)
        {
            return false;
        }

        var ri = Math.Clamp(refChannelIndex, 0, channels - 1);
        var mi = Math.Clamp(micChannelIndex, 0, channels - 1);
        if (ri == mi)
        {
            return false;
        }

        refMono = new float[sampleCount];
        micMono = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            // Frame i begins at i·channels, and the channel index is the offset within that frame.
            refMono[i] = interleaved[(i * channels) + ri];
            micMono[i] = interleaved[(i * channels) + mi];
        }

        return true;
    }

    public static bool TryResolveDuplexRefMicChannels(
        int channels,
        bool isSmaartAsio,
        int asioRefChannelIndex,
        int asioMicChannelIndex,
        int sweepReferenceSelectionIndex,
        int sweepMicChannelIndex,
        out int refChannelIndex,
        out int micChannelIndex)
    {
        refChannelIndex = 0;
        micChannelIndex = 0;
        if (channels < 2)
        {
            return false;
        }

        // The mic index is set before the early return, so on failure micChannelIndex may already
        // hold a clamped value.
        micChannelIndex = isSmaartAsio
            ? Math.Clamp(asioMicChannelIndex, 0, channels - 1)
            : Math.Clamp(sweepMicChannelIndex, 0, channels - 1);

        // When the boolean flag is false, selection 0 means there is no reference channel; 1 picks
        // channel 0 and any other value picks channel 1.
        if (!isSmaartAsio && sweepReferenceSelectionIndex == 0)
        {
            return false;
        }

        // When the flag is true, both indices come from asioRefChannelIndex and
        // asioMicChannelIndex. The result is true only when ref and mic end up on different
        // channels.
        refChannelIndex = isSmaartAsio
            ? Math.Clamp(asioRefChannelIndex, 0, channels - 1)
            : Math.Clamp(sweepReferenceSelectionIndex == 1 ? 0 : 1, 0, channels - 1);
        return refChannelIndex != micChannelIndex;
    }

    private static int CountFinite(IReadOnlyList<double> values) => CountFiniteGamma2(values);

    private static int NextPow2(int x)
    {
        if (x <= 1)
        {
            return 1;
        }

        // Rounds up to the next power of two by smearing the highest set bit into all lower bits:
        // 200 becomes 199, then 255, then 256, while 256 stays 256.
        x--;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }
}
