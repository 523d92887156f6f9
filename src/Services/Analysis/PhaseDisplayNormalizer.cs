/*
 * Prepares a phase series in degrees for a chart fixed at ±180°. NormalizeForChart replaces
 * non-finite values with NaN and flags raw values beyond 720° as unwrapped. In zero-reference mode
 * it then subtracts the median phase within a frequency band. Next it checks the spread for a
 * runaway range and wraps every finite value into (-180, 180]. The 720° threshold and the ±180
 * constants are shared by the detection helpers and ResolveChartAxisLimits.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Presentation-only phase normalization before any WPF <see cref="OxyPlot.Series.LineSeries.Points"/> assignment.
/// </summary>
public static class PhaseDisplayNormalizer
{
    /// <summary>
    /// HadUnwrappedInput describes the values before anchoring. NormalizationApplied also covers a
    /// runaway spread found after anchoring, and DiagnosticMessage is set only when
    /// NormalizationApplied is true.
    /// </summary>
    public sealed record NormalizeResult(
        double[] ChartDegrees,
        bool HadUnwrappedInput,
        bool NormalizationApplied,
        string? DiagnosticMessage);

    /// <summary>
    /// Both modes end wrapped to ±180; ZeroReference first shifts the series by its in-band median.
    /// </summary>
    public enum PhaseDisplayMode
    {
        Wrapped,
        ZeroReference
    }

    public const double UnwrappedDisplayThresholdDeg = 720.0;
    public const double ChartAxisMinDeg = -180.0;
    public const double ChartAxisMaxDeg = 180.0;
    public const string NormalizedDiagnosticMessage =
        "Phase display normalized: unwrapped values were converted to ±180°.";

    public static NormalizeResult NormalizeForChart(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> phaseDeg,
        PhaseDisplayMode mode,
        (double LowUc, double HighUc)? anchorBand = null,
        bool zeroAnchorAlreadyApplied = false)
    {
        // Empty or mismatched input returns an empty series, no flags and no message.
        if (phaseDeg.Count == 0 || freqHz.Count != phaseDeg.Count)
            return new NormalizeResult(Array.Empty<double>(), false, false, null);

        var work = new double[phaseDeg.Count];
        bool hadUnwrapped = false;
        for (var i = 0; i < phaseDeg.Count; i++)
        {
            var v = phaseDeg[i];
            if (!double.IsFinite(v))
            {
                work[i] = double.NaN;
                continue;
            }

            // The unwrapped flag comes from the raw values, before any anchoring shift.
            if (Math.Abs(v) > UnwrappedDisplayThresholdDeg)
                hadUnwrapped = true;

            work[i] = v;
        }

        if (mode == PhaseDisplayMode.ZeroReference && !zeroAnchorAlreadyApplied)
        {
            // The band defaults to 250–8000 Hz, inclusive at both ends. If the band holds no
            // finite value the median is NaN and the series is left unshifted.
            var band = anchorBand ?? (250, 8000);
            var anchorMedian = ComputeMedianInBand(freqHz, work, band.LowUc, band.HighUc);
            if (double.IsFinite(anchorMedian))
            {
                for (var i = 0; i < work.Length; i++)
                {
                    if (double.IsFinite(work[i]))
                        work[i] -= anchorMedian;
                }
            }
        }

        // Runaway range is checked after zero-reference anchoring and before wrapping to ±180.
        var runaway = HasRunawayRange(work);
        // Wrapping runs in every mode, whether or not a flag was raised, so the returned data
        // always lies within the chart axis.
        for (var i = 0; i < work.Length; i++)
        {
            if (double.IsFinite(work[i]))
                work[i] = WrapTo180Degrees(work[i]);
        }

        // Example: a series running from -100° to 800° is flagged twice, once because 800 exceeds
        // 720 and once for its 900° spread, and 800 wraps to 80.
        var normalizationApplied = hadUnwrapped || runaway;
        var message = normalizationApplied ? NormalizedDiagnosticMessage : null;
        return new NormalizeResult(work, hadUnwrapped, normalizationApplied, message);
    }

    /// <summary>Wraps a finite phase value into (-180, +180].</summary>
    public static double WrapTo180Degrees(double degrees)
    {
        // Whole turns are added or subtracted, so the angle is kept: 540 ends at 180, and -180
        // also becomes 180 because the lower bound is excluded.
        if (!double.IsFinite(degrees))
            return double.NaN;

        var wrapped = degrees;
        while (wrapped > ChartAxisMaxDeg)
            wrapped -= 360.0;
        while (wrapped <= ChartAxisMinDeg)
            wrapped += 360.0;
        return wrapped;
    }

    /// <summary>
    /// Public form of the raw-value check in NormalizeForChart, with an adjustable threshold. The
    /// comparison is strict, so exactly 720 is not flagged.
    /// </summary>
    public static bool DetectsUnwrappedDisplayInput(IReadOnlyList<double> phaseDeg, double thresholdDeg = UnwrappedDisplayThresholdDeg)
    {
        for (var i = 0; i < phaseDeg.Count; i++)
        {
            var v = phaseDeg[i];
            if (double.IsFinite(v) && Math.Abs(v) > thresholdDeg)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Stricter than the private runaway check: it is also true when either extreme alone exceeds
    /// 720°, and false when no value is finite.
    /// </summary>
    public static bool DetectsRunawayAxisRange(IReadOnlyList<double> phaseDeg)
    {
        if (!TryMinMaxFinite(phaseDeg, out var min, out var max))
            return false;

        return (max - min) > UnwrappedDisplayThresholdDeg ||
               Math.Abs(min) > UnwrappedDisplayThresholdDeg ||
               Math.Abs(max) > UnwrappedDisplayThresholdDeg;
    }

    /// <summary>
    /// An unrestricted axis is signalled by NaN for both limits instead of numbers.
    /// </summary>
    public static (double ChartYMin, double ChartYMax) ResolveChartAxisLimits(bool allowUnwrappedAxis)
    {
        if (!allowUnwrappedAxis)
            return (ChartAxisMinDeg, ChartAxisMaxDeg);
        return (double.NaN, double.NaN);
    }

    internal static double ComputeMedianInBand(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> phaseDeg,
        double bandLowHz,
        double bandHighHz)
    {
        // Only pairs whose frequency and phase are both finite, with the frequency inside the
        // inclusive band, are collected; the shorter list bounds the scan.
        var values = new List<double>();
        for (var i = 0; i < phaseDeg.Count && i < freqHz.Count; i++)
        {
            var hz = freqHz[i];
            var v = phaseDeg[i];
            if (!double.IsFinite(hz) || !double.IsFinite(v))
                continue;
            if (hz < bandLowHz || hz > bandHighHz)
                continue;
            values.Add(v);
        }

        if (values.Count == 0)
            return double.NaN;

        // An odd count takes the middle value, and an even count averages the two middle ones, so
        // 10, 20, 40, 100 gives 30.
        values.Sort();
        if (values.Count % 2 == 1)
            return values[values.Count / 2];

        return (values[values.Count / 2 - 1] + values[values.Count / 2]) * 0.5;
    }

    /// <summary>
    /// Judges only the spread, not the absolute level, so a series sitting near 1000° with little
    /// spread is not runaway.
    /// </summary>
    private static bool HasRunawayRange(IReadOnlyList<double> phaseDeg)
    {
        if (!TryMinMaxFinite(phaseDeg, out var min, out var max))
            return false;
        return (max - min) > UnwrappedDisplayThresholdDeg;
    }

    /// <summary>
    /// Starting from opposite infinities lets the first finite value set both bounds. All-NaN input
    /// leaves them infinite, and the method returns false.
    /// </summary>
    private static bool TryMinMaxFinite(IReadOnlyList<double> phaseDeg, out double min, out double max)
    {
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        for (var i = 0; i < phaseDeg.Count; i++)
        {
            var v = phaseDeg[i];
            if (!double.IsFinite(v))
                continue;
            if (v < min) min = v;
            if (v > max) max = v;
        }

        return double.IsFinite(min) && double.IsFinite(max);
    }
}
