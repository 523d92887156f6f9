/*
 * Formats dB levels as invariant-culture text with one decimal, returning a dash for values that
 * are not finite or fall outside a display range for their unit. With a unit string, one
 * containing dBFS uses −120 to 0, one containing SPL uses −20 to 180, and any other unit is
 * checked only for finiteness. The value-only method takes a flag instead, so it always applies
 * one of the two ranges. Each finite value rejected by a range is written to a diagnostic log
 * before the dash is returned.
 */
using System.Globalization;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>Format TOP/RMS in dashboard — invariant "-12.3 dBFS" or "90.6 dB SPL".</summary>
public static class AudioLevelDisplayFormatHelper
{
    /// <summary>
    /// Bounds are inclusive; e.g. -125.0 or +3.0 dBFS show as a dash, while 0.0 dBFS is shown.
    /// </summary>
    public const double DbfsDisplayMinDb = -120.0;
    public const double DbfsDisplayMaxDb = 0.0;
    public const double SplDisplayMinDb = -20.0;
    public const double SplDisplayMaxDb = 180.0;

    public static string FormatDb(double value, string unit, bool calibrated = false)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }

        // dBFS is tested first, so a unit containing both dBFS and SPL uses the dBFS range;
        // matching is a case-insensitive substring search.
        if (IsDbfsUnit(unit))
        {
            if (!IsValidDbfsForDisplay(value))
            {
                DiagnosticLog.MicCal(
                    "invalidDisplayValue value=" + value.ToString("0.0", CultureInfo.InvariantCulture) +
                    " unit=" + unit);

                return "—";
            }
        }
        else if (IsSplUnit(unit) && !IsValidSplForDisplay(value))
        {
            DiagnosticLog.Spl(
                $"invalidDisplayValue value={value.ToString("0.0", CultureInfo.InvariantCulture)} calibrated={calibrated}");

            return "—";
        }

        // E.g. -12.345 with unit "dBFS" becomes "-12.3 dBFS", with a period separator in any
        // culture.
        return string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1}", value, unit);
    }

    /// <summary>Numeric only (no unit) — artifact list, cards with separate unit label.</summary>
    public static string FormatDbValueOnly(double value, bool isDbfs = true)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }

        // The flag picks the range; false means SPL, so unlike FormatDb no input skips the range
        // check.
        if (isDbfs)
        {
            if (!IsValidDbfsForDisplay(value))
            {
                DiagnosticLog.MicCal(
                    "invalidDisplayValue value=" + value.ToString("0.0", CultureInfo.InvariantCulture));

                return "—";
            }
        }
        else if (!IsValidSplForDisplay(value))
        {
            DiagnosticLog.Spl("invalidDisplayValue value=" + value.ToString("0.0", CultureInfo.InvariantCulture));

            return "—";
        }

        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static bool IsValidDbfsForDisplay(double dbfs) =>
        double.IsFinite(dbfs) && dbfs >= DbfsDisplayMinDb && dbfs <= DbfsDisplayMaxDb;

    public static bool IsValidSplForDisplay(double spl) =>
        double.IsFinite(spl) && spl >= SplDisplayMinDb && spl <= SplDisplayMaxDb;

    private static bool IsDbfsUnit(string unit) =>
        unit.Contains("dBFS", StringComparison.OrdinalIgnoreCase);

    private static bool IsSplUnit(string unit) =>
        unit.Contains("SPL", StringComparison.OrdinalIgnoreCase);
}
