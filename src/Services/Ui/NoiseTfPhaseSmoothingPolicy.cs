/*
 * Maps the phase chart readability modes to menu labels and to octave half-widths. The half-widths
 * come from OctaveSmoothingHelper, looked up by the fraction text. None, or any unlisted mode,
 * yields the "None" label and a half-width of 0.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Presentation-only phase readability smoothing. Does NOT mutate coherence, TF, phase search, runtime.
/// Reuses OctaveSmoothingHelper for the octave half-widths.
/// </summary>
public static class NoiseTfPhaseSmoothingPolicy
{
    /// <summary>
    /// The 1/6-octave mode is the default.
    /// </summary>
    public const NoiseTfPhaseChartReadabilityMode DefaultMode = NoiseTfPhaseChartReadabilityMode.Oct16;

    public static string ToLabel(NoiseTfPhaseChartReadabilityMode mode)
    {
        return mode switch
        {
            NoiseTfPhaseChartReadabilityMode.None => "None",
            NoiseTfPhaseChartReadabilityMode.Oct148 => "1/48 Oct",
            NoiseTfPhaseChartReadabilityMode.Oct124 => "1/24 Oct",
            NoiseTfPhaseChartReadabilityMode.Oct112 => "1/12 Oct",
            NoiseTfPhaseChartReadabilityMode.Oct16 => "1/6 Oct",
            _ => "None"
        };
    }

    /// <summary>
    /// The text keys passed here must be ones OctaveSmoothingHelper.ResolveHalfWidthOct recognises.
    /// </summary>
    public static double ResolveHalfWidthOct(NoiseTfPhaseChartReadabilityMode mode)
    {
        return mode switch
        {
            NoiseTfPhaseChartReadabilityMode.Oct148 => OctaveSmoothingHelper.ResolveHalfWidthOct("1/48 oct"),
            NoiseTfPhaseChartReadabilityMode.Oct124 => OctaveSmoothingHelper.ResolveHalfWidthOct("1/24 oct"),
            NoiseTfPhaseChartReadabilityMode.Oct112 => OctaveSmoothingHelper.ResolveHalfWidthOct("1/12 oct"),
            NoiseTfPhaseChartReadabilityMode.Oct16 => OctaveSmoothingHelper.ResolveHalfWidthOct("1/6 oct"),
            _ => 0.0
        };
    }

    /// <summary>
    /// Lists all five modes, ordered from no smoothing to the widest.
    /// </summary>
    public static IReadOnlyList<NoiseTfPhaseChartReadabilityMode> AllModes { get; } =
    [
        NoiseTfPhaseChartReadabilityMode.None,
        NoiseTfPhaseChartReadabilityMode.Oct148,
        NoiseTfPhaseChartReadabilityMode.Oct124,
        NoiseTfPhaseChartReadabilityMode.Oct112,
        NoiseTfPhaseChartReadabilityMode.Oct16
    ];
}
