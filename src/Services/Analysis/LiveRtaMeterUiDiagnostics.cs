/*
 * Counts meter UI updates and property-change notifications. At most once per 2000 ms it logs the
 * accumulated totals with the current frame rate, then resets the counters. Calls inside the
 * window only accumulate.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>P5.2 FINAL: meter UI path diagnostics (throttled logs only).</summary>
public static class LiveRtaMeterUiDiagnostics
{
    private static long _lastLogTicks;
    private static int _updatesSinceLog;
    private static int _propertyChangesSinceLog;

    public static void RecordUpdate(int propertyChangedCount)
    {
        _updatesSinceLog++;
        _propertyChangesSinceLog += propertyChangedCount;
    }

    public static void LogThrottled(double meterFps, int propertyChangedCount, bool coalesced)
    {
        // Each call counts itself first, so the logged update total includes the call that
        // triggers the log.
        RecordUpdate(propertyChangedCount);

        var now = Environment.TickCount64;
        if (_lastLogTicks > 0 && now - _lastLogTicks < 2000)
            return;

        var updates = _updatesSinceLog;
        var changes = _propertyChangesSinceLog;
        _updatesSinceLog = 0;
        _propertyChangesSinceLog = 0;
        _lastLogTicks = now;

        DiagnosticLog.LiveRta(
            $"[LiveRTA.UI] meterFps={meterFps:0.0} propertyChangedCount={changes} coalesced={coalesced.ToString().ToLowerInvariant()} updates={updates}");
    }
}
