/*
 * Converts a cable sweep result into the parts of a named compare snapshot: capture arrays, a mode
 * label, a default name, delay and correlation. Cable snapshots are recognised by a fixed prefix
 * on their measurement mode. The same prefix test is used to detect a single snapshot and to count
 * existing ones, and that count drives the default name. Capture data is accepted only when the
 * magnitude arrays are non-empty and of equal length.
 */
namespace MineLix.Services.CableTest;

using System;
using System.Linq;
using MineLix.Models;

/// <summary>
/// Save Cable Test as named snapshot — import capture into Compare.
/// </summary>
public static class CableTestSnapshotCaptureHelper
{
    /// <summary>Measurement mode prefix for cable-derived compare snapshots (separate from Measure / Compare Import).</summary>
    public const string MeasurementModePrefix = "Cable ·";

    /// <summary>
    /// The prefix match is ordinal, so it is case- and culture-sensitive, and null or blank modes
    /// never match.
    /// </summary>
    public static bool IsCableTransferSnapshot(MeasurementSnapshot? payload)
    {
        return payload != null
            && !string.IsNullOrWhiteSpace(payload.MeasurementMode)
            && payload.MeasurementMode.StartsWith(MeasurementModePrefix, StringComparison.Ordinal);
    }

    public static bool IsCableTransferSnapshot(string? measurementMode)
    {
        return !string.IsNullOrWhiteSpace(measurementMode)
            && measurementMode.StartsWith(MeasurementModePrefix, StringComparison.Ordinal);
    }

    public static bool HasCaptureData(CableSweepTestResult? result)
    {
        return TryGetCaptureArrays(result, out _, out _, out _, out _);
    }

    /// <summary>
    /// On failure, the magnitude outputs are empty arrays and the phase outputs are null. Phase is
    /// returned only when it has the same length as the frequency array.
    /// </summary>
    public static bool TryGetCaptureArrays(
        CableSweepTestResult? result,
        out double[] magnitudeFreqHz,
        out double[] magnitudeDb,
        out double[]? phaseFreqHz,
        out double[]? phaseDeg)
    {
        magnitudeFreqHz = Array.Empty<double>();
        magnitudeDb = Array.Empty<double>();
        phaseFreqHz = null;
        phaseDeg = null;

        var freq = result?.ResponseFrequencyHz;
        var mag = result?.ResponseMagnitudeDb;
        if (freq == null || freq.Length == 0
            || mag == null || mag.Length == 0
            || freq.Length != mag.Length)
        {
            return false;
        }

        magnitudeFreqHz = freq;
        magnitudeDb = mag;

        // result cannot be null here, because a non-null freq could only come from a non-null
        // result.
        var phase = result!.ResponsePhaseDeg;
        if (phase != null && phase.Length > 0 && phase.Length == freq.Length)
        {
            // Phase reuses the magnitude frequency array itself, so both outputs refer to the same
            // array.
            phaseFreqHz = freq;
            phaseDeg = phase;
        }

        return true;
    }

    public static string BuildMeasurementModeLabel(CableSweepTestResult result)
    {
        return $"{MeasurementModePrefix} {CableTestDisplayHelper.ModeLabel(result.Mode)} · {CableTestDisplayHelper.OverallText(result.Result)}";
    }

    /// <summary>
    /// The number is one more than the existing count: with 2 cable snapshots the name is "Cable
    /// 3".
    /// </summary>
    public static string DefaultSnapshotName(int existingCableSnapshotCount)
    {
        return $"Cable {existingCableSnapshotCount + 1}";
    }

    public static int CountCableSnapshots(
        System.Collections.Generic.IEnumerable<string?> measurementModes)
    {
        return measurementModes.Count(m =>
            !string.IsNullOrWhiteSpace(m)
            && m.StartsWith(MeasurementModePrefix, StringComparison.Ordinal));
    }

    public static double? ResolveDelayMs(CableSweepTestResult result)
    {
        // RawDelayMs is preferred, DelayMs is the fallback, and null means neither value is
        // finite.
        if (double.IsFinite(result.RawDelayMs))
            return result.RawDelayMs;
        if (double.IsFinite(result.DelayMs))
            return result.DelayMs;
        return null;
    }

    public static double? ResolveCorrelation(CableSweepTestResult result)
    {
        if (!double.IsFinite(result.Correlation))
            return null;
        return result.Correlation;
    }

    public static string BuildPolarityLine(CableSweepTestResult result)
    {
        return CableTestDisplayHelper.FormatPhasePrimary(result);
    }
}
