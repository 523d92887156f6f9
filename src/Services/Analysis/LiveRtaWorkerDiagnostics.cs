/*
 * Writes one fixed Live RTA worker diagnostic line, at most once every 2000 ms, measured with
 * Environment.TickCount64. The last-log time is static, so the throttle is shared by every caller.
 */
using System;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>
/// Throttled Live RTA worker diagnostics (≤1 line / 2 s).
/// </summary>
public static class LiveRtaWorkerDiagnostics
{
    private static long _lastLogTicks;

    public static void LogSlimThrottled(double workerMs)
    {
        var nowTicks = Environment.TickCount64;
        // A zero _lastLogTicks means nothing has been logged yet, so the first call always logs.
        if (_lastLogTicks > 0 && nowTicks - _lastLogTicks < 2000)
        {
            return;
        }

        _lastLogTicks = nowTicks;
        DiagnosticLog.LiveRta(
            $"[LiveRTA.Worker] slim=true skippedCoherence=true skippedPink=true skippedOverlay=true workerMs={workerMs:0.0}");
    }
}
