/*
 * Reshapes measured phase curves for the FIR preview charts without changing any correction data.
 * Callers pass frequencies and matching phases in degrees with a region, and get new arrays back.
 * In those arrays, in-region points are re-referenced to the region mean or to a baseline fit via
 * the residual helper. When masking is asked for, points outside the region or non-finite become
 * NaN. ShouldUseRegionRelativeDisplay decides from the in-region phase span whether the relative
 * view applies.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Preview-only helpers for FIR application panels (region-aligned view; does not change FIR math).
/// </summary>
public static class PhaseFirPreviewDisplayHelper
{
    public const string PredictedSeriesTitle = "After FIR / Predicted";
    public const string VerifiedAfterSeriesTitle = "Verified After";
    public const string TargetSeriesTitle = "Target 0°";

    /// <summary>Fixed preview y-axis (does not widen FIR corrections).</summary>
    public const double PreviewAxisMinDeg = -180.0;

    /// <summary>
    /// Together with the minimum, this gives a fixed 360° preview range.
    /// </summary>
    public const double PreviewAxisMaxDeg = 180.0;

    /// <summary>
    /// Subtract the mean wrapped phase inside the selected region (display only).
    /// Lets a linear-slope correction appear as an aligned flat zero target.
    /// </summary>
    public static double[] ToRelativePhaseInRegion(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region)
    {
        // Lengths must match because frequencies and phases are paired by index; a mismatch gives
        // an empty array rather than an exception.
        if (phaseDegrees.Count == 0 || frequenciesHz.Count != phaseDegrees.Count)
        {
            return [];
        }

        // The mean covers finite in-band values only; for example, 10° and 30° give 20°, turning
        // them into −10° and +10°.
        var inBand = new List<double>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < region.LowHz || f > region.HighHz)
            {
                continue;
            }

            double y = phaseDegrees[i];
            if (double.IsFinite(y))
            {
                inBand.Add(y);
            }
        }

        // If no finite value lies in the band, the mean is 0 and the curve comes back unchanged.
        double mean = inBand.Count > 0 ? inBand.Average() : 0.0;
        var relative = new double[phaseDegrees.Count];
        for (var i = 0; i < phaseDegrees.Count; i++)
        {
            double f = frequenciesHz[i];
            double y = phaseDegrees[i];
            if (!double.IsFinite(y))
            {
                relative[i] = double.NaN;
                continue;
            }

            // Only in-band points are shifted; points outside keep their absolute phase.
            relative[i] = f >= region.LowHz && f <= region.HighHz
                ? y - mean
                : y;
        }

        return relative;
    }

    /// <summary>Hide phase samples outside the selected Hz band (null gaps in OxyPlot).</summary>
    public static double[] MaskOutsideRegion(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region)
    {
        if (phaseDegrees.Count == 0 || frequenciesHz.Count != phaseDegrees.Count)
        {
            return [];
        }

        var masked = new double[phaseDegrees.Count];
        for (var i = 0; i < phaseDegrees.Count; i++)
        {
            double f = frequenciesHz[i];
            double y = phaseDegrees[i];
            // An invalid region masks every point, so the whole curve becomes NaN.
            masked[i] = region.IsValid && f >= region.LowHz && f <= region.HighHz && double.IsFinite(y)
                ? y
                : double.NaN;
        }

        return masked;
    }

    /// <summary>
    /// Residual vs linear phase-cleanup baseline inside the region (Option B preview only). Masked outside the region.
    /// </summary>
    public static double[] BuildRegionOnlyDisplayPhase(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        bool useRelativePhaseInRegion,
        PhaseZeroFirPhaseReference.BaselineFit? baseline = null)
    {
        // Without a valid region nothing is shaped or masked; a plain copy is returned.
        if (!region.IsValid)
        {
            return phaseDegrees.ToArray();
        }

        double[] shaped;
        // A baseline fit takes precedence over mean subtraction when both the relative flag and a
        // baseline are given.
        if (useRelativePhaseInRegion && baseline is not null)
        {
            shaped = PhaseFirResidualPreviewHelper.ToBaselineResidualDegrees(
                frequenciesHz,
                phaseDegrees,
                baseline,
                region);
        }
        else
        {
            shaped = useRelativePhaseInRegion
                ? ToRelativePhaseInRegion(frequenciesHz, phaseDegrees, region)
                : phaseDegrees.ToArray();
        }

        // Masking runs last, so any reshaping outside the band is hidden.
        return MaskOutsideRegion(frequenciesHz, shaped, region);
    }

    /// <summary>When absolute wrapped phase has huge jumps, use region-relative display (preview only).</summary>
    public static bool ShouldUseRegionRelativeDisplay(
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        IReadOnlyList<double> frequenciesHz,
        double spanThresholdDeg = 360.0)
    {
        // Only finite in-band values count; because the comparison is strict, a span of exactly
        // 360° does not switch views, while −170° to 200° (370°) does.
        double minPhase = double.PositiveInfinity;
        double maxPhase = double.NegativeInfinity;
        bool hasInBand = false;

        for (var i = 0; i < phaseDegrees.Count && i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (f < region.LowHz || f > region.HighHz)
            {
                continue;
            }

            double y = phaseDegrees[i];
            if (!double.IsFinite(y))
            {
                continue;
            }

            minPhase = Math.Min(minPhase, y);
            maxPhase = Math.Max(maxPhase, y);
            hasInBand = true;
        }

        // With no in-band data the result is false.
        return hasInBand && (maxPhase - minPhase > spanThresholdDeg);
    }

    public static double[] BuildDisplayPhaseDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        AutoFirPhaseChartViewMode viewMode,
        PhaseZeroFirPlan? previewPlan = null)
    {
        // Any other view mode, or a null or invalid region, returns an unmodified copy.
        if (viewMode != AutoFirPhaseChartViewMode.RelativeRegion || region is null || !region.IsValid)
        {
            return [.. phaseDegrees];
        }

        // A preview plan supplies a baseline resolved for this region, and its residual replaces
        // the mean-subtracted view.
        if (previewPlan is not null)
        {
            var baseline = PhaseFirResidualPreviewHelper.ResolveBaseline(previewPlan, region);
            return PhaseFirResidualPreviewHelper.ToBaselineResidualDegrees(
                frequenciesHz,
                phaseDegrees,
                baseline,
                region);
        }

        return ToRelativePhaseInRegion(frequenciesHz, phaseDegrees, region);
    }
}
