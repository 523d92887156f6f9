/*
 * Turns delay-compensated phase in degrees into the main chart series. The data passes through
 * PhaseZeroAnchorHelper, then through PhaseWrapDiscontinuityBreaker at 180°. The result is
 * returned with an axis title and flags that record what was applied.
 */
namespace MineLix.Services.Analysis;

using MineLix.Models;

public static class PhaseChartDisplayComposer
{
    /// <summary>
    /// Wrapped delay-compensated phase → optional zero anchor → discontinuity breaker for chart plot.
    /// </summary>
    public static MainChartSeries BuildFromDelayCompensatedDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> delayCompensatedPhaseDegrees,
        PhaseRegionBounds selectedRegion,
        double trustedBandLowHz,
        double trustedBandHighHz)
    {
        // Empty or mismatched input gives an empty series, with both flags false and a NaN anchor
        // median, instead of throwing.
        if (frequenciesHz.Count == 0 || delayCompensatedPhaseDegrees.Count != frequenciesHz.Count)
        {
            return new MainChartSeries(
                Array.Empty<double>(),
                "Phase (deg)",
                DelayCompensationApplied: false,
                ZeroAnchorApplied: false,
                ZeroAnchorMedianDeg: double.NaN);
        }

        var anchorResult = PhaseZeroAnchorHelper.ApplyDisplayZeroAnchor(new PhaseZeroAnchorHelper.Input(
            frequenciesHz,
            delayCompensatedPhaseDegrees,
            selectedRegion,
            trustedBandLowHz,
            trustedBandHighHz,
            4,
            false));

        // The title reflects whether the anchor helper actually applied its shift, not just that a
        // shift was requested.
        var axisTitle = anchorResult.AnchorApplied
            ? "Phase (delay-comp, zero-ref)"
            : "Phase (delay-comp)";

        // The delay-compensation flag is always true here, because only the empty-input path above
        // reports it as false.
        return new MainChartSeries(
            PhaseWrapDiscontinuityBreaker.BreakDiscontinuities(anchorResult.DisplayPhaseDegrees, 180d),
            axisTitle,
            DelayCompensationApplied: true,
            anchorResult.AnchorApplied,
            anchorResult.AnchorMedianDeg);
    }

    public sealed record MainChartSeries(
        double[] ChartDegrees,
        string AxisTitle,
        bool DelayCompensationApplied,
        bool ZeroAnchorApplied,
        double ZeroAnchorMedianDeg);
}
