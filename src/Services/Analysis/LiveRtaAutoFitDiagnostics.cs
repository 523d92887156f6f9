/*
 * Writes throttled live-RTA auto-fit log lines. Each method keeps its own last-log timestamp in a
 * static field, shared by all callers in the process. It drops any call within 2000 ms of the last
 * line it wrote.
 */
using System;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

public static class LiveRtaAutoFitDiagnostics
{
    /// <summary>
    /// Zero means nothing has been logged yet, so the first call always writes.
    /// </summary>
    private static long _lastLogTicks;
    private static long _lastMicPauseLogTicks;

    /// <summary>
    /// This uses a separate window from LogThrottled, so a mic-pause line does not suppress an
    /// auto-fit line, and the reverse.
    /// </summary>
    public static void LogMicBandPausedThrottled(LiveSignalBand micBand)
    {
        var now = Environment.TickCount64;
        if (_lastMicPauseLogTicks > 0 && now - _lastMicPauseLogTicks < 2000)
        {
            return;
        }

        _lastMicPauseLogTicks = now;
        DiagnosticLog.LiveRta(
            $"[LiveRTA.AutoFit] paused=true reason=mic_band_{micBand} hint=weak_or_missing_mic_hold_offset");
    }

    /// <summary>
    /// The timestamp is updated before branching, so skipped, warning and normal results all share
    /// one 2-second window.
    /// </summary>
    public static void LogThrottled(LiveRtaAutoFitUpdateResult result)
    {
        var now = Environment.TickCount64;
        if (_lastLogTicks > 0 && now - _lastLogTicks < 2000)
        {
            return;
        }

        _lastLogTicks = now;
        if (result.Skipped)
        {
            // A non-finite median prints as "nan" here. The normal path below formats MedianDb
            // directly.
            DiagnosticLog.LiveRta(
                $"[LiveRTA.AutoFit] skipped=true reason={result.SkipReason} validBandCount={result.ValidBandCount} " +
                $"medianDb={(LiveRtaDisplayBandLevelPolicy.IsFiniteDb(result.MedianDb) ? result.MedianDb.ToString("0.0") : "nan")} " +
                $"appliedOffsetDb={result.AppliedOffsetDb:0.0}");
            return;
        }

        // A clamped offset adds a warning line, and the normal summary still follows.
        if (result.WarnLargeOffset)
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA.AutoFit] warn=offset_clamped rawDesiredOffsetDb={result.RawDesiredOffsetDb:0.0} " +
                $"desiredOffsetDb={result.DesiredOffsetDb:0.0} clamp=±{LiveRtaAutoFitViewHelper.MaxOffsetDb:0}");
        }

        DiagnosticLog.LiveRta(
            $"[LiveRTA.AutoFit] validBandCount={result.ValidBandCount} medianDb={result.MedianDb:0.0} " +
            $"desiredOffsetDb={result.DesiredOffsetDb:0.0} appliedOffsetDb={result.AppliedOffsetDb:0.0} " +
            $"prevOffsetDb={result.PreviousOffsetDb:0.0} deltaDb={result.AppliedOffsetDb - result.PreviousOffsetDb:0.0}");
    }
}
