/*
 * Describes the FFT grid that live AutoEQ capture expects and checks incoming frames against it. A
 * profile takes its FFT size from an RTA analysis profile spec, or from a bin count for tests.
 * Matching compares only FFT size and bin count, so sample rate, smoothing and GridHash play no
 * part.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Analysis;

namespace MineLix.Models.AutoEq;

/// <summary>FFT grid contract for AutoEQ live capture (must match DSP input).</summary>
public sealed class AutoEqCaptureProfile
{
    public const int DefaultFftSize = 16384;

    public double SampleRateHz { get; init; }

    public int FftSize { get; init; } = DefaultFftSize;

    public int ExpectedInputBins => ExpectedBinsForFftSize(FftSize);

    public string Smoothing { get; init; } = "1/6 oct";

    public long GridHash { get; init; }

    /// <summary>
    /// The bin count is half the FFT size minus one and is never below 1. For example, 16384 gives
    /// 8191, 98 gives 48, and 3 or less gives 1 rather than 0 or a negative count.
    /// </summary>
    public static int ExpectedBinsForFftSize(int fftSize)
    {
        return Math.Max(1, fftSize / 2 - 1);
    }

    public static AutoEqCaptureProfile Create(
        double sampleRateHz,
        RtaAnalysisProfile profile = RtaAnalysisProfile.Smooth,
        string smoothing = "1/6 oct")
    {
        var spec = RtaAnalysisProfileHelper.GetSpec(profile);
        return new AutoEqCaptureProfile
        {
            SampleRateHz = sampleRateHz,
            FftSize = spec.FftSize,
            Smoothing = smoothing,
            GridHash = ComputeGridHash(sampleRateHz, spec.FftSize),
        };
    }

    public static AutoEqCaptureProfile CreateLegacyTestProfile(
        int expectedBins = 48,
        double sampleRateHz = 48000.0)
    {
        // This is the inverse of ExpectedBinsForFftSize: 48 bins gives 98, and 98 / 2 - 1 = 48. A
        // profile built here therefore matches frames with exactly expectedBins bins.
        var fftSize = expectedBins * 2 + 2;
        return new AutoEqCaptureProfile
        {
            SampleRateHz = sampleRateHz,
            FftSize = fftSize,
            Smoothing = "1/6 oct",
            GridHash = ComputeGridHash(sampleRateHz, fftSize),
        };
    }

    public static long ComputeGridHash(double sampleRateHz, int fftSize)
        => HashCode.Combine(sampleRateHz, fftSize);

    public static long ComputeGridHash(double sampleRateHz, int fftSize, IReadOnlyList<double> frequencyHz)
    {
        if (frequencyHz.Count == 0)
        {
            return ComputeGridHash(sampleRateHz, fftSize);
        }

        // Only the count and the first and last frequencies go into the hash. Changing interior
        // frequencies leaves it unchanged.
        return HashCode.Combine(
            sampleRateHz,
            fftSize,
            frequencyHz.Count,
            frequencyHz[0],
            frequencyHz[^1]);
    }

    public bool MatchesFrame(int inputBinCount, int fftSize)
    {
        return fftSize == FftSize && inputBinCount == ExpectedInputBins;
    }

    public bool MatchesFrame(IReadOnlyList<double> frequencyHz, int fftSize)
    {
        return MatchesFrame(frequencyHz.Count, fftSize);
    }
}
