/*
 * Decides whether a calibrator level has settled by keeping RMS samples from the most recent time
 * window. AddSample stores each sample with a millisecond timestamp and drops samples older than
 * one window before the newest one. IsStable and StableAverageRms then read the kept set, and
 * Reset clears it for a new run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>
/// Tracks RMS level over a sliding time window to decide whether a calibrator tone is stable.
/// </summary>
public sealed class MicCal94StabilityTracker
{
    private readonly double _windowSec;
    private readonly double _maxVariationDb;
    private readonly List<(long ElapsedMs, double RmsDbfs)> _samples = new();

    public MicCal94StabilityTracker(
        double windowSec = MicCal94DbAnalyzer.StabilityWindowSec,
        double maxVariationDb = MicCal94DbAnalyzer.StabilityVariationDb)
    {
        _windowSec = windowSec;
        _maxVariationDb = maxVariationDb;
    }

    public void Reset()
    {
        _samples.Clear();
    }

    public void AddSample(double elapsedSec, double rmsDbfs)
    {
        // Non-finite values and negative times are dropped silently.
        if (!double.IsFinite(rmsDbfs) || !double.IsFinite(elapsedSec) || elapsedSec < 0d)
            return;

        var elapsedMs = (long)Math.Round(elapsedSec * 1000d);
        _samples.Add((elapsedMs, rmsDbfs));
        // Samples exactly at the cutoff are kept, so the stored span can equal the full window.
        var cutoffMs = elapsedMs - (long)Math.Round(_windowSec * 1000d);
        _samples.RemoveAll(s => s.ElapsedMs < cutoffMs);
    }

    public bool IsStable()
    {
        // Fewer than four samples never counts as stable.
        if (_samples.Count < 4)
            return false;

        var spanMs = _samples[^1].ElapsedMs - _samples[0].ElapsedMs;
        var windowMs = (long)Math.Round(_windowSec * 1000d);
        // The span must almost fill the window, with 50 ms of slack. With a 2 s window, a span of
        // 1950 ms passes and 1949 ms fails.
        if (spanMs + 50L < windowMs)
            return false;

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var sample in _samples)
        {
            var rms = sample.RmsDbfs;
            if (rms < min)
                min = rms;
            if (rms > max)
                max = rms;
        }

        return max - min <= _maxVariationDb;
    }

    /// <summary>
    /// The mean covers whatever the window holds, whether or not IsStable is true.
    /// </summary>
    public double StableAverageRms()
    {
        if (_samples.Count != 0)
            return _samples.Average(s => s.RmsDbfs);
        return double.NaN;
    }
}
