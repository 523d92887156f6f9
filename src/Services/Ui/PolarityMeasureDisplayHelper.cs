/*
 * Turns a measured polarity report and its sweep result into a card line, an optional detail line,
 * a panel value and a status kind. Resolve checks IsBadMeasurement first, so a missing result,
 * near-zero reference or mic RMS, or detected clipping overrides any report. Otherwise an absent
 * or unknown report, and any unhandled kind, map to the same Unknown display; only Positive yields
 * Ready. The correlation-threshold helpers work apart from Resolve and pick a minimum by display
 * context.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Single source of truth for operator-facing polarity strings and the Polarity Measure card.
/// Do not infer positive polarity from tool presence, receipt resource, or exported WAV identity.
/// </summary>
public static class PolarityMeasureDisplayHelper
{
    public sealed record Display(
        string CardPolarityLine,
        string? PolarityDetailLine,
        string PanelValue,
        OperatorStatusKind StatusKind)
    {
        /// <summary>
        /// Overlay text always mirrors the card line, so both show the same polarity wording.
        /// </summary>
        public string OverlayLine => CardPolarityLine;
    }

    public static Display Resolve(
        MeasuredPolarityReport? report,
        double alignmentCorrelation,
        bool isAcousticTf,
        SweepMeasurementResult? result,
        bool isOperatorDisplay = false)
    {
        if (IsBadMeasurement(result, alignmentCorrelation, isAcousticTf, isOperatorDisplay))
        {
            // A bad measurement shows the same fixed text on card and panel, with no detail line
            // and a Warning status.
            return new Display("Đo lại", null, "Đo lại", OperatorStatusKind.Warning);
        }

        if (report == null || !report.IsKnown)
        {
            return new Display(
                AlignmentCorrelationSemantics.FormatPolarityCardLine(MeasuredPolarityKind.Unknown),
                null,
                "Polarity Unknown",
                OperatorStatusKind.Unknown);
        }

        // Negative is reported as Warning with a detail line; Positive is the only case that
        // reaches Ready.
        return report.Kind switch
        {
            MeasuredPolarityKind.Positive => new Display(
                AlignmentCorrelationSemantics.FormatPolarityCardLine(MeasuredPolarityKind.Positive),
                null,
                "(+)",
                OperatorStatusKind.Ready),
            MeasuredPolarityKind.Negative => new Display(
                AlignmentCorrelationSemantics.FormatPolarityCardLine(MeasuredPolarityKind.Negative),
                "Inverted polarity detected — measurement OK, Official FIR locked.",
                "(-)",
                OperatorStatusKind.Warning),
            _ => new Display(
                AlignmentCorrelationSemantics.FormatPolarityCardLine(MeasuredPolarityKind.Unknown),
                null,
                "Polarity Unknown",
                OperatorStatusKind.Unknown)
        };
    }

    internal static bool IsBadMeasurement(
        SweepMeasurementResult? result,
        double alignmentCorrelation,
        bool isAcousticTf,
        bool isOperatorDisplay = false)
    {
        if (result == null)
        {
            return true;
        }

        // RMS at or below 1e-9 on either channel is treated as no usable signal.
        if (result.RefRmsLinear <= 1e-9 || result.MicRmsLinear <= 1e-9)
        {
            return true;
        }

        if (PhaseRegionTrustValidator.IsClipDetected(result))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the correlation fails IsDelayStrengthPass at the context threshold; for example, a
    /// non-acoustic operator display tests against 0.70.
    /// </summary>
    internal static bool IsAlignmentTooWeakForLegacyDelayUi(
        double alignmentCorrelation,
        bool isAcousticTf,
        bool isOperatorDisplay = false)
    {
        var min = ResolveMinCorrelationForDisplay(isAcousticTf, isOperatorDisplay);
        return !AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, min);
    }

    /// <summary>
    /// Acoustic transfer functions use 0.55 regardless of isOperatorDisplay; otherwise operator
    /// display uses 0.70 and other displays use 0.75.
    /// </summary>
    internal static double ResolveMinCorrelationForDisplay(bool isAcousticTf, bool isOperatorDisplay)
    {
        if (isAcousticTf)
        {
            return 0.55;
        }

        return isOperatorDisplay ? 0.70 : 0.75;
    }
}
