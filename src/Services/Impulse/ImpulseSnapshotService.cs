/*
 * Turns a sweep measurement's impulse response into a chart-ready snapshot, and that snapshot into
 * a coarser energy-time curve. Capture prefers the gated IR over the raw one, copies it,
 * normalizes it to its largest absolute sample, and downsamples it to roughly MaxDisplaySamples
 * points with times in milliseconds. With no sweep, or no usable IR, it returns the Empty snapshot
 * carrying only the two delay markers and a note. BuildEtc works only on a snapshot whose
 * HasRealImpulseData is set, so it has to be fed what Capture returns.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Impulse;

/// <summary>Builds read-only impulse snapshots from Sweep/Auto Delay results.</summary>
public static class ImpulseSnapshotService
{
    /// <summary>Max IR points charted (downsampled).</summary>
    public const int MaxDisplaySamples = 8192;

    public static ImpulseAnalysisSnapshot Capture(
        SweepMeasurementResult? sweepResult,
        double candidateDelayMs,
        double effectiveDelayMs)
    {
        if (sweepResult is null)
        {
            return ImpulseAnalysisSnapshot.Empty with
            {
                CapturedAtUtc = DateTime.UtcNow,
                CandidateDelayMs = candidateDelayMs,
                EffectiveDelayMs = effectiveDelayMs,
                DataNote = "Chưa có Sweep IR. Noise TF Find Delay không lộ buffer x-corr — marker delay/minh họa only. Chạy Sweep / Find Delay để có Xung IR thật."
            };
        }

        // An empty gated array counts as absent, so the raw IR is used instead.
        double[]? ir = sweepResult.GatedImpulseResponse is { Length: > 0 } gated
            ? gated
            : sweepResult.ImpulseResponse;
        // Four samples or fewer, or a non-positive sample rate, are treated as no IR at all.
        if (ir is null || ir.Length <= 4 || sweepResult.SampleRate <= 0)
        {
            return ImpulseAnalysisSnapshot.Empty with
            {
                CapturedAtUtc = DateTime.UtcNow,
                CandidateDelayMs = candidateDelayMs,
                EffectiveDelayMs = effectiveDelayMs,
                DataNote = "Sweep result có nhưng IR trống — chỉ hiển thị marker delay."
            };
        }

        var clone = (double[])ir.Clone();
        double peak = 0;
        // The stored peak index survives only when every sample is zero; otherwise the scan below
        // replaces it with the first sample of largest magnitude.
        int peakIdx = Math.Clamp(sweepResult.ImpulsePeakSampleIndex, 0, clone.Length - 1);
        for (int i = 0; i < clone.Length; i++)
        {
            double a = Math.Abs(clone[i]);
            if (a > peak)
            {
                peak = a;
                peakIdx = i;
            }
        }

        // An all-silent IR would mean dividing by almost zero; a peak of 1 leaves those samples
        // unscaled.
        if (peak < 1e-18)
        {
            peak = 1;
        }

        // The step uses integer division, so 20000 samples give step 2 and 10000 points, while
        // anything up to 16383 samples keeps step 1.
        int stepSample = Math.Max(1, clone.Length / MaxDisplaySamples);
        int outCount = (clone.Length + stepSample - 1) / stepSample;
        double[] timeMs = new double[outCount];
        double[] ampNorm = new double[outCount];
        int o = 0;
        for (int i = 0; i < clone.Length; i += stepSample)
        {
            timeMs[o] = i / sweepResult.SampleRate * 1000.0;
            ampNorm[o] = clone[i] / peak;
            o++;
        }

        if (o < outCount)
        {
            Array.Resize(ref timeMs, o);
            Array.Resize(ref ampNorm, o);
        }

        double peakTimeMs = peakIdx / sweepResult.SampleRate * 1000.0;
        // This is a reference comparison on the arrays, true only when the gated array was the one
        // chosen above.
        string irKind = ir == sweepResult.GatedImpulseResponse ? "gated IR" : "raw IR";

        return new ImpulseAnalysisSnapshot
        {
            CapturedAtUtc = DateTime.UtcNow,
            SampleRateHz = sweepResult.SampleRate,
            TimeMs = timeMs,
            AmplitudeNormalized = ampNorm,
            SourceLabel = "Sweep " + irKind,
            HasRealImpulseData = true,
            DataNote = $"Read-only clone · {clone.Length} samples @ {sweepResult.SampleRate:0} Hz · peak {peakTimeMs:0.##} ms.",
            PeakTimeMs = peakTimeMs,
            CandidateDelayMs = candidateDelayMs,
            EffectiveDelayMs = effectiveDelayMs
        };
    }

    /// <summary>
    /// Takes about 512 points, every n/512-th sample, and converts each normalized amplitude to dB.
    /// The peak therefore reads 0 dB, and the 1e-18 guard floors silence at -360 dB.
    /// </summary>
    public static IReadOnlyList<DelayFinderEtcPoint> BuildEtc(ImpulseAnalysisSnapshot snap)
    {
        if (!snap.HasRealImpulseData || snap.AmplitudeNormalized.Length == 0)
        {
            return Array.Empty<DelayFinderEtcPoint>();
        }

        int n = Math.Min(snap.TimeMs.Length, snap.AmplitudeNormalized.Length);
        var pts = new List<DelayFinderEtcPoint>(Math.Min(n, 512));
        int step = Math.Max(1, n / 512);
        for (int i = 0; i < n; i += step)
        {
            double lin = snap.AmplitudeNormalized[i];
            double db = 20.0 * Math.Log10(Math.Max(Math.Abs(lin), 1e-18));
            pts.Add(new DelayFinderEtcPoint(snap.TimeMs[i], db));
        }

        return pts;
    }
}
