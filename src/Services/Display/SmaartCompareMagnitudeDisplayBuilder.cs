/*
 * Builds the Compare magnitude display. Build delegates spectrum construction to
 * SmaartV9SafeTraceHelper. The smoothing helpers turn any label wider than the cap into "Off" and
 * keep the resolved half-width within it.
 */
using MineLix.Services.Analysis;
using MineLix.Services.Export;

namespace MineLix.Services.Display;

/// <summary>
/// Smaart-style display build for Compare: 1/48 unified grid + 1/6 compare smoothing (max 1/12).
/// </summary>
public static class SmaartCompareMagnitudeDisplayBuilder
{
    /// <summary>
    /// Half-width of 1/12 octave, the widest compare smoothing allowed.
    /// </summary>
    public const double MaxSmoothingHalfWidthOct = 0.083333333333333333;

    public static SmaartV9SafeTraceHelper.CompactSpectrumResult Build(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb,
        IReadOnlyList<double> sourceCoherence,
        double sampleRateHz)
    {
        return SmaartV9SafeTraceHelper.BuildCompactMaskedSpectrum(
            sourceFreqHz,
            sourceMagDb,
            sourceCoherence,
            sampleRateHz);
    }

    /// <summary>
    /// Labels that resolve to zero or less, or to more than the cap, become "Off". Any other label
    /// is returned as given.
    /// </summary>
    public static string ClampCompareSmoothingLabel(string? smoothingLabel)
    {
        var hw = OctaveSmoothingHelper.ResolveHalfWidthOct(smoothingLabel);
        if (hw <= 0.0)
        {
            return "Off";
        }

        if (hw > MaxSmoothingHalfWidthOct)
        {
            return "Off";
        }

        // This line is reached only when the label resolved to a positive half-width, and the
        // null-forgiving operator relies on that.
        return smoothingLabel!;
    }

    public static double ResolveCompareSmoothingHalfWidthOct(string? smoothingLabel)
    {
        // The label is clamped first, then Math.Min caps the resolved width again at
        // MaxSmoothingHalfWidthOct.
        return Math.Min(OctaveSmoothingHelper.ResolveHalfWidthOct(ClampCompareSmoothingLabel(smoothingLabel)), MaxSmoothingHalfWidthOct);
    }
}
