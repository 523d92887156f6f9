/*
 * Produces reference and mic magnitude spectra in dB from a debug capture bundle, and reads single
 * values off such spectra by frequency. TryComputeMagnitudeSpectra takes the mic from the capture.
 * It takes the reference either from a second capture channel or from a regenerated sweep. It
 * locates the active part of the mic with FindActiveWindow, clamps that window, and passes both
 * signals to TryFftMagnitudeDb. TryFftMagnitudeDb zero-pads them to a power of two, runs unscaled
 * FFTs and keeps only bins between 20 Hz and 20 kHz. Every failure path returns false with empty
 * arrays instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Services.Diagnostics;

internal static class SweepCaptureRefMicFftHelper
{
    public static bool TryComputeMagnitudeSpectra(
        SweepRawCaptureExportService.DebugCaptureBundle bundle,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        int playbackChannels,
        out double[] frequenciesHz,
        out double[] refMagnitudeDb,
        out double[] micMagnitudeDb)
    {
        frequenciesHz = Array.Empty<double>();
        refMagnitudeDb = Array.Empty<double>();
        micMagnitudeDb = Array.Empty<double>();

        // The capture needs at least max(channels × 256, 512) floats. With 8 channels that means
        // 2048 floats.
        if (bundle.Interleaved.Length < Math.Max(bundle.Channels * 256, 512) || bundle.SampleRate <= 0)
        {
            return false;
        }

        ReadOnlySpan<float> capture = MaterializeSpan(bundle.Interleaved);
        int captureChannels = Math.Max(1, bundle.Channels);
        float[] rawRef;
        float[] rawMic;

        try
        {
            // With an external reference, both signals come from the capture. Otherwise the
            // reference is a regenerated 20 Hz–20 kHz log sweep downmixed to mono, read from its
            // own start.
            if (bundle.ReferenceSource == SweepReferenceSourceKind.ExternalInputChannel)
            {
                // An external reference needs a second channel. The indices are passed through
                // unclamped, and any exception from extraction or sweep generation is caught below
                // and returns false.
                if (bundle.Channels < 2)
                {
                    return false;
                }

                rawRef = InterleavedAudioDownmix.ExtractChannel(capture, captureChannels, bundle.RefChannelIndex);
                rawMic = InterleavedAudioDownmix.ExtractChannel(capture, captureChannels, bundle.MicChannelIndex);
            }
            else
            {
                // The mic index is clamped into [0, channels-1], so an index that is out of range
                // reads the nearest valid channel.
                int micCh = Math.Clamp(bundle.MicChannelIndex, 0, Math.Max(0, captureChannels - 1));
                rawMic = InterleavedAudioDownmix.ExtractChannel(capture, captureChannels, micCh);
                float[] generatedStereo = signalGenerator.GenerateLogSweep(
                    20.0,
                    20000.0,
                    sweepDurationSeconds,
                    bundle.SampleRate,
                    playbackChannels);
                rawRef = InterleavedAudioDownmix.ToMono(
                    generatedStereo.AsSpan(),
                    playbackChannels);
            }
        }
        catch
        {
            return false;
        }

        // Both signals are measured by the shorter length, and anything under 512 samples fails.
        int len = Math.Min(rawRef.Length, rawMic.Length);
        if (len < 512)
        {
            return false;
        }

        (int winStart, int winLength) = SweepCaptureLevelSnapshotService.FindActiveWindow(
            rawMic.AsSpan(),
            bundle.SampleRate,
            sweepDurationSeconds);

        if (winLength < 512)
        {
            return false;
        }

        // The window start is clamped so that at least 512 samples remain. Example: len 10000 and
        // winStart 9800 become start 9488, and winLength is capped at 512.
        winStart = Math.Clamp(winStart, 0, len - 512);
        winLength = Math.Min(winLength, len - winStart);
        ReadOnlySpan<float> refWin = rawRef.AsSpan(
            bundle.ReferenceSource == SweepReferenceSourceKind.ExternalInputChannel ? winStart : 0,
            winLength);
        ReadOnlySpan<float> micWin = rawMic.AsSpan(winStart, winLength);
        return TryFftMagnitudeDb(
            refWin,
            micWin,
            bundle.SampleRate,
            out frequenciesHz,
            out refMagnitudeDb,
            out micMagnitudeDb);
    }

    private static bool TryFftMagnitudeDb(
        ReadOnlySpan<float> refWin,
        ReadOnlySpan<float> micWin,
        int sampleRate,
        out double[] frequenciesHz,
        out double[] refMagnitudeDb,
        out double[] micMagnitudeDb)
    {
        frequenciesHz = Array.Empty<double>();
        refMagnitudeDb = Array.Empty<double>();
        micMagnitudeDb = Array.Empty<double>();

        int windowLength = Math.Min(refWin.Length, micWin.Length);
        // The window length is clamped to [1024, 65536] and then rounded up to a power of two.
        // Example: 3000 samples give 4096 (zero-padded), and 200000 samples give 65536, of which
        // only the first 65536 are used.
        int fftSize = NextPow2(Math.Clamp(windowLength, 1024, 1 << 16));
        int copyCount = Math.Min(windowLength, fftSize);
        var refComplex = new Complex[fftSize];
        var micComplex = new Complex[fftSize];
        // No taper is applied. Entries after copyCount stay zero as padding.
        for (int i = 0; i < copyCount; i++)
        {
            refComplex[i] = new Complex(refWin[i], 0);
            micComplex[i] = new Complex(micWin[i], 0);
        }

        // NoScaling leaves raw bin sums, so absolute dB values grow with fftSize. Reference and
        // mic still compare fairly because they share the same size.
        Fourier.Forward(refComplex, FourierOptions.NoScaling);
        Fourier.Forward(micComplex, FourierOptions.NoScaling);

        int n = fftSize / 2;
        var freqs = new double[n];
        var refDb = new double[n];
        var micDb = new double[n];
        int validCount = 0;
        // DC (bin 0) is skipped, and bin i lies at i × sampleRate / fftSize. At 48000 Hz with 4096
        // points the spacing is about 11.7 Hz, so bin 1 is dropped (below 20 Hz) and bin 2 (about
        // 23.4 Hz) is kept.
        for (int i = 1; i < n; i++)
        {
            double freq = i * (double)sampleRate / fftSize;
            if (freq < 20.0 || freq > 20000.0)
            {
                continue;
            }

            double refMag = refComplex[i].Magnitude;
            double micMag = micComplex[i].Magnitude;
            // A bin is dropped only when both signals are silent there. If only one side is
            // silent, that side gets -infinity dB.
            if (refMag < 1e-20 && micMag < 1e-20)
            {
                continue;
            }

            freqs[validCount] = freq;
            refDb[validCount] = refMag > 1e-20 ? 20.0 * Math.Log10(refMag) : double.NegativeInfinity;
            micDb[validCount] = micMag > 1e-20 ? 20.0 * Math.Log10(micMag) : double.NegativeInfinity;
            validCount++;
        }

        // Fewer than 32 kept bins counts as failure. Otherwise the arrays are trimmed to the bins
        // that were kept.
        if (validCount < 32)
        {
            return false;
        }

        if (validCount < freqs.Length)
        {
            Array.Resize(ref freqs, validCount);
            Array.Resize(ref refDb, validCount);
            Array.Resize(ref micDb, validCount);
        }

        frequenciesHz = freqs;
        refMagnitudeDb = refDb;
        micMagnitudeDb = micDb;
        return true;
    }

    /// <summary>
    /// Returns the value at the bin nearest to targetHz in log10 distance, without blending
    /// neighbours. Bins whose frequency or value is non-finite, such as the -infinity dB entries,
    /// are skipped. Ties keep the earlier index. The result is null if no bin is usable.
    /// </summary>
    public static double? InterpolateLogFrequency(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> valuesDb,
        double targetHz)
    {
        if (frequenciesHz.Count == 0 || valuesDb.Count == 0 || targetHz <= 0)
        {
            return null;
        }

        double targetLog = Math.Log10(targetHz);
        int bestIndex = -1;
        double bestDistance = double.PositiveInfinity;
        int count = Math.Min(frequenciesHz.Count, valuesDb.Count);
        for (int i = 0; i < count; i++)
        {
            double freq = frequenciesHz[i];
            double value = valuesDb[i];
            if (!double.IsFinite(freq) || freq <= 0 || !double.IsFinite(value))
            {
                continue;
            }

            double distance = Math.Abs(Math.Log10(freq) - targetLog);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex >= 0 ? valuesDb[bestIndex] : null;
    }

    /// <summary>
    /// Rounds up to a power of two with a floor of 1024. Example: 1500 gives 2048.
    /// </summary>
    private static int NextPow2(int n)
    {
        int p = 1;
        while (p < n)
        {
            p <<= 1;
        }

        return Math.Max(p, 1024);
    }

    private static ReadOnlySpan<float> MaterializeSpan(float[] captureInterleaved)
    {
        return captureInterleaved.AsSpan();
    }
}
