/*
 * Keeps the vertical phase window, in degrees, of the Find Delay plot within bounds while the user
 * pans, zooms or resets it. Pan and Zoom first replace a bad current window with the default
 * ±180°. Zoom then passes its raw result to Clamp, which keeps the span between 45° and just under
 * 360° and pulls a window lying wholly outside ±180° back to that edge. Pan applies only the edge
 * pull. The other helpers turn a window into a label, a screen fraction, a trace scale or tick
 * steps, and share no state.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Resolves and clamps the relative phase Y-axis viewport for Find Delay (wrapped phase in [a, a+360°)).
/// </summary>
public static class NoiseTfPhaseViewportPolicy
{
    public const double DefaultMinimumDeg = -180.0;
    public const double DefaultMaximumDeg = 180.0;
    public const double DefaultSpanDeg = 360.0;
    /// <summary>
    /// Clamp widens any narrower window to this span around its center; e.g. a 30° window centered
    /// at 10° becomes -12.5..32.5.
    /// </summary>
    public const double MinSpanDeg = 45.0;
    public const double MaxSpanDeg = 360.0;
    /// <summary>
    /// Each ZoomIn step divides the distances from the anchor to both edges by this, and each
    /// ZoomOut step multiplies them by it.
    /// </summary>
    public const double ZoomFactor = 1.2;

    public static NoiseTfPhaseViewportState Reset()
        => NoiseTfPhaseViewportState.Default;

    /// <summary>
    /// Wheel anchor: mouse phase when plot-area hove is known; otherwise visible-window center.
    /// </summary>
    public static double ResolveAnchorPhaseDeg(double? mousePhaseDeg, double visibleMinimumDeg, double visibleMaximumDeg)
    {
        // A finite mouse phase is used even if it lies outside the visible window.
        if (mousePhaseDeg is { } anchor && double.IsFinite(anchor))
        {
            return anchor;
        }

        if (double.IsFinite(visibleMinimumDeg) && double.IsFinite(visibleMaximumDeg))
        {
            // e.g. a -90..30 window anchors at -30.
            return 0.5 * (visibleMinimumDeg + visibleMaximumDeg);
        }

        return 0.0;
    }

    public static NoiseTfPhaseViewportState Pan(NoiseTfPhaseViewportState current, double deltaDeg)
    {
        // Tiny or non-finite deltas return the same state, so a no-op pan does not set
        // IsUserZoomed.
        if (!double.IsFinite(deltaDeg) || Math.Abs(deltaDeg) < 1e-12)
        {
            return current;
        }

        double min = double.IsFinite(current.MinimumDeg) ? current.MinimumDeg : DefaultMinimumDeg;
        double max = double.IsFinite(current.MaximumDeg) ? current.MaximumDeg : DefaultMaximumDeg;
        // An empty or inverted window is replaced by the default one before shifting.
        if (max <= min)
        {
            min = DefaultMinimumDeg;
            max = DefaultMaximumDeg;
        }

        double newMin = min + deltaDeg;
        double newMax = max + deltaDeg;

        // If the shifted window lies entirely below -180°, it is moved back so its minimum sits at
        // -180°; e.g. -180..-90 panned by -200 gives -380..-290, which shifts by 200 back to
        // -180..-90. The mirrored case puts the maximum at 180°. The span is not limited here.
        if (newMax < DefaultMinimumDeg)
        {
            double shift = DefaultMinimumDeg - newMin;
            newMin += shift;
            newMax += shift;
        }
        else if (newMin > DefaultMaximumDeg)
        {
            double shift = DefaultMaximumDeg - newMax;
            newMin += shift;
            newMax += shift;
        }

        // Any real pan marks the view user-zoomed, even if it lands on the default bounds; Clamp
        // does not do this.
        return new NoiseTfPhaseViewportState(newMin, newMax, IsUserZoomed: true);
    }

    /// <summary>
    /// Pan by screen Y pixels, scaled by the current visible span.
    /// </summary>
    public static NoiseTfPhaseViewportState PanByScreenDelta(
        NoiseTfPhaseViewportState current,
        double deltaScreenYPx,
        double plotHeightPx)
    {
        if (!double.IsFinite(deltaScreenYPx) || !double.IsFinite(plotHeightPx) || plotHeightPx < 1.0)
        {
            return current;
        }

        double span = current.SpanDeg;
        if (!double.IsFinite(span) || span <= 0.0)
        {
            span = DefaultSpanDeg;
        }

        // The pan's share of the plot height scales the visible span; e.g. 100 px of a 400 px plot
        // at a 90° span pans 22.5°.
        double deltaPhase = (deltaScreenYPx / plotHeightPx) * span;
        return Pan(current, deltaPhase);
    }

    public static NoiseTfPhaseViewportState ZoomIn(NoiseTfPhaseViewportState current, double? mousePhaseDeg)
        => Zoom(current, mousePhaseDeg, zoomIn: true);

    public static NoiseTfPhaseViewportState ZoomOut(NoiseTfPhaseViewportState current, double? mousePhaseDeg)
        => Zoom(current, mousePhaseDeg, zoomIn: false);

    public static NoiseTfPhaseViewportState Zoom(NoiseTfPhaseViewportState current, double? mousePhaseDeg, bool zoomIn)
    {
        double min = double.IsFinite(current.MinimumDeg) ? current.MinimumDeg : DefaultMinimumDeg;
        double max = double.IsFinite(current.MaximumDeg) ? current.MaximumDeg : DefaultMaximumDeg;
        if (max <= min)
        {
            min = DefaultMinimumDeg;
            max = DefaultMaximumDeg;
        }

        double anchor = ResolveAnchorPhaseDeg(mousePhaseDeg, min, max);
        double factor = ZoomFactor;
        double newMin;
        double newMax;

        if (zoomIn)
        {
            // The anchor stays fixed. From -180..180 with anchor 90, zooming in gives -135..165.
            // Zooming out gives -234..198 (span 432), which Clamp resets.
            newMin = anchor - (anchor - min) / factor;
            newMax = anchor + (max - anchor) / factor;
        }
        else
        {
            newMin = anchor - (anchor - min) * factor;
            newMax = anchor + (max - anchor) * factor;
        }

        return Clamp(newMin, newMax, markUserZoomed: true);
    }

    public static NoiseTfPhaseViewportState Clamp(double minimumDeg, double maximumDeg, bool markUserZoomed)
    {
        if (!double.IsFinite(minimumDeg) || !double.IsFinite(maximumDeg) || maximumDeg <= minimumDeg)
        {
            return Reset();
        }

        double span = maximumDeg - minimumDeg;
        double center = 0.5 * (minimumDeg + maximumDeg);

        // Spans of 360° or more, allowing for rounding, fall back to the default non-zoomed window
        // instead of being narrowed.
        if (span >= MaxSpanDeg - 1e-9)
        {
            return Reset();
        }

        if (span < MinSpanDeg)
        {
            span = MinSpanDeg;
            minimumDeg = center - 0.5 * span;
            maximumDeg = center + 0.5 * span;
        }

        // Same edge pull as Pan; the span is checked again afterwards.
        if (maximumDeg < DefaultMinimumDeg)
        {
            double shift = DefaultMinimumDeg - minimumDeg;
            minimumDeg += shift;
            maximumDeg += shift;
        }
        else if (minimumDeg > DefaultMaximumDeg)
        {
            double shift = DefaultMaximumDeg - maximumDeg;
            minimumDeg += shift;
            maximumDeg += shift;
        }

        span = maximumDeg - minimumDeg;
        if (span >= MaxSpanDeg - 1e-9)
        {
            return Reset();
        }

        // A window that ends exactly on ±180° is reported as not user-zoomed, even when
        // markUserZoomed is true.
        bool zoomed = markUserZoomed
            && (Math.Abs(minimumDeg - DefaultMinimumDeg) > 1e-6 || Math.Abs(maximumDeg - DefaultMaximumDeg) > 1e-6);

        return new NoiseTfPhaseViewportState(minimumDeg, maximumDeg, zoomed);
    }

    public static string FormatViewLabel(NoiseTfPhaseViewportState state)
    {
        double center = 0.5 * (state.MinimumDeg + state.MaximumDeg);
        // Only a non-zoomed window of at least 350° whose center is within 1° of -180° gets the
        // auto label. The default ±180° window centers at 0 and falls through to the ±180° label.
        if (!state.IsUserZoomed && Math.Abs(center + DefaultMaximumDeg) < 1.0 && state.SpanDeg >= 350.0)
        {
            return "Phase View Auto: centered on −180°";
        }

        if (!state.IsUserZoomed || Math.Abs(state.SpanDeg - MaxSpanDeg) < 0.5)
        {
            return "Phase View: ±180°";
        }

        // Zoomed windows show their span rounded to whole degrees; e.g. 299.6° reads as 300° span.
        double spanRounded = Math.Round(state.SpanDeg);
        return $"Phase View: {spanRounded:0}° span";
    }

    /// <summary>
    /// Cartesian screen position for a data value relative to the visible window, or NaN when inputs are invalid.
    /// </summary>
    public static double DataValueScreenFraction(double dataDeg, double visibleMinDeg, double visibleMaxDeg)
    {
        if (!double.IsFinite(dataDeg) || !double.IsFinite(visibleMinDeg) || !double.IsFinite(visibleMaxDeg))
        {
            return double.NaN;
        }

        double span = visibleMaxDeg - visibleMinDeg;
        if (span <= 0.0)
        {
            return double.NaN;
        }

        // Gives 0 at the visible minimum and 1 at the maximum without clamping, so values outside
        // the window give fractions below 0 or above 1.
        return (dataDeg - visibleMinDeg) / span;
    }

    /// <summary>
    /// Equal-height traces should share nearly identical fractional height for the same phase sample.
    /// </summary>
    public static double RelativeTraceVerticalSize(double viewportSpanDeg)
    {
        if (!double.IsFinite(viewportSpanDeg) || viewportSpanDeg <= 0.0)
        {
            return double.NaN;
        }

        // Ratio of the full 360° span to the visible span; e.g. a 90° window gives 4.
        return DefaultSpanDeg / viewportSpanDeg;
    }

    public static void ResolveMajorMinorStep(double spanDeg, out double majorStep, out double minorStep)
    {
        // The thresholds are inclusive: a 60° span gets 15°/5° ticks and a 120° span gets 30°/10°.
        // Anything above 120° gets 45°/15°, and so does a NaN span, which fails every test.
        if (spanDeg <= 60.0)
        {
            majorStep = 15.0;
            minorStep = 5.0;
            return;
        }

        if (spanDeg <= 120.0)
        {
            majorStep = 30.0;
            minorStep = 10.0;
            return;
        }

        if (spanDeg <= 200.0)
        {
            majorStep = 45.0;
            minorStep = 15.0;
            return;
        }

        majorStep = 45.0;
        minorStep = 15.0;
    }
}
