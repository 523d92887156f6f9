/*
 * Formats Delay Finder panel values and a one-line status from DelayFinderState, using fixed
 * placeholder text for missing, non-finite or not-yet-inserted values.
 */
using System;
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Read-only formatting for the Delay Finder panel. Does not run measurement or DSP.</summary>
public static class DelayFinderDisplayHelper
{
    public const string NotInserted = "Not inserted";
    public const string PendingInsert = "Pending insert";
    public const string MissingValue = "—";

    /// <summary>
    /// Reuses the shared validity rule, so a negative or non-finite delay shows the dash, while 3.5
    /// becomes "3.50 ms".
    /// </summary>
    public static string FormatMeasuredDelay(double measuredDelayMs)
    {
        if (!DelayDistanceDisplayHelper.IsValidDelayValue(measuredDelayMs))
        {
            return MissingValue;
        }

        return measuredDelayMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms";
    }

    public static string FormatCurrentDelaySetting(bool isDelayInserted, double currentDelaySettingMs)
    {
        if (!isDelayInserted || !double.IsFinite(currentDelaySettingMs))
        {
            return NotInserted;
        }

        // The "0.##" format drops trailing zeros: 4 gives "4 ms" and 3.456 gives "3.46 ms".
        // Negative settings are not rejected.
        return currentDelaySettingMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>
    /// A delta that is not yet inserted and a non-finite delta both read "Pending insert"; a finite
    /// delta such as -1.25 formats as "-1.25 ms".
    /// </summary>
    public static string FormatDeltaDelay(bool isDelayInserted, double deltaDelayMs)
    {
        if (!isDelayInserted)
        {
            return PendingInsert;
        }

        if (!double.IsFinite(deltaDelayMs))
        {
            return PendingInsert;
        }

        return deltaDelayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
    }

    public static string FormatCorrelation(double correlation)
    {
        if (!double.IsFinite(correlation))
        {
            return MissingValue;
        }

        return correlation.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Compact single-line status for the Delay Finder panel.</summary>
    public static string FormatDelayFinderStatusLine(DelayFinderState state)
    {
        // An inserted finite setting takes priority over measurement and trust state; numbers
        // interpolated in this method use the current culture.
        if (state.IsDelayInserted && double.IsFinite(state.CurrentDelaySettingMs))
        {
            // Either the technician force-lab source or ManualLab trust selects the helper-built
            // lab wording.
            if (state.InsertSource == DelayInsertSource.TechnicianForceLab
                || state.InsertedTrust == Models.MeasuredDelayLockTrust.ManualLab)
            {
                return TechnicianForceLabInsertHelper.BuildDelayFinderStatusLine(state.CurrentDelaySettingMs)
                       + " · Next: Fine Phase";
            }

            return $"Delay inserted: {state.CurrentDelaySettingMs:0.##} ms · Next: Fine Phase";
        }

        if (!state.HasMeasurement)
        {
            return "Find Delay after a valid measurement.";
        }

        if (!state.IsDelayCandidateTrusted)
        {
            // A blank reject reason falls back to the generic untrusted notice.
            return string.IsNullOrWhiteSpace(state.RejectReason)
                ? TechnicianForceLabInsertHelper.FormatUntrustedNoticeText()
                : state.RejectReason!;
        }

        return $"Measured delay: {state.MeasuredDelayMs:0.##} ms · Insert to compensate phase.";
    }

    /// <summary>
    /// Case-insensitive substring check for NaN or Infinity text; blank input returns false.
    /// </summary>
    public static bool ContainsNonFiniteUiToken(string text) =>
        !string.IsNullOrWhiteSpace(text)
        && (text.Contains("NaN", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Infinity", StringComparison.OrdinalIgnoreCase));
}
