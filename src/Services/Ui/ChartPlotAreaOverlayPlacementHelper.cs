using OxyPlot;

namespace MineLix.Services.Ui;

/// <summary>
/// Positions WPF chart overlays inside the OxyPlot plot rectangle, consistently bottom-right.
/// </summary>
public static class ChartPlotAreaOverlayPlacementHelper
{
    public const double DefaultInset = 6.0;

    /// <summary>Default magnitude plot margins (OxyPlot pixels) used until Oxy reports actual plot-area bounds.</summary>
    public static OxyThickness FallbackMagnitudePlotMargins => DefaultMagnitudePlotMargins;

    /// <summary>Shared nudge so the magnitude strip center aligns with the RTA comparison chart.</summary>
    public const int RtaPlotVerticalOffsetPx = 2;

    /// <summary>
    /// Moves the plot area 2 px down without changing its bottom, e.g. defaults (58,12,14,46)
    /// become (58,14,14,44). The bottom margin never goes below 0.
    /// </summary>
    public static OxyThickness ResolveRtaMagnitudePlotMargins()
    {
        var defaultMargins = DefaultMagnitudePlotMargins;
        return new OxyThickness(
            defaultMargins.Left,
            defaultMargins.Top + RtaPlotVerticalOffsetPx,
            defaultMargins.Right,
            System.Math.Max(0, defaultMargins.Bottom - RtaPlotVerticalOffsetPx));
    }

    /// <summary>OxyPlot magnitude plot margins — shared source of truth for all magnitude charts.</summary>
    public static OxyThickness DefaultMagnitudePlotMargins { get; } = new OxyThickness(58, 12, 14, 46);

    /// <summary>
    /// Overlay top-left position in <b>plot-view client coordinates</b> (0,0 = plot view element top-left).
    /// Inset is measured inward from the plot-area bottom-right corner defined by margins.
    /// </summary>
    public static (double Left, double Top) ComputeBottomRightInsidePlotArea(
        double plotViewWidth,
        double plotViewHeight,
        OxyThickness plotMargins,
        double overlayWidth,
        double overlayHeight,
        double inset = DefaultInset)
    {
        // Views under 8 px in either dimension have no usable plot area, so the overlay sits at
        // the inset from the top-left.
        if (plotViewWidth < 8.0 || plotViewHeight < 8.0)
        {
            return (inset, inset);
        }

        // Negative margins count as zero, and the right/bottom edges never cross the left/top
        // edges.
        var visLeft = System.Math.Max(0, plotMargins.Left);
        var visTop = System.Math.Max(0, plotMargins.Top);
        var visRight = System.Math.Max(visLeft, plotViewWidth - System.Math.Max(0, plotMargins.Right));
        var visBottom = System.Math.Max(visTop, plotViewHeight - System.Math.Max(0, plotMargins.Bottom));

        var idealLeft = visRight - overlayWidth - inset;
        var idealTop = visBottom - overlayHeight - inset;

        // When the overlay is larger than the plot area, the upper bound collapses to the lower
        // one and the overlay pins to the top-left inset. Example: a 400×300 view with default
        // margins, a 100×30 overlay and inset 6 gives (280, 218).
        var left = System.Math.Clamp(idealLeft, visLeft + inset, System.Math.Max(visLeft + inset, visRight - overlayWidth - inset));
        var top = System.Math.Clamp(idealTop, visTop + inset, System.Math.Max(visTop + inset, visBottom - overlayHeight - inset));
        return (left, top);
    }
}
