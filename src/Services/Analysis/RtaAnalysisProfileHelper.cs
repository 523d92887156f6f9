/*
 * Defines three RTA analysis presets (Fast, Smooth, Smaart-like), with Smooth as the default, and
 * maps each preset to its FFT, resolution, temporal-averaging and chart settings, plus its UI and
 * log labels. Downgrade steps a preset toward Fast, and TryParse turns stored or typed text back
 * into a preset. In every switch, Fast shares the default arm, so any enum value not listed is
 * treated as Fast.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Fast / Smooth / Smaart-like presets: FFT + temporal smoothing tradeoffs for live analysis.
/// </summary>
public static class RtaAnalysisProfileHelper
{
    public const string FastUiLabel = "Fast";
    public const string SmoothUiLabel = "Smooth";
    public const string SmaartLikeUiLabel = "Smaart-like";

    /// <summary>Recommended default for operators.</summary>
    public static RtaAnalysisProfile DefaultOperatorProfile => RtaAnalysisProfile.Smooth;

    /// <summary>
    /// Fast maps to Medium averaging, and every other profile, including SmaartLike, maps to Slow.
    /// </summary>
    public static RtaTemporalSmoothMode GetTemporalSmoothMode(RtaAnalysisProfile profile)
    {
        return profile switch
        {
            RtaAnalysisProfile.Fast => RtaTemporalSmoothMode.Medium,
            _ => RtaTemporalSmoothMode.Slow
        };
    }

    /// <summary>
    /// The label is derived from the mode above, so with the current mapping Fast gives "Medium
    /// avg" and every other profile gives "Slow avg".
    /// </summary>
    public static string ToTemporalStatusLabel(RtaAnalysisProfile profile)
    {
        return GetTemporalSmoothMode(profile) switch
        {
            RtaTemporalSmoothMode.Fast => "Fast avg",
            RtaTemporalSmoothMode.Medium => "Medium avg",
            RtaTemporalSmoothMode.Slow => "Slow avg",
            _ => "No temporal avg"
        };
    }

    /// <summary>
    /// Moving from Fast through Smooth to SmaartLike doubles FftSize at each step (8192, 16384,
    /// 32768) and raises the time constant (0.6, 2.8, 4.0 s) and point count, while ChartFps falls
    /// at each step except Smooth, which runs at 18 against Fast's 10.
    /// </summary>
    public static ProfileSpec GetSpec(RtaAnalysisProfile profile)
    {
        return profile switch
        {
            RtaAnalysisProfile.Smooth => new ProfileSpec(
                FftSize: 16384,
                Resolution: RtaDisplayResolution.Octave12,
                TemporalTauSeconds: 2.8,
                ChartFps: 18,
                DisplayPointCount: 480,
                DefaultLineMode: RtaDisplayLineMode.SmoothLine),
            RtaAnalysisProfile.SmaartLike => new ProfileSpec(
                FftSize: 32768,
                Resolution: RtaDisplayResolution.Octave24,
                TemporalTauSeconds: 4.0,
                ChartFps: 15,
                DisplayPointCount: 720,
                DefaultLineMode: RtaDisplayLineMode.SmoothLine),
            _ => new ProfileSpec(
                FftSize: 8192,
                Resolution: RtaDisplayResolutionHelper.DefaultFractionalOctave,
                TemporalTauSeconds: 0.6,
                ChartFps: 10,
                DisplayPointCount: 400,
                DefaultLineMode: RtaDisplayLineMode.SmoothLine)
        };
    }

    public static string ToUiLabel(RtaAnalysisProfile profile)
    {
        return profile switch
        {
            RtaAnalysisProfile.Smooth => SmoothUiLabel,
            RtaAnalysisProfile.SmaartLike => SmaartLikeUiLabel,
            _ => FastUiLabel
        };
    }

    /// <summary>
    /// The log label differs from the UI label only for SmaartLike, which drops the hyphen.
    /// </summary>
    public static string ToLogLabel(RtaAnalysisProfile profile)
    {
        return profile switch
        {
            RtaAnalysisProfile.Smooth => SmoothUiLabel,
            RtaAnalysisProfile.SmaartLike => "SmaartLike",
            _ => FastUiLabel
        };
    }

    /// <summary>
    /// This is currently identical to the UI label.
    /// </summary>
    public static string ToShortLabel(RtaAnalysisProfile profile) => ToUiLabel(profile);

    /// <summary>One step toward <see cref="RtaAnalysisProfile.Fast"/> (never upgrades).</summary>
    public static RtaAnalysisProfile Downgrade(RtaAnalysisProfile profile)
    {
        // Fast and any unlisted value stay at Fast, so repeated calls settle there.
        return profile switch
        {
            RtaAnalysisProfile.SmaartLike => RtaAnalysisProfile.Smooth,
            RtaAnalysisProfile.Smooth => RtaAnalysisProfile.Fast,
            _ => RtaAnalysisProfile.Fast
        };
    }

    public static bool TryParse(string? value, out RtaAnalysisProfile profile)
    {
        // Blank input reports failure but still sets the out value to the default preset, Smooth.
        if (string.IsNullOrWhiteSpace(value))
        {
            profile = DefaultOperatorProfile;
            return false;
        }

        // Enum member names match in any case, and Enum.TryParse also accepts numeric strings.
        if (Enum.TryParse(value, ignoreCase: true, out profile))
        {
            return true;
        }

        // The fallback catches labels that are not enum names, such as "Smaart-like", and matches
        // them case-sensitively after trimming. Any other text becomes Fast and still returns
        // true.
        profile = value.Trim() switch
        {
            SmaartLikeUiLabel or "SmaartLike" or "Smaart" => RtaAnalysisProfile.SmaartLike,
            SmoothUiLabel => RtaAnalysisProfile.Smooth,
            _ => RtaAnalysisProfile.Fast
        };
        return true;
    }

    /// <summary>
    /// Bundles the per-preset settings that GetSpec returns.
    /// </summary>
    public sealed record ProfileSpec(
        int FftSize,
        RtaDisplayResolution Resolution,
        double TemporalTauSeconds,
        int ChartFps,
        int DisplayPointCount,
        RtaDisplayLineMode DefaultLineMode);
}
