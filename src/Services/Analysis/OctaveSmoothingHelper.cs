/*
 * Smooths phase curves over a fractional-octave window for display. It maps a smoothing label or
 * display resolution to a half-width in octaves. PhaseDisplayHelper turns that half-width into a
 * half-window in bins, and the smoothing then averages over neighbouring bins. Wrapped degrees are
 * averaged as phasors so values across the ±180° wrap do not cancel. When magnitudes are supplied
 * and aligned, louder bins are given more weight. Empty input, zero width and mismatched lengths
 * fall back to an unsmoothed copy or an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Fractional-octave smoothing helpers for phase displays.
/// </summary>
public static class OctaveSmoothingHelper
{
    private const double DegToRad = Math.PI / 180d;
    private const double RadToDeg = 180d / Math.PI;
    private const int MaxHalfWindow = 64;

    /// <summary>
    /// The half-width is half the band width: for example, "1/3 oct" gives 1/6 octave either side.
    /// Unknown labels give 0, which means no smoothing.
    /// </summary>
    public static double ResolveHalfWidthOct(string smoothingLabel) => smoothingLabel switch
    {
        "1/48 oct" => 1d / 96d,
        "1/24 oct" => 1d / 48d,
        "1/12 oct" => 1d / 24d,
        "1/6 oct" => 1d / 12d,
        "1/3 oct" => 1d / 6d,
        "1/1 oct" => 0.5,
        _ => 0d
    };

    public static double ResolveHalfWidthOct(RtaDisplayResolution resolution)
    {
        var fraction = RtaDisplayResolutionHelper.ToFraction(resolution);
        // A fraction value of 3 gives 1 / (2 × 3) = 1/6 octave. Zero or negative fractions disable
        // smoothing.
        if (fraction > 0)
            return 1d / (2d * fraction);
        return 0d;
    }

    public static int ResolveHalfWindowSamples(double halfWidthOct)
        => PhaseDisplayHelper.MapSmoothingHalfWindow(halfWidthOct);

    public static double[] SmoothPhaseRadians(IReadOnlyList<double> phaseRadians, double halfWidthOct)
    {
        if (phaseRadians.Count == 0)
            return Array.Empty<double>();

        var halfWindow = ResolveHalfWindowSamples(halfWidthOct);
        // A half-window of zero or less returns an unsmoothed copy.
        if (halfWindow <= 0)
            return phaseRadians.ToArray();

        return PhaseAnalysisTools.Smooth(phaseRadians.ToArray(), halfWindow);
    }

    public static double[] SmoothWrappedDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> wrappedPhaseDeg,
        double halfWidthOct)
    {
        // If the frequency list does not match, the phase is returned unchanged. frequenciesHz is
        // only checked for length, not read.
        if (wrappedPhaseDeg.Count == 0 || wrappedPhaseDeg.Count != frequenciesHz.Count)
        {
            if (wrappedPhaseDeg.Count != 0)
                return wrappedPhaseDeg.ToArray();
            return Array.Empty<double>();
        }

        var halfWindow = ResolveHalfWindowSamples(halfWidthOct);
        if (halfWindow <= 0)
            return wrappedPhaseDeg.ToArray();

        return SmoothCircularUnitPhasorDegrees(wrappedPhaseDeg, halfWindow);
    }

    public static double[] SmoothComplexTfPhaseDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> wrappedPhaseDeg,
        double halfWidthOct)
    {
        if (wrappedPhaseDeg.Count == 0 || wrappedPhaseDeg.Count != frequenciesHz.Count)
        {
            if (wrappedPhaseDeg.Count != 0)
                return wrappedPhaseDeg.ToArray();
            return Array.Empty<double>();
        }

        var halfWindow = ResolveHalfWindowSamples(halfWidthOct);
        if (halfWindow <= 0)
            return wrappedPhaseDeg.ToArray();

        // Without aligned magnitudes this falls back to unweighted phasor averaging.
        if (magnitudeDb.Count != wrappedPhaseDeg.Count)
            return SmoothCircularUnitPhasorDegrees(wrappedPhaseDeg, halfWindow);

        // The window is capped at 64 bins either side, and it is shortened at the array edges.
        halfWindow = Math.Clamp(halfWindow, 0, MaxHalfWindow);
        var count = wrappedPhaseDeg.Count;
        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            // A non-finite centre bin stays NaN, even when its neighbours are valid.
            if (!double.IsFinite(wrappedPhaseDeg[i]))
            {
                result[i] = double.NaN;
                continue;
            }

            var start = Math.Max(0, i - halfWindow);
            var end = Math.Min(count - 1, i + halfWindow);
            var re = 0d;
            var im = 0d;
            var used = 0;
            for (var j = start; j <= end; j++)
            {
                var phaseDeg = wrappedPhaseDeg[j];
                var magDb = magnitudeDb[j];
                if (!double.IsFinite(phaseDeg) || !double.IsFinite(magDb))
                    continue;

                // The dB value is converted to linear amplitude, so -20 dB weighs 0.1 and loud
                // bins dominate the mean angle.
                var linear = Math.Pow(10d, magDb / 20d);
                if (!double.IsFinite(linear) || linear <= 0d)
                    continue;

                var radians = phaseDeg * DegToRad;
                re += linear * Math.Cos(radians);
                im += linear * Math.Sin(radians);
                used++;
            }

            // The angle of the summed vector is the weighted circular mean. If every neighbour is
            // skipped, the result is NaN.
            result[i] = used > 0
                ? PhaseDisplayNormalizer.WrapTo180Degrees(Math.Atan2(im, re) * RadToDeg)
                : double.NaN;
        }

        return result;
    }

    /// <summary>
    /// Every bin in the window has the same weight. For example, 170° and -170° sum to about
    /// (-1.97, 0), so the mean is 180° rather than the 0° an arithmetic mean would give.
    /// </summary>
    public static double[] SmoothCircularUnitPhasorDegrees(IReadOnlyList<double> wrappedPhaseDeg, int halfWindow)
    {
        // Clamping also covers direct callers, so the window never exceeds 129 bins.
        halfWindow = Math.Clamp(halfWindow, 0, MaxHalfWindow);
        var count = wrappedPhaseDeg.Count;
        if (count == 0 || halfWindow <= 0)
            return wrappedPhaseDeg.ToArray();

        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            if (!double.IsFinite(wrappedPhaseDeg[i]))
            {
                result[i] = double.NaN;
                continue;
            }

            var start = Math.Max(0, i - halfWindow);
            var end = Math.Min(count - 1, i + halfWindow);
            var re = 0d;
            var im = 0d;
            var used = 0;
            for (var j = start; j <= end; j++)
            {
                var phaseDeg = wrappedPhaseDeg[j];
                if (!double.IsFinite(phaseDeg))
                    continue;

                var radians = phaseDeg * DegToRad;
                re += Math.Cos(radians);
                im += Math.Sin(radians);
                used++;
            }

            result[i] = used > 0
                ? PhaseDisplayNormalizer.WrapTo180Degrees(Math.Atan2(im, re) * RadToDeg)
                : double.NaN;
        }

        return result;
    }
}
