/*
 * Pins the horizontal logarithmic frequency axis of an OxyPlot chart to a range, by default the
 * fixed span from AudioMeasurementDisplayFrequencyPolicy, and turns off pan and zoom on it. The
 * Ensure methods find that axis in a PlotModel and pass it to ApplyRange, which writes only the
 * properties that differ and returns whether anything changed. When something changed, a throttled
 * log call writes two diagnostic lines, using static fields shared by every caller to drop repeats
 * of the same mode and range within 500 ms.
 */
using OxyPlot;
using OxyPlot.Axes;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// Forces the Audio frequency response chart X axis to [31.5 Hz, 20 kHz] and locks it against
/// user zoom / pan.
/// </summary>
public static class AudioChartAxisRangeHelper
{
    /// <summary>
    /// Both bounds come from the display policy constants, so the chart lock and the policy's point
    /// filtering share one source.
    /// </summary>
    public const double FixedMinHz = AudioMeasurementDisplayFrequencyPolicy.MinimumDisplayFrequencyHz;
    public const double FixedMaxHz = AudioMeasurementDisplayFrequencyPolicy.MaximumDisplayFrequencyHz;

    private static long _lastLockLogTicks;
    private static string? _lastLockLogKey;

    public static OxyPlot.Axes.LogarithmicAxis? TryGetFrequencyAxis(PlotModel? model)
    {
        if (model == null)
        {
            return null;
        }

        // Takes the first horizontal logarithmic axis; a chart with a linear X axis gives null,
        // and the Ensure methods then return false without touching it.
        return model.Axes.OfType<OxyPlot.Axes.LogarithmicAxis>()
            .FirstOrDefault(a => a.IsHorizontal());
    }

    /// <summary>Primary entry — always locks to the fixed [31.5, 20000] Hz view.</summary>
    public static bool EnsureFixedFrequencyAxisRange(PlotModel? model, string logMode = "General")
    {
        if (model == null)
        {
            return false;
        }

        var axis = TryGetFrequencyAxis(model);
        if (axis == null)
        {
            return false;
        }

        return ApplyFixedRange(axis, logMode);
    }

    /// <summary>
    /// Locks the frequency axis to <paramref name="minHz"/> → <paramref name="maxHz"/>; an invalid range
    /// falls back to the fixed 31.5 → 20 kHz view.
    /// </summary>
    public static bool EnsureFrequencyAxisRange(PlotModel? model, double minHz, double maxHz, string logMode = "General")
    {
        if (model == null)
        {
            return false;
        }

        var axis = TryGetFrequencyAxis(model);
        if (axis == null)
        {
            return false;
        }

        return ApplyRange(axis, minHz, maxHz, logMode);
    }

    public static bool ApplyFixedRange(OxyPlot.Axes.LogarithmicAxis axis, string logMode = "General")
    {
        return ApplyRange(axis, FixedMinHz, FixedMaxHz, logMode);
    }

    public static bool ApplyRange(OxyPlot.Axes.LogarithmicAxis axis, double minHz, double maxHz, string logMode = "General")
    {
        // NaN, infinite, reversed or empty ranges fall back to the fixed span; e.g. min 20000 and
        // max 100 applies the fixed bounds.
        if (!double.IsFinite(minHz) || !double.IsFinite(maxHz) || maxHz <= minHz)
        {
            return ApplyFixedRange(axis, logMode);
        }

        var changed = false;
        // Writes happen only past a small tolerance, so calling again on an already locked axis
        // returns false and logs nothing.
        if (Math.Abs(axis.Minimum - minHz) > 1e-6)
        {
            axis.Minimum = minHz;
            changed = true;
        }

        if (Math.Abs(axis.Maximum - maxHz) > 1e-6)
        {
            axis.Maximum = maxHz;
            changed = true;
        }

        // Absolute bounds keep the view inside the range; the IsFinite test catches a NaN bound,
        // whose difference comparison would be false and leave it unset.
        if (!double.IsFinite(axis.AbsoluteMinimum) || Math.Abs(axis.AbsoluteMinimum - minHz) > 1e-6)
        {
            axis.AbsoluteMinimum = minHz;
            changed = true;
        }

        if (!double.IsFinite(axis.AbsoluteMaximum) || Math.Abs(axis.AbsoluteMaximum - maxHz) > 1e-6)
        {
            axis.AbsoluteMaximum = maxHz;
            changed = true;
        }

        // Padding is zeroed so the plotted span ends exactly at the bounds instead of being
        // widened.
        if (axis.MinimumPadding > 1e-9)
        {
            axis.MinimumPadding = 0;
            changed = true;
        }

        if (axis.MaximumPadding > 1e-9)
        {
            axis.MaximumPadding = 0;
            changed = true;
        }

        if (axis.IsPanEnabled)
        {
            axis.IsPanEnabled = false;
            changed = true;
        }

        if (axis.IsZoomEnabled)
        {
            axis.IsZoomEnabled = false;
            changed = true;
        }

        // If the span OxyPlot actually shows is not finite, or is off by more than 0.05 Hz at the
        // low end or 0.5 Hz at the high end, Zoom forces it back to the bounds.
        var actualMin = axis.ActualMinimum;
        var actualMax = axis.ActualMaximum;
        if (!double.IsFinite(actualMin) || !double.IsFinite(actualMax)
            || Math.Abs(actualMin - minHz) > 0.05 || Math.Abs(actualMax - maxHz) > 0.5)
        {
            axis.Zoom(minHz, maxHz);
            changed = true;
        }

        if (changed)
        {
            LogLockOnce(logMode, minHz, maxHz);
        }

        return changed;
    }

    private static void LogLockOnce(string logMode, double minHz = FixedMinHz, double maxHz = FixedMaxHz)
    {
        // The key joins mode and range, so a new mode or range logs at once, while an equal key
        // within 500 ms is skipped; e.g. two General locks at the same bounds 200 ms apart log
        // once.
        var key = $"{logMode}|{minHz}|{maxHz}";
        // TickCount64 counts milliseconds, so the 500 above is half a second.
        var now = Environment.TickCount64;
        if (string.Equals(_lastLockLogKey, key, StringComparison.Ordinal)
            && now - _lastLockLogTicks < 500)
        {
            return;
        }

        _lastLockLogKey = key;
        _lastLockLogTicks = now;
        ZenveTecDiag.Log($"[ChartAxis] ensure_fixed_x mode={logMode} min={minHz:0.##} max={maxHz:0.##}");
        ZenveTecDiag.Log($"[ChartAxis] lock_x_axis min={minHz:0.##} max={maxHz:0.##} pan=false zoom=false reason=AudioFixedFrequencyView");
    }
}
