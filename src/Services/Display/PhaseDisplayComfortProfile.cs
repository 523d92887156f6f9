/*
 * Holds immutable hysteresis and opacity thresholds for the phase overlay, chosen by comfort
 * preset. For gives the general profile and ForSub a sub or find-band profile. Each maps Strict
 * and Relaxed explicitly and sends every other enum value to a middle preset.
 * PhaseDisplayHysteresisService reads the hide and show thresholds and frame counts, and
 * PhaseDisplayValidityService.MapOpacity compares quality against the three opacity levels.
 */
using MineLix.Models;

namespace MineLix.Services.Display;

/// <summary>Hysteresis thresholds and opacity mapping for phase overlay comfort presets.</summary>
public readonly struct PhaseDisplayComfortProfile
{
    /// <summary>
    /// No validation is done. Every preset keeps HideBelow below ShowAbove, which leaves a dead
    /// band where a bin keeps its current visibility. Presets also keep OpacityDimAt ≤ OpacityMidAt
    /// ≤ OpacityFullAt, which MapOpacity's ordered checks rely on.
    /// </summary>
    public PhaseDisplayComfortProfile(
        double hideBelow,
        double showAbove,
        int hideFrames,
        int showFrames,
        int holdMs,
        double opacityFullAt,
        double opacityMidAt,
        double opacityDimAt)
    {
        HideBelow = hideBelow;
        ShowAbove = showAbove;
        HideFrames = hideFrames;
        ShowFrames = showFrames;
        HoldMs = holdMs;
        OpacityFullAt = opacityFullAt;
        OpacityMidAt = opacityMidAt;
        OpacityDimAt = opacityDimAt;
    }

    /// <summary>
    /// While a bin is visible, quality below this counts as a low frame.
    /// </summary>
    public double HideBelow { get; }

    /// <summary>
    /// While a bin is hidden, quality at or above this counts as a high frame.
    /// </summary>
    public double ShowAbove { get; }

    /// <summary>
    /// Number of consecutive low frames that hides a visible bin.
    /// </summary>
    public int HideFrames { get; }

    /// <summary>
    /// Number of consecutive high frames that shows a hidden bin.
    /// </summary>
    public int ShowFrames { get; }

    public int HoldMs { get; }

    public double OpacityFullAt { get; }

    public double OpacityMidAt { get; }

    public double OpacityDimAt { get; }

    /// <summary>
    /// Strict uses a 0.40–0.50 dead band and a 200 ms hold. Relaxed uses 0.12–0.22 with 8 hide
    /// frames and 700 ms. Any other value gets 0.20–0.35, 6 frames and 500 ms.
    /// </summary>
    public static PhaseDisplayComfortProfile For(NoiseTfPhaseDisplayComfort comfort)
    {
        return comfort switch
        {
            NoiseTfPhaseDisplayComfort.Strict => new PhaseDisplayComfortProfile(
                hideBelow: 0.40,
                showAbove: 0.50,
                hideFrames: 4,
                showFrames: 3,
                holdMs: 200,
                opacityFullAt: 0.70,
                opacityMidAt: 0.50,
                opacityDimAt: 0.40),
            NoiseTfPhaseDisplayComfort.Relaxed => new PhaseDisplayComfortProfile(
                hideBelow: 0.12,
                showAbove: 0.22,
                hideFrames: 8,
                showFrames: 5,
                holdMs: 700,
                opacityFullAt: 0.55,
                opacityMidAt: 0.28,
                opacityDimAt: 0.15),
            _ => new PhaseDisplayComfortProfile(
                hideBelow: 0.20,
                showAbove: 0.35,
                hideFrames: 6,
                showFrames: 4,
                holdMs: 500,
                opacityFullAt: 0.70,
                opacityMidAt: 0.35,
                opacityDimAt: 0.20)
        };
    }

    /// <summary>LF SUB / Find Band: wider hysteresis + longer hold (removes outline flicker).</summary>
    public static PhaseDisplayComfortProfile ForSub(NoiseTfPhaseDisplayComfort comfort)
    {
        // Each sub preset has lower thresholds and a longer hold than its For counterpart, and all
        // use 3 show frames. For example, the default hides below 0.12 after 8 frames with a 900
        // ms hold, against 0.20, 6 frames and 500 ms in For.
        return comfort switch
        {
            NoiseTfPhaseDisplayComfort.Strict => new PhaseDisplayComfortProfile(
                hideBelow: 0.22,
                showAbove: 0.32,
                hideFrames: 6,
                showFrames: 3,
                holdMs: 700,
                opacityFullAt: 0.70,
                opacityMidAt: 0.30,
                opacityDimAt: 0.15),
            NoiseTfPhaseDisplayComfort.Relaxed => new PhaseDisplayComfortProfile(
                hideBelow: 0.08,
                showAbove: 0.16,
                hideFrames: 10,
                showFrames: 3,
                holdMs: 1000,
                opacityFullAt: 0.50,
                opacityMidAt: 0.22,
                opacityDimAt: 0.10),
            _ => new PhaseDisplayComfortProfile(
                hideBelow: 0.12,
                showAbove: 0.22,
                hideFrames: 8,
                showFrames: 3,
                holdMs: 900,
                opacityFullAt: 0.55,
                opacityMidAt: 0.25,
                opacityDimAt: 0.12)
        };
    }
}
