/*
 * Shifts a phase series by a constant so that the median phase of finite samples inside an anchor
 * band plots at 0°. ResolveAnchorBand picks that band from a usable selected region, then the
 * trusted band, then a fixed 500–2000 Hz fallback. If too few samples fall in the band, the phase
 * comes back unshifted with AnchorApplied false. Non-finite phases become NaN, and WrapDegrees
 * optionally folds shifted values into (-180, 180].
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Pure display helper that moves phase data by a constant delta so that a chosen
/// trusted-band median lands at 0° on the plot Y axis.
///
/// Phase is periodic, so wrapping is an optional cosmetic display aid only.
/// </summary>
public static class PhaseZeroAnchorHelper
{
    public const double FallbackAnchorLowHz = 500.0;
    public const double FallbackAnchorHighHz = 2000.0;
    public const int DefaultMinAnchorPoints = 4;

    public sealed record Input(
        IReadOnlyList<double> FrequenciesHz,
        IReadOnlyList<double> PhaseDegrees,
        PhaseRegionBounds? SelectedRegion,
        double TrustedBandLowHz,
        double TrustedBandHighHz,
        int MinAnchorPoints = DefaultMinAnchorPoints,
        bool WrapToPrincipalRange = false);

    public sealed record Result(
        double[] DisplayPhaseDegrees,
        bool AnchorApplied,
        double AnchorMedianDeg,
        double AnchorLowHz,
        double AnchorHighHz);

    public static Result ApplyDisplayZeroAnchor(Input input)
    {
        // Empty or length-mismatched input yields an empty array and NaN band limits. The
        // too-few-samples case below instead reports the band it used.
        if (input.PhaseDegrees.Count == 0 || input.PhaseDegrees.Count != input.FrequenciesHz.Count)
        {
            return new Result(Array.Empty<double>(), false, double.NaN, double.NaN, double.NaN);
        }

        var band = ResolveAnchorBand(input);
        var lowHz = band.LowHz;
        var highHz = band.HighHz;

        var anchorSamples = new List<double>();
        for (var i = 0; i < input.PhaseDegrees.Count; i++)
        {
            var frequencyHz = input.FrequenciesHz[i];
            var phaseDegrees = input.PhaseDegrees[i];
            // Both band edges are inclusive, and non-finite frequencies or phases never count
            // toward the median.
            if (!double.IsFinite(frequencyHz)
                || !double.IsFinite(phaseDegrees)
                || frequencyHz < lowHz
                || frequencyHz > highHz)
            {
                continue;
            }

            anchorSamples.Add(phaseDegrees);
        }

        if (anchorSamples.Count < input.MinAnchorPoints)
        {
            // Returns an unshifted copy of the input phase, NaN median, and the resolved band.
            return new Result(input.PhaseDegrees.ToArray(), false, double.NaN, lowHz, highHz);
        }

        anchorSamples.Sort();
        // Odd counts take the middle value. For even counts, sorted [10, 20, 30, 40] gives (20 +
        // 30) / 2 = 25.
        var anchorMedianDeg = anchorSamples[anchorSamples.Count / 2];
        if (anchorSamples.Count % 2 == 0)
        {
            anchorMedianDeg = (anchorSamples[anchorSamples.Count / 2 - 1] + anchorSamples[anchorSamples.Count / 2]) * 0.5;
        }

        var display = new double[input.PhaseDegrees.Count];
        for (var i = 0; i < display.Length; i++)
        {
            var value = input.PhaseDegrees[i];
            if (!double.IsFinite(value))
            {
                display[i] = double.NaN;
                continue;
            }

            var shifted = value - anchorMedianDeg;
            display[i] = input.WrapToPrincipalRange ? WrapDegrees(shifted) : shifted;
        }

        return new Result(display, true, anchorMedianDeg, lowHz, highHz);
    }

    internal static (double LowHz, double HighHz) ResolveAnchorBand(Input input)
    {
        var selectedRegion = input.SelectedRegion;
        // A region is used only if it is valid and has positive width. Equal or inverted bounds
        // fall through to the trusted band.
        if (selectedRegion is not null
            && selectedRegion.IsValid
            && selectedRegion.HighHz > selectedRegion.LowHz)
        {
            return (selectedRegion.LowHz, selectedRegion.HighHz);
        }

        if (input.TrustedBandHighHz > input.TrustedBandLowHz)
        {
            return (input.TrustedBandLowHz, input.TrustedBandHighHz);
        }

        return (FallbackAnchorLowHz, FallbackAnchorHighHz);
    }

    internal static double WrapDegrees(double degrees)
    {
        // C# % keeps the dividend's sign, so the result lies in (-360, 360). For example, 400
        // gives 40, 190 gives -170, and -540 gives -180, which the second check turns into 180.
        var wrapped = degrees % 360.0;
        if (wrapped > 180.0)
        {
            wrapped -= 360.0;
        }

        if (wrapped <= -180.0)
        {
            wrapped += 360.0;
        }

        return wrapped;
    }
}
