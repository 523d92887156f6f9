/*
 * Decides when the sweep delay overlay card is shown, fills its text lines and status kinds, and
 * places it inside the plot area. ShouldShowOverlay gates the card, then either
 * BuildFromSweepResult (live result plus trust state) or BuildFromPersistedDelay (stored value
 * only) produces the DisplayModel. The delay and distance lines come from the same delay value and
 * are both left empty when it is not finite. ComputeDefaultPlacement picks an initial position,
 * and ClampPlacement keeps later positions inside the same bounds, which reserve space for the
 * left axis, the bottom axis and the corner controls.
 */
using System;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Data snapshot and placement rules for the delay overlay card.</summary>
public static class SweepDelayChartOverlayHelper
{
    public const string UnavailableText = "Delay unavailable";
    public const string TrustProvisional = "Delay provisional";
    public const string TrustLabTrusted = "Lab Trusted";

    public const double CornerControlsReserveWidth = 148.0;
    public const double CornerControlsReserveHeight = 40.0;
    public const double LeftAxisReserve = 48.0;
    public const double BottomAxisReserve = 28.0;

    public sealed record VisibilityInput(
        bool IsMeasuring,
        bool IsStandardRtaMode,
        bool IsOperatorMode,
        string SignalType,
        bool LastSweepValid);

    public sealed record BuildInput(
        SweepMeasurementResult Result,
        double OverlayCorrelation,
        string PolarityLine,
        OperatorStatusKind PolarityStatusKind,
        MeasuredDelayLockTrust MeasuredLockTrust,
        bool DelayCandidateTrusted);

    public sealed record DisplayModel(
        string MeasuredDelayLine,
        string DistanceLine,
        string PolarityLine,
        OperatorStatusKind PolarityStatusKind,
        SweepDelayOverlayPolarityAccentKind PolarityAccentKind,
        string CorrelationLine,
        string TrustLine,
        OperatorStatusKind TrustStatusKind,
        bool ShowTrustLine,
        string? InsertedDelayLine = null,
        string? InsertedDistanceLine = null,
        string WarningBlock = "");

    /// <summary>
    /// True only when no measurement is running, the signal type is "Sweep" in any letter case, the
    /// last sweep was valid, and either the standard RTA or the operator mode is active.
    /// </summary>
    public static bool ShouldShowOverlay(VisibilityInput input) =>
        !input.IsMeasuring
        && string.Equals(input.SignalType, "Sweep", StringComparison.OrdinalIgnoreCase)
        && input.LastSweepValid
        && (input.IsStandardRtaMode || input.IsOperatorMode);

    public static bool HasFiniteDelay(double delayMs) => double.IsFinite(delayMs);

    public static string FormatMeasuredDelayLine(double delayMs)
    {
        if (!HasFiniteDelay(delayMs))
            return string.Empty;
        // Formatting uses at most two decimals and the invariant culture, so 3.5 prints as "3.5"
        // and 4.0 prints as "4".
        return $"Measured Delay: {delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms";
    }

    public static string FormatDistanceLine(double delayMs)
    {
        if (!HasFiniteDelay(delayMs))
            return string.Empty;
        var m = DelayFinderAcoustics.EquivalentAirDistanceMetersFromTotalDelayMs(delayMs);
        var ft = DelayFinderAcoustics.EquivalentAirDistanceFeetFromTotalDelayMs(delayMs);
        return $"Distance: {m:0.##} m / {ft:0.##} ft";
    }

    public static string ResolveTrustStatusLine(
        MeasuredDelayLockTrust lockTrust,
        bool delayCandidateTrusted)
    {
        // Lock trust is checked before the candidate flag, so ManualLab or Trusted wins even when
        // the candidate is untrusted. A trusted candidate without a trusted lock yields an empty
        // line, which hides the trust line.
        if (lockTrust == MeasuredDelayLockTrust.ManualLab)
            return TrustLabTrusted;
        if (lockTrust == MeasuredDelayLockTrust.Trusted)
            return "Delay trusted";
        if (!delayCandidateTrusted)
            return TrustProvisional;
        return string.Empty;
    }

    /// <summary>
    /// Matching is on the exact strings that ResolveTrustStatusLine returns, so the empty line and
    /// any other text map to Unknown.
    /// </summary>
    public static OperatorStatusKind ResolveTrustStatusKind(string trustLine) =>
        trustLine switch
        {
            TrustLabTrusted => OperatorStatusKind.Ready,
            "Delay trusted" => OperatorStatusKind.Ready,
            TrustProvisional => OperatorStatusKind.Warning,
            _ => OperatorStatusKind.Unknown,
        };

    /// <summary>
    /// Builds the card from a sweep result. Callers gate on <see cref="ShouldShowOverlay"/> first.
    /// </summary>
    public static DisplayModel BuildFromSweepResult(BuildInput input)
    {
        var result = input.Result;
        var trustLine = ResolveTrustStatusLine(input.MeasuredLockTrust, input.DelayCandidateTrusted);
        // The polarity accent is fixed at Neutral here. The inserted-delay lines and the warning
        // block keep their defaults.
        return new DisplayModel(
            MeasuredDelayLine: FormatMeasuredDelayLine(result.TotalMeasuredDelayMs),
            DistanceLine: FormatDistanceLine(result.TotalMeasuredDelayMs),
            PolarityLine: input.PolarityLine,
            PolarityStatusKind: input.PolarityStatusKind,
            PolarityAccentKind: SweepDelayOverlayPolarityAccentKind.Neutral,
            CorrelationLine: AlignmentCorrelationSemantics.FormatCorrelationQualityLine(input.OverlayCorrelation),
            TrustLine: trustLine,
            TrustStatusKind: ResolveTrustStatusKind(trustLine),
            ShowTrustLine: !string.IsNullOrWhiteSpace(trustLine));
    }

    /// <summary>
    /// Builds a provisional card from a persisted delay value.
    /// </summary>
    public static DisplayModel BuildFromPersistedDelay(double delayMs)
    {
        // With no correlation or polarity data stored, this card always reads as provisional and
        // shows warning kinds for both polarity and trust.
        return new DisplayModel(
            MeasuredDelayLine: FormatMeasuredDelayLine(delayMs),
            DistanceLine: FormatDistanceLine(delayMs),
            PolarityLine: "Polarity Unknown",
            PolarityStatusKind: OperatorStatusKind.Warning,
            PolarityAccentKind: SweepDelayOverlayPolarityAccentKind.Neutral,
            CorrelationLine: "Correlation: —",
            TrustLine: TrustProvisional,
            TrustStatusKind: OperatorStatusKind.Warning,
            ShowTrustLine: true);
    }

    public static (double Left, double Top) ComputeDefaultPlacement(
        double plotWidth,
        double plotHeight,
        double overlayWidth,
        double overlayHeight,
        double? anchorScreenX)
    {
        // A plot smaller than 8 units in either dimension gets a fixed fallback just right of the
        // left axis and 8 units from the top.
        if (plotWidth < 8.0
            || plotHeight < 8.0)
        {
            return (LeftAxisReserve, 8.0);
        }

        var centeredLeft = (plotWidth - overlayWidth) * 0.5;
        var left = centeredLeft;
        // Sets the card's bottom edge above the reserves for the corner controls and the bottom
        // axis.
        var top = plotHeight - CornerControlsReserveHeight - BottomAxisReserve - overlayHeight;

        if (anchorScreenX is { } anchor && double.IsFinite(anchor))
        {
            // Only mild horizontal deference to the anchor X, never a vertical mover.
            var anchorLeft = anchor - overlayWidth * 0.5;
            // Blends 35% centred with 65% anchor-centred. For example, plot 800 and overlay 200
            // give a centred left of 300, and anchor 600 gives 500, so left is 105 + 325 = 430.
            left = (left * 0.35) + (anchorLeft * 0.65);
        }

        // Math.Max keeps the upper bound from dropping below the lower one, because Math.Clamp
        // throws when min exceeds max. On a narrow plot, left is pinned at 48.
        left = Math.Clamp(left, LeftAxisReserve, Math.Max(LeftAxisReserve, plotWidth - CornerControlsReserveWidth - overlayWidth));
        // The computed top already equals the upper bound, so this only changes it when the card
        // is too tall, which pins it at 8.
        top = Math.Clamp(top, 8.0, Math.Max(8.0, plotHeight - CornerControlsReserveHeight - BottomAxisReserve - overlayHeight));
        return (left, top);
    }

    public static (double Left, double Top) ClampPlacement(
        double plotWidth,
        double plotHeight,
        double overlayWidth,
        double overlayHeight,
        double left,
        double top)
    {
        // These bounds match those in ComputeDefaultPlacement, so positions set later stay within
        // the same area as the default.
        var maxLeft = Math.Max(LeftAxisReserve, plotWidth - CornerControlsReserveWidth - overlayWidth);
        var maxTop = Math.Max(8.0, plotHeight - CornerControlsReserveHeight - BottomAxisReserve - overlayHeight);
        return (
            Math.Clamp(left, LeftAxisReserve, maxLeft),
            Math.Clamp(top, 8.0, maxTop));
    }
}
