/*
 * Records Stopwatch timestamps at sweep, deconvolution and gate-acquisition points, logs a marker
 * for each except the gate, and reports elapsed milliseconds since a chosen mark. A zero timestamp
 * means "not marked", and each query then returns -1. MarkSweepStart clears the sweep-end and
 * deconvolution marks but keeps the gate mark. Reset clears all five.
 */
using System.Diagnostics;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// Stopwatch-based <c>[MeasureTiming]</c> markers for gate-hold vs display/analysis cost (R7-F).
/// </summary>
public sealed class MeasureDisplayTimingTracker
{
    private long _sweepStartTicks;
    private long _sweepEndTicks;
    private long _deconvStartTicks;
    private long _deconvEndTicks;
    private long _gateAcquiredTicks;

    public void MarkSweepStart()
    {
        _sweepStartTicks = Stopwatch.GetTimestamp();
        // Clearing the end mark makes the since-end queries return -1 until MarkSweepEnd runs for
        // this sweep, instead of timing from an earlier sweep.
        _sweepEndTicks = 0;
        _deconvStartTicks = 0;
        _deconvEndTicks = 0;
        ZenveTecDiag.Log("[MeasureTiming] sweep_start");
    }

    public void MarkSweepEnd()
    {
        _sweepEndTicks = Stopwatch.GetTimestamp();
        ZenveTecDiag.Log("[MeasureTiming] sweep_end");
    }

    public void MarkDeconvStart()
    {
        _deconvStartTicks = Stopwatch.GetTimestamp();
        ZenveTecDiag.Log("[MeasureTiming] deconv_start");
    }

    public void MarkDeconvEnd()
    {
        _deconvEndTicks = Stopwatch.GetTimestamp();
        ZenveTecDiag.Log("[MeasureTiming] deconv_end");
    }

    public void MarkGateAcquired()
    {
        // Only the timestamp is stored; no log marker is written here.
        _gateAcquiredTicks = Stopwatch.GetTimestamp();
    }

    public double MillisecondsSinceSweepEnd()
    {
        if (_sweepEndTicks <= 0)
        {
            return -1;
        }

        // Converts ticks to ms with the timer frequency: a 5,000,000-tick gap at 10,000,000 ticks
        // per second gives 500 ms.
        return (Stopwatch.GetTimestamp() - _sweepEndTicks) * 1000.0 / Stopwatch.Frequency;
    }

    public double MillisecondsSinceSweepStart()
    {
        if (_sweepStartTicks <= 0)
        {
            return -1;
        }

        return (Stopwatch.GetTimestamp() - _sweepStartTicks) * 1000.0 / Stopwatch.Frequency;
    }

    public double PostSweepHoldMs()
    {
        if (_sweepEndTicks <= 0)
        {
            return -1;
        }

        // Same calculation as MillisecondsSinceSweepEnd, measured from the same end mark.
        return (Stopwatch.GetTimestamp() - _sweepEndTicks) * 1000.0 / Stopwatch.Frequency;
    }

    public double TotalGateHoldMs()
    {
        if (_gateAcquiredTicks <= 0)
        {
            return -1;
        }

        return (Stopwatch.GetTimestamp() - _gateAcquiredTicks) * 1000.0 / Stopwatch.Frequency;
    }

    public void Reset()
    {
        _sweepStartTicks = 0;
        _sweepEndTicks = 0;
        _deconvStartTicks = 0;
        _deconvEndTicks = 0;
        _gateAcquiredTicks = 0;
    }
}
