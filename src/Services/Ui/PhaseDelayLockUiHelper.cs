/*
 * Builds the status text for the Phase Align hardware-delay lock: the measured-delay line, the
 * manual-delay input round trip, and the trust label. Manual delay text is formatted and parsed
 * with the invariant culture so that a value written into the input box parses back the same way.
 * A manual delay only counts as configured when the mode is Manual and the input parses to a
 * finite number.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Phase Align hardware-delay (PD) lock UI formatting (pure, testable).</summary>
public static class PhaseDelayLockUiHelper
{
    /// <summary>Locked status line prefix when manual PD is active.</summary>
    public const string ManualDelayLockedPrefix = "Manual Delay Locked:";

    public static string FormatMeasuredDelayLine(double? totalMeasuredDelayMs)
    {
        // A missing or non-finite measurement shows a dash instead of a number.
        if (totalMeasuredDelayMs is not { } value || !double.IsFinite(value))
            return "Measured Delay: —";

        // Shows up to two decimals, so 3.456 ms is shown as 3.46 ms and 3.0 ms as 3 ms.
        return $"Measured Delay: {value:0.##} ms";
    }

    public static string FormatManualDelayInput(double delayMs)
        => delayMs.ToString("0.##", CultureInfo.InvariantCulture);

    public static bool TryParseManualDelayMs(string? input, out double delayMs)
    {
        delayMs = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Whitespace is trimmed before parsing, and Infinity or NaN text is rejected even though
        // the float parser accepts it.
        return double.TryParse(
                   input.Trim(),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out delayMs)
               && double.IsFinite(delayMs);
    }

    public static bool IsManualDelayConfigured(
        DelayLockMode mode,
        string? manualDelayInput)
        => mode == DelayLockMode.Manual && TryParseManualDelayMs(manualDelayInput, out _);

    public static string FormatDelayTrustLabel(
        DelayLockMode mode,
        bool smartDelayLockActive,
        bool manualDelayConfigured,
        PhaseRegionTrustResult? trust)
    {
        // The checks are ordered: an active smart lock wins, then a configured manual delay, and
        // only then the measured region trust.
        if (mode == DelayLockMode.SmartAuto && smartDelayLockActive)
            return "SMART LOCK";

        if (mode == DelayLockMode.Manual && manualDelayConfigured)
            return "TRUSTED";

        return trust is not null
               && (trust.CanExportFir
                   || trust.Quality == PhaseRegionQuality.Excellent
                   || trust.Quality == PhaseRegionQuality.Good)
            ? "TRUSTED"
            : "UNTRUSTED";
    }

    public static string FormatManualDelayLockedLine(double manualDelayMs)
        => $"{ManualDelayLockedPrefix} {manualDelayMs:0.##} ms";

    public static string ResolveDefaultManualDelayInput(
        string? currentInput,
        double? totalMeasuredDelayMs,
        DelayLockMode mode)
    {
        // Text the user has already entered is never overwritten; the measured value is only used
        // to prefill an empty box in Manual mode.
        if (!string.IsNullOrWhiteSpace(currentInput))
            return currentInput;

        if (mode != DelayLockMode.Manual)
            return currentInput!;

        if (totalMeasuredDelayMs is not { } measured || !double.IsFinite(measured))
            return currentInput!;

        return FormatManualDelayInput(measured);
    }

    public static double? ResolveMeasuredDelayMs(SweepMeasurementResult? result)
    {
        if (result is null)
            return null;

        var measured = result.TotalMeasuredDelayMs;
        return double.IsFinite(measured) ? measured : null;
    }
}
