/*
 * Writes at most one drop-oldest warning every 5000 ms of Environment.TickCount64, so a capture
 * ring that keeps discarding backlog cannot flood the RTA log, and the first call always logs.
 */
using System;

namespace MineLix.Services.Diagnostics;

/// <summary>Throttled warnings for RTA capture ring drop-oldest backlog.</summary>
public static class RtaCaptureDiagnostics
{
    private static long _lastDiscardLogTicks;

    public static void LogDiscardOldestThrottled(int drop, int backlog, int fftWindowFloats)
    {
        long now = Environment.TickCount64;
        if (_lastDiscardLogTicks > 0 && now - _lastDiscardLogTicks < 5000)
        {
            return;
        }

        _lastDiscardLogTicks = now;
        DiagnosticLog.Rta($"rta_discard_oldest={drop} avail={backlog} win={fftWindowFloats}");
    }
}
