/*
 * Turns a measured delay, an optional inserted delay credit and two warning flags into display
 * strings for a delay/distance panel and its overlay. BuildPanel collects the warnings and uses
 * ShouldDisplayMeasuredDelay and SourcesDiffer to decide which rows appear. It then formats values
 * through FormatDelayValue and FormatDistanceValue, and the latter hands the unit conversion to
 * DelayFinderAcoustics. BuildInvalidPanel returns a fixed placeholder panel instead. Every number
 * here is formatted with two decimals in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>UI-only formatting for measured delay, equivalent air distance, and insert credit. No measurement math.</summary>
public static class DelayDistanceDisplayHelper
{
    /// <summary>Tolerance when deciding whether measured and inserted delays differ enough to show an inserted row.</summary>
    public const double SourceMismatchToleranceMs = 0.05;

    /// <summary>Source label when displaying measured delay only.</summary>
    public const string MeasuredSourceLabel = "Measured";
    /// <summary>Source label for inserted delay credit.</summary>
    public const string InsertedSourceLabel = "Inserted";
    /// <summary>Source label for manual lab inserted credit.</summary>
    public const string ManualLabSourceLabel = "ManualLab";

    public const string InternalRefLatencyWarning =
        "Internal REF is quick mode. Delay may include device/buffer latency unless baseline calibrated.";

    public const string SeparateEndpointsWarning =
        "Wave input/output are separate endpoints; delay is not pure acoustic distance without baseline calibration.";

    /// <summary>
    /// True only when both ids are non-blank and differ ignoring case, so a missing id never counts
    /// as separate; "In1" and "in1" are the same endpoint.
    /// </summary>
    public static bool AreSeparateWaveEndpoints(string inputDeviceId, string outputDeviceId) =>
        !string.IsNullOrWhiteSpace(inputDeviceId)
        && !string.IsNullOrWhiteSpace(outputDeviceId)
        && !string.Equals(inputDeviceId, outputDeviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero counts as valid, while NaN, infinities and negatives do not.
    /// </summary>
    public static bool IsValidDelayValue(double delayMs) =>
        double.IsFinite(delayMs) && delayMs >= 0;

    /// <summary>
    /// Stricter than IsValidDelayValue: an inserted delay of exactly 0 is treated as no insert
    /// credit.
    /// </summary>
    public static bool HasPositiveInsertedDelay(double delayMs) =>
        double.IsFinite(delayMs) && delayMs > 0;

    /// <summary>
    /// Both the flag and a valid value are required; a valid number with HasMeasuredDelay false
    /// still displays as "--".
    /// </summary>
    public static bool ShouldDisplayMeasuredDelay(Input input) =>
        input.HasMeasuredDelay && IsValidDelayValue(input.MeasuredDelayMs);

    public static bool HasFiniteDelay(double delayMs) => IsValidDelayValue(delayMs);

    public static bool SourcesDiffer(Input input)
    {
        // There is no comparison without a displayable measured value and a positive finite
        // insert, so a null, zero or NaN insert never opens the inserted section.
        if (!ShouldDisplayMeasuredDelay(input) || input.InsertedDelayMs is not { } inserted
            || !HasPositiveInsertedDelay(inserted))
        {
            return false;
        }

        // Strict comparison: measured 10.00 vs inserted 10.04 differ by 0.04 and stay hidden,
        // while 10.00 vs 10.20 differ by 0.20 and show the inserted row.
        return Math.Abs(input.MeasuredDelayMs - inserted) > SourceMismatchToleranceMs;
    }

    public static string FormatDelayValue(double delayMs, bool hasMeasuredDelay)
    {
        if (!hasMeasuredDelay || !IsValidDelayValue(delayMs))
        {
            return "--";
        }

        // Invariant culture keeps the decimal point fixed, so 3.456 becomes "3.46 ms" in any
        // locale.
        return delayMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms";
    }

    public static string FormatDistanceValue(double delayMs, bool hasMeasuredDelay)
    {
        if (!hasMeasuredDelay || !IsValidDelayValue(delayMs))
        {
            return "--";
        }

        // Both units come from DelayFinderAcoustics; this method only formats them, as "X.XX m /
        // Y.YY ft".
        var meters = DelayFinderAcoustics.EquivalentAirDistanceMetersFromTotalDelayMs(delayMs);
        var feet = DelayFinderAcoustics.EquivalentAirDistanceFeetFromTotalDelayMs(delayMs);
        return meters.ToString("0.00", CultureInfo.InvariantCulture) + " m / "
               + feet.ToString("0.00", CultureInfo.InvariantCulture) + " ft";
    }

    /// <summary>
    /// Every trust value other than ManualLab maps to the generic Inserted label.
    /// </summary>
    public static string ResolveInsertedSourceLabel(MeasuredDelayLockTrust insertedTrust) =>
        insertedTrust == MeasuredDelayLockTrust.ManualLab
            ? ManualLabSourceLabel
            : InsertedSourceLabel;

    public static PanelModel BuildInvalidPanel()
    {
        // Primary values show "--", the inserted section is hidden with empty texts and null
        // overlay lines, and no warnings are attached.
        return new PanelModel(
            PrimaryDelayText: "--",
            PrimaryDelaySourceLabel: MeasuredSourceLabel,
            PrimaryDistanceText: "--",
            PrimaryDistanceSourceLabel: MeasuredSourceLabel,
            ShowInsertedSection: false,
            InsertedDelayText: string.Empty,
            InsertedDelaySourceLabel: InsertedSourceLabel,
            InsertedDistanceText: string.Empty,
            InsertedDistanceSourceLabel: InsertedSourceLabel,
            OverlayMeasuredDelayLine: "Delay: — (invalid/untrusted)",
            OverlayDistanceLine: "Distance: — (invalid/untrusted)",
            OverlayInsertedDelayLine: null,
            OverlayInsertedDistanceLine: null,
            WarningLines: Array.Empty<string>());
    }

    public static PanelModel BuildPanel(Input input)
    {
        var warnings = BuildWarningLines(input);
        var hasMeasured = ShouldDisplayMeasuredDelay(input);
        var sourcesDiffer = SourcesDiffer(input);
        var insertedSource = ResolveInsertedSourceLabel(input.InsertedTrust);
        // The NaN fallback is read only when sourcesDiffer is true, which already requires a
        // non-null positive insert.
        var inserted = input.InsertedDelayMs ?? double.NaN;

        var primaryDelayText = FormatDelayValue(input.MeasuredDelayMs, hasMeasured);
        var measuredDistanceText = FormatDistanceValue(input.MeasuredDelayMs, hasMeasured);
        // Overlay lines stay empty rather than "--" when the measured delay is not displayable.
        var overlayMeasured = hasMeasured ? $"Delay: {primaryDelayText} ({MeasuredSourceLabel})" : string.Empty;
        var overlayDistance = hasMeasured ? "Distance (Measured): " + measuredDistanceText : string.Empty;

        string? insertedDelayText = null;
        string? insertedDistanceText = null;
        var overlayInsertedDelay = string.Empty;
        var overlayInsertedDistance = string.Empty;

        // Inserted values pass true so only their own validity gates them; when sources match, the
        // inserted overlay lines stay null and the panel inserted texts stay empty.
        if (sourcesDiffer)
        {
            overlayInsertedDelay = FormatDelayValue(inserted, true);
            overlayInsertedDistance = FormatDistanceValue(inserted, true);
            insertedDelayText = $"Inserted Delay: {overlayInsertedDelay} ({insertedSource})";
            insertedDistanceText = "Distance from " + insertedSource + ": " + overlayInsertedDistance;
        }

        // Panel inserted texts get the bare formatted values, while the overlay inserted lines get
        // the labelled sentences built above.
        return new PanelModel(
            PrimaryDelayText: primaryDelayText,
            PrimaryDelaySourceLabel: MeasuredSourceLabel,
            PrimaryDistanceText: measuredDistanceText,
            PrimaryDistanceSourceLabel: MeasuredSourceLabel,
            ShowInsertedSection: sourcesDiffer,
            InsertedDelayText: overlayInsertedDelay,
            InsertedDelaySourceLabel: insertedSource,
            InsertedDistanceText: overlayInsertedDistance,
            InsertedDistanceSourceLabel: insertedSource,
            OverlayMeasuredDelayLine: overlayMeasured,
            OverlayDistanceLine: overlayDistance,
            OverlayInsertedDelayLine: insertedDelayText,
            OverlayInsertedDistanceLine: insertedDistanceText,
            WarningLines: warnings);
    }

    public static IReadOnlyList<string> BuildWarningLines(Input input)
    {
        // Holds at most two warnings, internal REF first and then separate endpoints, in a new
        // list on each call.
        var lines = new List<string>(2);
        if (input.IsInternalLoopbackRef)
        {
            lines.Add(InternalRefLatencyWarning);
        }

        if (input.IsSeparateWaveEndpoints)
        {
            lines.Add(SeparateEndpointsWarning);
        }

        return lines;
    }

    /// <summary>
    /// An empty list yields an empty string; otherwise warnings are joined with the platform
    /// newline.
    /// </summary>
    public static string FormatWarningBlock(IReadOnlyList<string> warningLines) =>
        warningLines.Count == 0 ? string.Empty : string.Join(Environment.NewLine, warningLines);

    /// <summary>
    /// HasMeasuredDelay defaults to false, so callers must set it for the measured delay and
    /// distance to show.
    /// </summary>
    public sealed record Input(
        double MeasuredDelayMs,
        double? InsertedDelayMs,
        MeasuredDelayLockTrust InsertedTrust,
        bool IsInternalLoopbackRef,
        bool IsSeparateWaveEndpoints,
        bool HasMeasuredDelay = false);

    public sealed record PanelModel(
        string PrimaryDelayText,
        string PrimaryDelaySourceLabel,
        string PrimaryDistanceText,
        string PrimaryDistanceSourceLabel,
        bool ShowInsertedSection,
        string InsertedDelayText,
        string InsertedDelaySourceLabel,
        string InsertedDistanceText,
        string InsertedDistanceSourceLabel,
        string OverlayMeasuredDelayLine,
        string OverlayDistanceLine,
        string? OverlayInsertedDelayLine,
        string? OverlayInsertedDistanceLine,
        IReadOnlyList<string> WarningLines);
}
