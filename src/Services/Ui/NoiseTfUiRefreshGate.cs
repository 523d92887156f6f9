namespace MineLix.Services.Ui;

/// <summary>
/// Throttles Noise &amp; TF analyzer UI updates: chart paint vs panel/readout notifications.
/// </summary>
public static class NoiseTfUiRefreshGate
{
    /// <summary>Default panel/readout notify interval.</summary>
    public const int DefaultPanelIntervalMs = 100;

    /// <summary>Readout/gate text thresholds.</summary>
    public const double CoherenceScoreNotifyEpsilon = 0.005;
    public const double LevelDbfsNotifyEpsilon = 0.1;
    public const double DelayMsNotifyEpsilon = 1e-3;

    /// <summary>Returns true when <paramref name="intervalMs"/> has elapsed since <paramref name="lastTicks"/>.</summary>
    public static bool IsIntervalElapsed(long nowTicks, long lastTicks, int intervalMs)
    {
        if (intervalMs <= 0)
            return true;
        // Zero or negative last ticks means nothing was recorded yet, so the first call always
        // passes. Ticks are compared with intervalMs directly and must be milliseconds.
        if (lastTicks <= 0)
            return true;
        return (nowTicks - lastTicks) >= intervalMs;
    }

    /// <summary>True to repaint spectrum / sparkline chart surfaces.</summary>
    public static bool ShouldPaintChart(
        long nowTicks,
        long lastPaintTicks,
        int chartIntervalMs,
        bool forceImmediate)
    {
        if (forceImmediate)
            return true;
        return IsIntervalElapsed(nowTicks, lastPaintTicks, chartIntervalMs);
    }

    /// <summary>True to notify panel/readout property consumers.</summary>
    public static bool ShouldNotifyPanel(
        long nowTicks,
        long lastPanelTicks,
        int panelIntervalMs,
        bool forceImmediate)
    {
        return forceImmediate || IsIntervalElapsed(nowTicks, lastPanelTicks, panelIntervalMs);
    }

    public static bool CoherenceScoreChanged(double previous, double next) =>
        !NearlyEqual(previous, next, CoherenceScoreNotifyEpsilon);

    public static bool LevelChanged(double previous, double next) =>
        !NearlyEqual(previous, next, LevelDbfsNotifyEpsilon);

    public static bool DelayChanged(double previous, double next) =>
        !NearlyEqual(previous, next, DelayMsNotifyEpsilon);

    /// <summary>NaN-stable float comparison for analyzer snapshot scalars.</summary>
    public static bool NearlyEqual(double a, double b, double epsilon)
    {
        // Any two non-finite values (NaN or either infinity) count as equal, so a readout stuck at
        // NaN raises no notification; finite versus non-finite always counts as a change.
        if (!double.IsFinite(a) && !double.IsFinite(b))
            return true;
        if (!double.IsFinite(a) || !double.IsFinite(b))
            return false;
        // Strict less-than: coherence 0.500 to 0.504 is unchanged, 0.500 to 0.510 notifies.
        return Math.Abs(a - b) < epsilon;
    }

    /// <summary>
    /// Remaining delay before the next paint when in throttle mode.
    /// </summary>
    public static int RemainingIntervalMs(long nowTicks, long lastTicks, int intervalMs)
    {
        if (intervalMs <= 0 || lastTicks <= 0)
            return 0;
        long elapsed = nowTicks - lastTicks;
        if (elapsed >= intervalMs)
            return 0;
        // Interval 100 with 30 elapsed gives 70. If now precedes last, elapsed is negative and the
        // result is capped at the interval; the floor of 1 keeps a pending wait nonzero.
        return (int)Math.Clamp(intervalMs - elapsed, 1, intervalMs);
    }
}
