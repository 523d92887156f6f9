using MineLix.Models;

namespace MineLix.Services.Display;

/// <summary>Keeps last valid phase per bin (~holdMs) without permanent stale paint.</summary>
public static class PhaseDisplayHoldService
{
    /// <returns>Phase to paint, or NaN when hold expired and quality failed.</returns>
    public static double ResolveDisplayedPhase(
        PhaseDisplayState state,
        int index,
        double incomingPhaseDegrees,
        bool binVisible,
        long nowTicks,
        int holdMs)
    {
        if (index < 0 || index >= state.Capacity)
        {
            return double.NaN;
        }

        // Only a finite incoming phase on a visible bin refreshes the hold.
        if (binVisible && double.IsFinite(incomingPhaseDegrees))
        {
            state.HeldPhaseDegrees[index] = incomingPhaseDegrees;
            state.LastValidTicks[index] = nowTicks;
        }

        var held = state.HeldPhaseDegrees[index];
        var lastTicks = state.LastValidTicks[index];
        // With no held value yet, only a live phase on a visible bin is painted.
        if (!double.IsFinite(held) || lastTicks <= 0)
        {
            return binVisible && double.IsFinite(incomingPhaseDegrees)
                ? incomingPhaseDegrees
                : double.NaN;
        }

        var elapsedMs = (nowTicks - lastTicks) / (double)TimeSpan.TicksPerMillisecond;
        // After holdMs the stored phase is no longer used, so a stale value cannot stay on screen.
        if (elapsedMs > holdMs)
        {
            return binVisible && double.IsFinite(incomingPhaseDegrees)
                ? incomingPhaseDegrees
                : double.NaN;
        }

        // Within the hold window, a hidden bin keeps painting the held phase. A visible bin falls
        // back to the held phase when the incoming value is NaN.
        return binVisible
            ? (double.IsFinite(incomingPhaseDegrees) ? incomingPhaseDegrees : held)
            : held;
    }
}
