/*
 * Writes a diagnostic line naming the LiveRTA auto-fit policy, once per consecutive session id.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>Startup marker for the LiveRTA fit policy.</summary>
public static class LiveRtaBuildDiagnostics
{
    private static long _loggedSession;

    public static void LogPolicyBuildOnce(long sessionId)
    {
        // Repeating the last id, including 0 at startup, logs nothing.
        if (_loggedSession == sessionId)
            return;
        _loggedSession = sessionId;
        DiagnosticLog.LiveRta("[LiveRTA.Build] autoFitPolicyVersion=P6.LiveRTA.AutoFitClampCursor.v2");
    }
}
