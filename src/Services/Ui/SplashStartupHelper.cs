/*
 * Holds the fixed startup timings (a 5 s minimum splash, a 15 s critical-path wait, a 45 s safety
 * cutoff and two fade durations) and the rules that combine them. The splash may close only when
 * both gates are true.
 */
namespace MineLix.Services.Ui;

/// <summary>Startup splash timing rules. C# service: no provider/driver DLL integration.</summary>
public static class SplashStartupHelper
{
    public static readonly TimeSpan MinimumSplashDuration = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CriticalPathTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SafetySplashTimeout = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan SplashFadeOutDuration = TimeSpan.FromMilliseconds(700);
    public static readonly TimeSpan MainFadeInDuration = TimeSpan.FromMilliseconds(850);

    public static bool CanCloseSplash(bool minimumSplashTimeElapsed, bool mainWorkspaceReady) =>
        minimumSplashTimeElapsed && mainWorkspaceReady;

    public static bool HasMinimumSplashElapsed(DateTime splashStartedUtc, DateTime utcNow) =>
        utcNow - splashStartedUtc >= MinimumSplashDuration;

    /// <summary>
    /// Clamped at zero: a splash started 3.2 s ago has 1.8 s left, and one started 6 s ago gives
    /// zero rather than a negative span.
    /// </summary>
    public static TimeSpan RemainingMinimumDuration(DateTime splashStartedUtc, DateTime utcNow)
    {
        var remaining = MinimumSplashDuration - (utcNow - splashStartedUtc);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
