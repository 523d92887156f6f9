/*
 * Logs the live RTA averaging choice at most once every 2000 ms. The timestamp is held in a static
 * field shared by every caller in the process.
 */
using System;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

public static class LiveRtaAverageDiagnostics
{
    private static long _lastLogTicks;

    /// <summary>
    /// Calls within the window are dropped, including calls with different arguments, and the first
    /// call always logs.
    /// </summary>
    public static void Log(int selectedUi, int processorDepth, bool appliedDefault, string reason)
    {
        var now = Environment.TickCount64;
        if (_lastLogTicks > 0 && now - _lastLogTicks < 2000)
        {
            return;
        }

        _lastLogTicks = now;
        DiagnosticLog.LiveRta(
            $"[LiveRTA.Average] selectedUi={selectedUi} processorDepth={processorDepth} " +
            $"appliedDefault={appliedDefault.ToString().ToLowerInvariant()} reason={reason}");
    }
}
