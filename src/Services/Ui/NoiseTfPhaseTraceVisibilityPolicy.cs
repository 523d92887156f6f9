/*
 * Holds the styling constants and helpers for Noise TF traces in OxyPlot: stroke widths, alpha
 * values for the live glow and locked snapshots, and the axis ranges. It also decides per bin
 * whether phase is worth drawing. That test combines the clipping flags,
 * NoiseTfCoherenceDisplayPolicy's trust check, and an SNR estimated from γ².
 */
using OxyPlot;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Visual-only rules for Noise TF magnitude/phase traces. Does not mutate analyzer/runtime state.
/// </summary>
public static class NoiseTfPhaseTraceVisibilityPolicy
{
    /// <summary>Live Phase (Noise TF) main stroke.</summary>
    public const double LivePhaseStrokeThickness = 2.6;

    /// <summary>Subtle wider halo behind live phase only.</summary>
    public const double LivePhaseGlowStrokeThickness = 4.5;
    /// <summary>
    /// 55/255 is roughly 22% opacity.
    /// </summary>
    public const byte LivePhaseGlowAlpha = 55;

    /// <summary>Selected locked snapshot — clear but subordinate to live.</summary>
    public const double SelectedSnapshotStrokeThickness = 1.4;

    /// <summary>Unselected locked snapshots — ghosted when a selection exists.</summary>
    public const double UnselectedSnapshotStrokeThickness = 1.0;

    /// <summary>
    /// 166/255 is about 65% opacity; 115/255 is about 45%.
    /// </summary>
    public const byte SelectedSnapshotAlpha = 166;
    public const byte UnselectedSnapshotAlpha = 115;

    /// <summary>LF Focus frequency range.</summary>
    public const double LfFocusMinHz = 20.0;
    public const double LfFocusMaxHz = 250.0;

    public const string PhaseGlowSeriesTitle = "PhaseGlow";
    public const string PhaseGlowSeriesTag = "noise_tf_phase_glow";
    public const double DefaultMinimumSnrDb = 8.0;
    public const double ClipLevelDbfs = -1.0;

    public static double SnapshotStrokeThickness(bool isSelected)
    {
        return isSelected ? SelectedSnapshotStrokeThickness : UnselectedSnapshotStrokeThickness;
    }

    public static byte SnapshotAlpha(bool isSelected)
    {
        return isSelected ? SelectedSnapshotAlpha : UnselectedSnapshotAlpha;
    }

    /// <summary>
    /// Keeps the RGB channels and replaces only the alpha.
    /// </summary>
    public static OxyColor ApplySnapshotAlpha(OxyColor color, bool isSelected)
    {
        return OxyColor.FromArgb(SnapshotAlpha(isSelected), color.R, color.G, color.B);
    }

    public static OxyColor LiveGlowColor(OxyColor liveColor)
    {
        return OxyColor.FromArgb(LivePhaseGlowAlpha, liveColor.R, liveColor.G, liveColor.B);
    }

    /// <summary>Approximate SNR from normalized magnitude squared coherence (0–1).</summary>
    public static double EstimateSnrDbFromCoherence(double gammaSquared)
    {
        if (!double.IsFinite(gammaSquared))
        {
            return double.NaN;
        }

        // SNR = 10·log10(γ²/(1−γ²)). For γ² = 0.9 that is 10·log10(9) ≈ 9.5 dB, which passes the 8
        // dB default; γ² = 0.8 gives ≈ 6.0 dB. Values near 0 give −∞, and values near 1 are capped
        // at 80 dB.
        var g = Math.Clamp(gammaSquared, 0.0, 1.0);
        if (g <= 1e-12)
        {
            return double.NegativeInfinity;
        }
        if (g >= 1.0 - 1e-12)
        {
            return 80.0;
        }

        return 10.0 * Math.Log10(g / (1.0 - g));
    }

    public static bool IsBinPhaseDisplayValid(
        double coherenceGamma2,
        double coherenceThreshold,
        double minimumSnrDb = DefaultMinimumSnrDb,
        bool refClipping = false,
        bool micClipping = false)
    {
        // Clipping on either channel rejects the bin before coherence is checked.
        if (refClipping || micClipping)
        {
            return false;
        }

        if (!NoiseTfCoherenceDisplayPolicy.IsBinDisplayTrusted(coherenceGamma2, coherenceThreshold))
        {
            return false;
        }

        var snrDb = EstimateSnrDbFromCoherence(coherenceGamma2);
        return double.IsFinite(snrDb) && snrDb >= minimumSnrDb;
    }

    /// <summary>
    /// Levels of −1 dBFS and above count as clipping; NaN never does.
    /// </summary>
    public static bool IsLevelClipping(double levelDbfs)
    {
        return double.IsFinite(levelDbfs) && levelDbfs >= ClipLevelDbfs;
    }

    public static (double MinHz, double MaxHz) ResolveFrequencyAxisRange(bool lfFocus)
    {
        // Without LF focus the axis spans 31.5 Hz to 20 kHz.
        return lfFocus ? (LfFocusMinHz, LfFocusMaxHz) : (31.5, 20_000.0);
    }
}
