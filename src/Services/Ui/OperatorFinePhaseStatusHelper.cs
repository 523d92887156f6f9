/*
 * Supplies the fixed button label and tooltips for the Fine Phase and Auto FIR actions. It also
 * builds the Fine Phase ready status line from a delay correction and the phase residual RMS
 * before and after.
 */
namespace MineLix.Services.Ui;

/// <summary>Copy and summary for the operator-mode Fine Phase action.</summary>
public static class OperatorFinePhaseStatusHelper
{
    public const string FinePhaseButtonLabel = "Fine Phase";

    public const string FinePhaseButtonTooltip =
        "Flatten selected phase region / fine delay preview. Does not export FIR.";

    public const string AutoFirPhaseButtonTooltip =
        "Build FIR correction for DALVEVO/DSP export.";

    public static string FormatReadyLine(
        double delayCorrectionMs,
        double residualRmsBeforeDeg,
        double residualRmsAfterDeg)
    {
        // The delay segment is left out when its magnitude is below 0.001 ms, the smallest step
        // the three-decimal format can show. For example, 0.0004 gives no delay part and -0.25
        // shows as "-0.250 ms · ".
        var delayPart = Math.Abs(delayCorrectionMs) >= 0.001
            ? FormattableString.Invariant($"Delay adjustment: {delayCorrectionMs:+0.000;-0.000;0.000} ms · ")
            : string.Empty;

        return FormattableString.Invariant(
            $"Fine Phase: Ready · {delayPart}Phase residual RMS: {residualRmsBeforeDeg:0.0}° → {residualRmsAfterDeg:0.0}°");
    }

    /// <summary>
    /// The estimate is just the slope's absolute value, so -12.3 gives 12.3.
    /// </summary>
    public static double EstimateResidualRmsDeg(double phaseSlopeDegPerOctave) =>
        Math.Abs(phaseSlopeDegPerOctave);
}
