/*
 * Decides whether a label needs a new string by rounding the value to the given decimals and
 * comparing it with the caller-held lastRounded. cachedText is reformatted only when that rounded
 * value changes, and the method returns true only when the text changed.
 */
using System;
using System.Globalization;

namespace MineLix.Services.Ui;

/// <summary>Updates a display string only when the rounded value changes.</summary>
public static class RoundedDisplayLabelCache
{
    public static bool TryUpdate(
        ref string cachedText,
        ref double? lastRounded,
        double value,
        int decimals,
        string format,
        IFormatProvider? formatProvider,
        out string text)
    {
        if (!double.IsFinite(value))
        {
            // A non-finite value shows a dash, and the label-update counter ticks only the first
            // time.
            if (cachedText == "—")
            {
                text = "—";
                return false;
            }

            cachedText = "—";
            lastRounded = null;
            UiPerformanceCounters.RecordLabelStringUpdate();
            text = "—";
            return true;
        }

        var factor = Math.Pow(10d, decimals);
        var rounded = Math.Round(value * factor) / factor;
        // With decimals 1, 3.14 and then 3.12 both round to 3.1, so the second call returns the
        // cached text and false.
        if (lastRounded is { } prior && Math.Abs(prior - rounded) < 1e-15 && cachedText != null)
        {
            text = cachedText;
            return false;
        }

        lastRounded = rounded;
        // The unrounded value is formatted, so the format string alone decides which digits are
        // shown.
        cachedText = string.Format(formatProvider ?? CultureInfo.InvariantCulture, format, value);
        UiPerformanceCounters.RecordLabelStringUpdate();
        text = cachedText;
        return true;
    }
}
