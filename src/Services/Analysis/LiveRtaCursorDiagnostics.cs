/*
 * Writes at most one cursor diagnostic line per 2000 ms, reporting either a rejected band with its
 * reason and raw level (nan when non-finite) or an accepted level. Calls inside the window are
 * dropped, not queued.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>P6.CursorComplete.v2: throttled cursor validation logs.</summary>
public static class LiveRtaCursorDiagnostics
{
    private static long _lastLogTicks;

    public static void LogCursorThrottled(
        double bandCenterHz,
        double rawLevelDb,
        bool levelMissing,
        string levelMissingReason,
        string levelSource)
    {
        var now = Environment.TickCount64;
        // _lastLogTicks starts at zero, so the first call always logs; TickCount64 counts
        // milliseconds, so the window is two seconds.
        if (_lastLogTicks > 0 && now - _lastLogTicks < 2000)
            return;

        _lastLogTicks = now;

        if (levelMissing)
        {
            var rawText = LiveRtaDisplayBandLevelPolicy.IsFiniteDb(rawLevelDb)
                ? rawLevelDb.ToString("0.0")
                : "nan";
            DiagnosticLog.LiveRta(
                $"[LiveRTA.Cursor] bandCenter={bandCenterHz:0.#} level=-- rejected=true reason={levelMissingReason} " +
                $"rawLevel={rawText} source={levelSource}");
        }
        else
        {
            DiagnosticLog.LiveRta(
                $"[LiveRTA.Cursor] bandCenter={bandCenterHz:0.#} level={rawLevelDb:0.0} rejected=false " +
                $"source={levelSource}");
        }
    }
}
