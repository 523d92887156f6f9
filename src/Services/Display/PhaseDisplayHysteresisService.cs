/*
 * Updates one bin's visibility flag in the shared PhaseDisplayState once per frame, using a
 * comfort profile's thresholds and frame counts. A bin changes state only after a run of
 * consistent frames.
 */
using MineLix.Models;

namespace MineLix.Services.Display;

/// <summary>Per-bin visibility hysteresis (low/high streak + held visible flag).</summary>
public static class PhaseDisplayHysteresisService
{
    /// <summary>
    /// Example with the default For profile (HideBelow 0.20, HideFrames 6): a visible bin hides
    /// after six consecutive frames below 0.20. Any frame at or above 0.20 resets the streak to
    /// zero.
    /// </summary>
    public static void Update(
        PhaseDisplayState state,
        int index,
        double quality01,
        in PhaseDisplayComfortProfile profile)
    {
        if (index < 0 || index >= state.Capacity)
        {
            return;
        }

        // NaN or infinite quality is treated as 0, which always counts as low.
        var q = double.IsFinite(quality01) ? quality01 : 0.0;

        if (state.Visible[index])
        {
            if (q < profile.HideBelow)
            {
                state.LowStreak[index]++;
                state.HighStreak[index] = 0;
                if (state.LowStreak[index] >= profile.HideFrames)
                {
                    state.Visible[index] = false;
                }
            }
            else
            {
                state.LowStreak[index] = 0;
                state.HighStreak[index] = 0;
            }

            return;
        }

        if (q >= profile.ShowAbove)
        {
            state.HighStreak[index]++;
            state.LowStreak[index] = 0;
            if (state.HighStreak[index] >= profile.ShowFrames)
            {
                state.Visible[index] = true;
            }
        }
        else
        {
            // A hidden bin scoring below ShowAbove restarts its count, so showing needs ShowFrames
            // high frames in a row.
            state.HighStreak[index] = 0;
            state.LowStreak[index] = 0;
        }
    }
}
