/*
 * Static helpers that turn a measurement quality kind (Measuring, Pass, Warning, Fail), a measured
 * polarity report and a delay value into overlay text, panel values, accent kinds and operator
 * status kinds. Most methods check quality first: Measuring and Fail return fixed neutral text or
 * status, and Warning gets preview wording. Only Pass reaches PolarityMeasureDisplayHelper.Resolve
 * for the full polarity display. Phase readiness needs a Pass quality, available phase and a
 * trusted delay, and IsDelayTrustedForPhaseReady can supply that trust from lock trust or a
 * correlation check. No state is kept, so the methods can be called in any order.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Clarifies same-sweep IR polarity, delay trust, and phase-ready semantics (SPAN/Dayton REF vs MIC).
/// </summary>
public static class PolarityPhaseTrustDisplayHelper
{
    public const string ImpulsePolarityNormalLine = "Impulse polarity: Normal (+)";
    public const string ImpulsePolarityInvertedLine = "Impulse polarity: Inverted (-)";
    public const string PolarityUnknownLine = "Polarity: Unknown";
    /// <summary>
    /// Holds the same text as PolarityUnknownLine, so the two constants render identically.
    /// </summary>
    public const string PolarityUntrustedLine = "Polarity: Unknown";
    public const string PolarityWarningLine = "Polarity: Warning — preview only";
    public const string PolarityMeasuringLine = "Polarity: Measuring…";
    public const string DelayPreviewUntrustedLine = "Delay: Preview only / Untrusted";
    public const string DelayWarningPreviewLine = "Delay: Preview — check REF/MIC/coherence";
    public const string DelayUnavailableLine = "Delay unavailable";

    /// <summary>Only Pass is official for polarity / Phase Ready UI.</summary>
    public static bool IsOfficialQuality(LastMeasurementQualityKind kind) =>
        kind == LastMeasurementQualityKind.Pass;

    /// <summary>
    /// Uses the same rule as IsOfficialQuality: only Pass allows official polarity.
    /// </summary>
    public static bool AllowsOfficialPolarity(LastMeasurementQualityKind kind) =>
        kind == LastMeasurementQualityKind.Pass;

    /// <summary>
    /// A null quality snapshot makes the null-conditional compare false, so the result is false
    /// before the other flags are read.
    /// </summary>
    public static bool IsPhaseReady(
        LastMeasurementQualitySnapshot quality,
        bool phaseAvailable,
        bool delayTrusted) =>
        quality?.Kind == LastMeasurementQualityKind.Pass &&
        phaseAvailable &&
        delayTrusted;

    /// <summary>
    /// Any kind not listed, such as Measuring, yields an empty status string.
    /// </summary>
    public static string ResolveChartStatusForQuality(LastMeasurementQualityKind kind) =>
        kind switch
        {
            LastMeasurementQualityKind.Pass => "Measurement complete",
            LastMeasurementQualityKind.Warning => "Preview — check REF/MIC/coherence",
            LastMeasurementQualityKind.Fail => "Preview — invalid measurement",
            _ => string.Empty
        };

    public static string FormatOfficialDelayLine(double delayMs)
    {
        // NaN and both infinities fail IsFinite and return DelayUnavailableLine instead of a
        // number.
        if (!double.IsFinite(delayMs))
            return DelayUnavailableLine;

        // The "0.##" format with invariant culture keeps at most two decimals and always uses a
        // period: 1.236 becomes "1.24" and 2.0 becomes "2".
        return "Measured Delay: " + delayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
    }

    public static string FormatCompactDelayLine(double delayMs)
    {
        if (!double.IsFinite(delayMs))
            return DelayUnavailableLine;

        return "Delay: " + delayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>
    /// The trust flag is accepted but not read here, so Pass and Warning both fall through to the
    /// compact delay line.
    /// </summary>
    public static string ResolveDelayOverlayLine(
        LastMeasurementQualityKind quality,
        double delayMs,
        bool delayCandidateTrusted)
    {
        // Measuring and Fail are checked before the delay value, so even a finite delay is hidden
        // for these states.
        if (quality == LastMeasurementQualityKind.Measuring)
            return "Delay: Measuring…";
        if (quality == LastMeasurementQualityKind.Fail)
            return "Delay: — (invalid/untrusted)";

        return FormatCompactDelayLine(delayMs);
    }

    /// <summary>
    /// The Fail text wins over a finite delay, and a non-finite delay yields an empty string rather
    /// than DelayUnavailableLine.
    /// </summary>
    public static string ResolveDistanceOverlayLine(LastMeasurementQualityKind quality, double delayMs)
    {
        if (quality == LastMeasurementQualityKind.Fail)
            return "Distance: — (invalid/untrusted)";
        if (!double.IsFinite(delayMs))
            return string.Empty;

        return SweepDelayChartOverlayHelper.FormatDistanceLine(delayMs);
    }

    public static SweepDelayOverlayPolarityAccentKind ResolvePolarityAccent(
        LastMeasurementQualityKind quality,
        MeasuredPolarityReport report,
        double alignmentCorrelation,
        bool isAcousticTf,
        SweepMeasurementResult result,
        bool isOperatorDisplay = false)
    {
        if (quality == LastMeasurementQualityKind.Measuring ||
            quality == LastMeasurementQualityKind.Fail)
        {
            return SweepDelayOverlayPolarityAccentKind.Neutral;
        }

        // Mixed is checked before IsKnown and before the bad-measurement test, so a Mixed report
        // shows the Mixed accent even when the measurement is judged bad.
        if (report?.Kind == MeasuredPolarityKind.Mixed)
            return SweepDelayOverlayPolarityAccentKind.Mixed;

        // A null or unknown report gets a Neutral accent without the bad-measurement check being
        // run.
        if (report is null || !report.IsKnown)
            return SweepDelayOverlayPolarityAccentKind.Neutral;

        // A bad measurement suppresses only the Positive and Negative accents, because Mixed has
        // already returned above.
        if (PolarityMeasureDisplayHelper.IsBadMeasurement(result, alignmentCorrelation, isAcousticTf, isOperatorDisplay))
            return SweepDelayOverlayPolarityAccentKind.Neutral;

        return report.Kind switch
        {
            MeasuredPolarityKind.Positive => SweepDelayOverlayPolarityAccentKind.Positive,
            MeasuredPolarityKind.Negative => SweepDelayOverlayPolarityAccentKind.Negative,
            MeasuredPolarityKind.Mixed => SweepDelayOverlayPolarityAccentKind.Mixed,
            _ => SweepDelayOverlayPolarityAccentKind.Neutral
        };
    }

    /// <summary>
    /// Only Positive maps to Ready, while Negative and every other kind map to Warning.
    /// </summary>
    public static OperatorStatusKind ResolvePolarityStatusKind(MeasuredPolarityKind kind) =>
        kind switch
        {
            MeasuredPolarityKind.Positive => OperatorStatusKind.Ready,
            MeasuredPolarityKind.Negative => OperatorStatusKind.Warning,
            _ => OperatorStatusKind.Warning
        };

    /// <summary>Calibration Info: Medium is advisory — not Ready-grade for official passes.</summary>
    public static OperatorStatusKind ResolvePolarityStatusKind(MeasuredPolarityReport report)
    {
        if (report is null || !report.IsKnown)
            return OperatorStatusKind.Warning;

        // A Medium tier downgrades even a Positive report, so Positive with Medium gives Warning,
        // Positive with any other tier gives Ready, and Negative always gives Warning.
        if (report.ConfidenceTier == SweepPolarityConfidenceTier.Medium)
            return OperatorStatusKind.Warning;

        if (report.Kind == MeasuredPolarityKind.Positive)
            return OperatorStatusKind.Ready;

        return OperatorStatusKind.Warning;
    }

    public static PolarityMeasureDisplayHelper.Display ResolvePolarityDisplay(
        LastMeasurementQualityKind quality,
        MeasuredPolarityReport report,
        double alignmentCorrelation,
        bool isAcousticTf,
        SweepMeasurementResult result,
        bool isOperatorDisplay = false)
    {
        if (quality == LastMeasurementQualityKind.Measuring)
        {
            return new PolarityMeasureDisplayHelper.Display(
                PolarityMeasuringLine,
                null,
                "Measuring",
                OperatorStatusKind.Unknown);
        }

        if (quality == LastMeasurementQualityKind.Fail)
        {
            return new PolarityMeasureDisplayHelper.Display(
                PolarityUnknownLine,
                null,
                "Unknown",
                OperatorStatusKind.Unknown);
        }

        if (quality == LastMeasurementQualityKind.Warning)
        {
            // A null impulse line means the measurement was judged bad or the report is unknown,
            // Mixed or null, so only the generic warning line is shown.
            var warningImpulse = BuildImpulsePolarityLine(report, alignmentCorrelation, isAcousticTf, result, isOperatorDisplay);
            if (warningImpulse is null)
            {
                return new PolarityMeasureDisplayHelper.Display(
                    PolarityWarningLine,
                    null,
                    "Warning",
                    OperatorStatusKind.Warning);
            }

            // The non-null impulse line proves the report is non-null and known, which is what
            // makes report! valid. The warning text moves to the secondary slot.
            return new PolarityMeasureDisplayHelper.Display(
                warningImpulse,
                PolarityWarningLine,
                FormatPanelValue(report!.Kind),
                ResolvePolarityStatusKind(report));
        }

        // This branch handles any quality kind other than the four named ones. Its status rule is
        // stricter for Negative, which needs a tier ranked at or above High to be Ready.
        if (quality != LastMeasurementQualityKind.Pass)
        {
            var impulse = BuildImpulsePolarityLine(report, alignmentCorrelation, isAcousticTf, result, isOperatorDisplay);
            if (impulse is null)
            {
                return new PolarityMeasureDisplayHelper.Display(
                    PolarityUnknownLine,
                    null,
                    "Unknown",
                    OperatorStatusKind.Unknown);
            }

            // The >= comparison relies on the numeric order of SweepPolarityConfidenceTier. For
            // example, Negative with High gives Ready, Negative with Medium gives Warning, and
            // Positive with Medium gives Warning.
            var impulseStatus = report?.Kind switch
            {
                MeasuredPolarityKind.Positive =>
                    report.ConfidenceTier == SweepPolarityConfidenceTier.Medium
                        ? OperatorStatusKind.Warning
                        : OperatorStatusKind.Ready,
                MeasuredPolarityKind.Negative =>
                    report.ConfidenceTier == SweepPolarityConfidenceTier.Medium
                        ? OperatorStatusKind.Warning
                        : report.ConfidenceTier >= SweepPolarityConfidenceTier.High
                            ? OperatorStatusKind.Ready
                            : OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Unknown
            };
            return new PolarityMeasureDisplayHelper.Display(
                impulse,
                null,
                FormatPanelValue(report!.Kind),
                impulseStatus);
        }

        // Only Pass quality reaches the full resolver, which applies its own bad-measurement and
        // confidence rules.
        return PolarityMeasureDisplayHelper.Resolve(report, alignmentCorrelation, isAcousticTf, result, isOperatorDisplay);
    }

    /// <summary>
    /// A Warning with an unknown report still reports Warning, but a Pass with a null or unknown
    /// report falls through to Unknown.
    /// </summary>
    internal static OperatorStatusKind ResolvePolarityOverlayStatusKind(
        LastMeasurementQualityKind quality,
        MeasuredPolarityReport? report) =>
        quality switch
        {
            LastMeasurementQualityKind.Fail => OperatorStatusKind.Fail,
            LastMeasurementQualityKind.Measuring => OperatorStatusKind.Unknown,
            LastMeasurementQualityKind.Warning when report?.IsKnown == true =>
                ResolvePolarityStatusKind(report),
            LastMeasurementQualityKind.Warning => OperatorStatusKind.Warning,
            LastMeasurementQualityKind.Pass when report?.IsKnown == true => ResolvePolarityStatusKind(report),
            _ => OperatorStatusKind.Unknown
        };

    /// <summary>
    /// Returns null when the measurement is bad, when the report is null or unknown, or when the
    /// kind is not Positive or Negative. Mixed therefore yields null, and callers use null to fall
    /// back to their generic lines.
    /// </summary>
    public static string? BuildImpulsePolarityLine(
        MeasuredPolarityReport report,
        double alignmentCorrelation,
        bool isAcousticTf,
        SweepMeasurementResult result,
        bool isOperatorDisplay = false)
    {
        // The bad-measurement check runs before the null check, so it receives the result and
        // correlation even when the report is missing.
        if (PolarityMeasureDisplayHelper.IsBadMeasurement(result, alignmentCorrelation, isAcousticTf, isOperatorDisplay))
            return null;

        if (report is null || !report.IsKnown)
            return null;

        return report.Kind switch
        {
            MeasuredPolarityKind.Positive => ImpulsePolarityNormalLine,
            MeasuredPolarityKind.Negative => ImpulsePolarityInvertedLine,
            _ => null
        };
    }

    /// <summary>
    /// Unlike BuildImpulsePolarityLine, this covers Mixed and has a fallback, so it always returns
    /// text.
    /// </summary>
    public static string FormatPanelValue(MeasuredPolarityKind kind) =>
        kind switch
        {
            MeasuredPolarityKind.Positive => "Normal (+)",
            MeasuredPolarityKind.Negative => "Inverted (-)",
            MeasuredPolarityKind.Mixed => "Mixed",
            _ => "Unknown"
        };

    public static string FormatChartPanelPolarityValue(MeasuredPolarityReport report) =>
        SweepPolarityEvaluator.FormatOperatorPolarityValue(report);

    /// <summary>
    /// Only a Fail with a null report gets the fixed text. A Fail that has a report, and every
    /// other non-Measuring kind, defer to SweepPolarityEvaluator.
    /// </summary>
    public static string FormatOperatorPolarityLine(
        LastMeasurementQualityKind quality,
        MeasuredPolarityReport? report) =>
        quality switch
        {
            LastMeasurementQualityKind.Measuring => "Measuring…",
            LastMeasurementQualityKind.Fail when report is null => "CHƯA XÁC ĐỊNH",
            _ => SweepPolarityEvaluator.FormatOperatorPolarityValue(report)
        };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, MicDelayLockPass or WifiMicSlaveTrusted is enough
    /// on its own. Otherwise both the candidate flag and a correlation strength pass against 0.75
    /// are required, so a trusted candidate with weak correlation gives false.
    /// </summary>
    public static bool IsDelayTrustedForPhaseReady(
        MeasuredDelayLockTrust lockTrust,
        double alignmentCorrelation,
        bool delayCandidateTrusted) =>
        lockTrust is MeasuredDelayLockTrust.MicDelayLockPass
            or MeasuredDelayLockTrust.WifiMicSlaveTrusted ||
        delayCandidateTrusted &&
        AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, 0.75);
}
