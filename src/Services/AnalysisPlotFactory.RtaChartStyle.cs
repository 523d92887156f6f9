/*
 * Styles and fills the measured-magnitude RTA chart held in an OxyPlot PlotModel: it clamps levels
 * into the visible dB band, writes and restyles the measured line, syncs band bars through
 * RtaVerticalBarPlotHelper, and configures the left dB axis, the 0 dB reference line and the plot
 * chrome. Each method looks up its series and axes on the shared model, finding series by title
 * and axes by position, and does nothing or returns false when they are absent. The Try methods
 * report whether anything changed, so the caller can decide whether to redraw;
 * ApplyRtaMeasuredLineStyle is the only one here that calls InvalidatePlot itself.
 * ApplyRtaMeasuredLineStyle takes its bar baseline from the left axis Minimum when axisMinY is not
 * given, so the axis range should be applied before it in that case.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>
/// Smaart-style RTA / measurement chart infrastructure.
/// </summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Pins every level into a band just inside the axis, so nothing is drawn on or past the plot
    /// edges; for an axis of -60..0 the band is -59..-0.5, so -70 becomes -59 and +3 becomes -0.5.
    /// </summary>
    public static double[] ClampPinkRtaLevelsForAxis(IReadOnlyList<double> displayDb, double axisMinY, double axisMaxY)
    {
        double floor = axisMinY + 1.0;
        double ceil = axisMaxY - 0.5;
        // A non-finite or inverted ceiling, for example an axis of -60..-60.5, is replaced by a
        // band 6 dB wide above the floor.
        if (!double.IsFinite(ceil) || ceil <= floor)
            ceil = floor + 6.0;
        var clamped = new double[displayDb.Count];
        for (var i = 0; i < displayDb.Count; i++)
        {
            var v = displayDb[i];
            // NaN and infinite inputs are drawn at the floor rather than dropped, so the output
            // keeps one entry per input index.
            if (!double.IsFinite(v))
            {
                clamped[i] = floor;
                continue;
            }
            if (v < floor)
                clamped[i] = floor;
            else if (v > ceil)
                clamped[i] = ceil;
            else
                clamped[i] = v;
        }
        return clamped;
    }

    /// <summary>
    /// Rewrites the points of the measured series directly and reports how many points were drawn
    /// and the lowest and highest level among them; on any false return the series is left
    /// untouched and the out values stay 0 and NaN.
    /// </summary>
    public static bool HardApplyPinkRtaMeasuredLine(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double axisMinY,
        double axisMaxY,
        out int pointCount,
        out double drawMin,
        out double drawMax)
    {
        pointCount = 0;
        drawMin = double.NaN;
        drawMax = double.NaN;
        var measured = model.Series.OfType<LineSeries>()
            .FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        // The frequency and level lists must pair one-to-one; a length mismatch is rejected
        // instead of being truncated.
        if (measured == null || frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
            return false;

        var drawn = magnitudeDb;
        var xs = new List<double>(frequenciesHz.Count);
        var ys = new List<double>(frequenciesHz.Count);
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var x = frequenciesHz[i];
            var y = drawn[i];
            // Frequencies that are zero or negative are dropped along with non-finite values,
            // since they cannot sit on a log frequency axis; the min/max only count kept points.
            if (!double.IsFinite(x) || x <= 0 || !double.IsFinite(y))
                continue;
            xs.Add(x);
            ys.Add(y);
            if (y < minY)
                minY = y;
            if (y > maxY)
                maxY = y;
        }

        // At least two surviving points are needed to draw a line segment; with fewer, the old
        // points stay in place.
        if (xs.Count < 2)
            return false;

        measured.Points.Clear();
        for (var i = 0; i < xs.Count; i++)
            measured.Points.Add(new DataPoint(xs[i], ys[i]));

        measured.LineStyle = LineStyle.Solid;
        measured.StrokeThickness = 1.25;
        measured.Color = GalbevelThemeManager.ChartPalette.TraceRtaLine;
        measured.IsVisible = true;

        pointCount = xs.Count;
        drawMin = minY;
        drawMax = maxY;
        return true;
    }

    /// <summary>
    /// Only re-shows a series that already has points; an existing thicker stroke is kept and
    /// thinner ones are raised to 1.2.
    /// </summary>
    public static void ForcePinkRtaMeasuredLineVisible(PlotModel model)
    {
        var measured = model.Series.OfType<LineSeries>()
            .FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        if (measured == null || measured.Points.Count == 0)
            return;
        measured.LineStyle = LineStyle.Solid;
        measured.StrokeThickness = Math.Max(measured.StrokeThickness, 1.2);
        measured.IsVisible = true;
    }

    /// <summary>
    /// Writes one diagnostic line with the measured series visibility, its point count and the
    /// number of RTA bar annotations, and changes nothing on the model.
    /// </summary>
    public static void LogPinkRtaMeasuredVisibilityGuard(PlotModel model)
    {
        var pinkPts = MeasuredMagnitudePointCount(model);
        var visible = IsMeasuredMagnitudeSeriesVisible(model);
        var bars = CountRtaBarAnnotations(model);
        DiagnosticLog.Ui($"[PinkRTA] measured_visibility_guard measuredVisible={visible} measuredPoints={pinkPts} barsCount={bars}");
    }

    public static RtaMeasuredLineStyleResult ApplyRtaMeasuredLineStyle(
        PlotModel model,
        RtaDisplayLineMode mode,
        IReadOnlyList<double> bandCenterFreqHz,
        IReadOnlyList<double> bandCenterDb,
        bool showTechnicianMarkers,
        double axisMinY = double.NaN,
        bool operatorCleanView = false,
        bool forceLineWhenBarsEmpty = false)
    {
        // SmoothLineWithPoints shows both bars and line. BandedPoints hides the line. Any other mode
        // falls to the last branch below, which styles a thick line with no bars.
        var showBars = mode is RtaDisplayLineMode.BandedPoints or RtaDisplayLineMode.SmoothLineWithPoints;
        var showLine = mode is RtaDisplayLineMode.SmoothLineWithPoints;

        var measured = model.Series.OfType<LineSeries>()
            .FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        var lineColor = GalbevelThemeManager.ChartPalette.TraceRtaLine;
        if (measured != null)
        {
            measured.MarkerType = MarkerType.None;
            measured.MarkerSize = 0;
            if (showBars && !showLine)
            {
                measured.LineStyle = LineStyle.None;
                measured.StrokeThickness = 0;
                measured.IsVisible = false;
            }
            else if (showLine)
            {
                measured.LineStyle = LineStyle.Solid;
                // The line is drawn thinner when bars are also shown, so it does not hide them.
                measured.StrokeThickness = showBars ? 1.1 : 1.85;
                measured.Color = lineColor;
                measured.IsVisible = measured.Points.Count > 0;
            }
            else
            {
                measured.LineStyle = LineStyle.Solid;
                measured.StrokeThickness = 2.25;
                measured.IsVisible = measured.Points.Count > 0;
            }
        }

        // The band marker series is created once and looked up by title afterwards; here it is
        // always emptied and hidden, whatever the mode.
        var markerSeries = EnsureRtaBandMarkerSeries(model);
        markerSeries.Points.Clear();
        markerSeries.IsVisible = false;

        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        // The bars grow up from the bottom of the plot: the explicit axisMinY if finite, else the
        // left axis Minimum, else -36 dB when there is no left axis.
        var plotBottomY = double.IsFinite(axisMinY) ? axisMinY : (yAxis?.Minimum ?? -36.0);
        var barCount = 0;
        // Bars are synced only when both band lists are non-empty and equally long; any other
        // input clears the existing bars, so stale bars never remain.
        if (bandCenterFreqHz is { Count: > 0 } && bandCenterDb is { Count: > 0 }
            && bandCenterFreqHz.Count == bandCenterDb.Count)
        {
            barCount = RtaVerticalBarPlotHelper.SyncBars(
                model,
                bandCenterFreqHz,
                bandCenterDb,
                plotBottomY,
                showBars);
        }
        else
        {
            RtaVerticalBarPlotHelper.ClearBars(model);
        }

        var lineFallback = false;
        // In bars-only mode, when no bar could be drawn and the measured series has at least 8
        // points, the hidden line is turned back on so the chart is not blank; the result reports
        // that this happened.
        if (forceLineWhenBarsEmpty && showBars && !showLine && barCount == 0
            && measured is { Points.Count: >= 8 })
        {
            lineFallback = true;
            measured.LineStyle = LineStyle.Solid;
            measured.StrokeThickness = 1.2;
            measured.Color = GalbevelThemeManager.ChartPalette.TraceRtaLine;
            measured.IsVisible = true;
        }

        // Runs after the line styling, so the coherence, raw and target series end up hidden
        // whatever the mode set.
        if (operatorCleanView)
            ApplyRtaOperatorCleanView(model);

        // Passing false asks OxyPlot to redraw without refreshing data from item sources, since
        // the series points were set directly.
        model.InvalidatePlot(false);
        return new RtaMeasuredLineStyleResult(barCount, lineFallback);
    }

    /// <summary>
    /// Removes the 0 dB reference line and hides coherence, raw measured and target lines, leaving
    /// the measured trace and bars.
    /// </summary>
    public static void ApplyRtaOperatorCleanView(PlotModel model)
    {
        RemoveRtaZeroDbLine(model);
        foreach (var line in model.Series.OfType<LineSeries>())
        {
            if (IsCoherenceDisplaySeries(line)
                || line.Title == SeriesMeasuredRawTitle
                || line.Title == SeriesTargetTitle)
                line.IsVisible = false;
        }
    }

    private static LineSeries EnsureRtaBandMarkerSeries(PlotModel model)
    {
        var existing = model.Series.OfType<LineSeries>()
            .FirstOrDefault(s => s.Title == SeriesRtaBandMarkerTitle);
        if (existing != null)
            return existing;

        var series = new LineSeries
        {
            Title = SeriesRtaBandMarkerTitle,
            Color = C(122, 200, 255),
            StrokeThickness = 0,
            MarkerType = MarkerType.Circle,
            MarkerSize = 2.5,
            LineStyle = LineStyle.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            IsVisible = false,
            RenderInLegend = false
        };
        model.Series.Add(series);
        return series;
    }

    /// <summary>
    /// Returns true when any axis property or the zero line changed; the out values are the range
    /// the axis was set to, and stay NaN only when there is no left axis.
    /// </summary>
    public static bool TryApplyRtaMagnitudeAxisStyle(
        PlotModel model,
        RtaDisplayLevelMode mode,
        double scrollDb,
        out double appliedMinY,
        out double appliedMaxY,
        bool useSmaartBarsLevelScale = false,
        RtaChartAxisScaleHelper.AxisScaleSpec? axisScaleOverride = null)
    {
        appliedMinY = double.NaN;
        appliedMaxY = double.NaN;
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (yAxis == null)
            return false;

        // An explicit scale wins; otherwise the Smaart live scale is used when requested, else the
        // scale for the level mode.
        var scale = axisScaleOverride
            ?? (useSmaartBarsLevelScale
                ? RtaChartAxisScaleHelper.ResolveSmaartLiveVisualScale()
                : RtaChartAxisScaleHelper.Resolve(mode));
        var view = RtaChartAxisScaleHelper.ResolveViewRange(scale, scrollDb);
        var minY = view.Min;
        var maxY = view.Max;
        // Fallback steps are 12/6 dB for the Smaart scale and 6/3 dB otherwise.
        var (major, minorStep) = RtaChartAxisScaleHelper.SanitizeSteps(
            scale.MajorStep,
            scale.MinorStep,
            useSmaartBarsLevelScale ? 12.0 : 6.0,
            useSmaartBarsLevelScale ? 6.0 : 3.0);
        appliedMinY = minY;
        appliedMaxY = maxY;

        var changed = false;
        if (!string.Equals(yAxis.Title, scale.Title, StringComparison.Ordinal))
        {
            yAxis.Title = scale.Title;
            changed = true;
        }

        // Gridline styles, colors and thicknesses are written only inside this branch, that is,
        // when the tick steps differ from the current ones.
        if (Math.Abs(yAxis.MajorStep - major) > 1e-6 || Math.Abs(yAxis.MinorStep - minorStep) > 1e-6)
        {
            yAxis.MajorStep = major;
            yAxis.MinorStep = minorStep;
            yAxis.MajorGridlineStyle = LineStyle.Solid;
            yAxis.MinorGridlineStyle = LineStyle.Dot;
            yAxis.MajorGridlineColor = useSmaartBarsLevelScale ? RtaSmaartGrid : GridMajor;
            yAxis.MinorGridlineColor = useSmaartBarsLevelScale ? RtaSmaartGrid : GridMinor;
            yAxis.MajorGridlineThickness = useSmaartBarsLevelScale ? 0.75 : 1.0;
            yAxis.MinorGridlineThickness = useSmaartBarsLevelScale ? 0.5 : 0.85;
            if (useSmaartBarsLevelScale)
            {
                yAxis.TitleColor = RtaSmaartLabel;
                yAxis.TextColor = RtaSmaartLabel;
                yAxis.TicklineColor = RtaSmaartPlotBorder;
                yAxis.AxislineColor = RtaSmaartPlotBorder;
            }
            changed = true;
        }

        // Both the configured and the actual limits are compared, so a view moved by user pan or
        // zoom is pulled back to the resolved range even when Minimum and Maximum already match.
        if (Math.Abs(yAxis.Minimum - minY) > 1e-6
            || Math.Abs(yAxis.Maximum - maxY) > 1e-6
            || Math.Abs(yAxis.ActualMinimum - minY) > 1e-6
            || Math.Abs(yAxis.ActualMaximum - maxY) > 1e-6)
        {
            ApplyLinearAxisViewRange(yAxis, minY, maxY);
            changed = true;
        }

        // ApplyLinearAxisViewRange ignores an inverted or non-finite range, so an axis still left
        // without a valid span is reset to the scale's full MinY..MaxY, and the out values are
        // updated to match.
        if (yAxis.Minimum >= yAxis.Maximum)
        {
            ApplyLinearAxisViewRange(yAxis, scale.MinY, scale.MaxY);
            appliedMinY = scale.MinY;
            appliedMaxY = scale.MaxY;
            changed = true;
        }

        // Re-checks the steps after the range changes and also forces them back when either step
        // is zero or negative.
        if (Math.Abs(yAxis.MajorStep - major) > 1e-6 || Math.Abs(yAxis.MinorStep - minorStep) > 1e-6
            || yAxis.MajorStep <= 0 || yAxis.MinorStep <= 0)
        {
            yAxis.MajorStep = major;
            yAxis.MinorStep = minorStep;
            changed = true;
        }

        if (useSmaartBarsLevelScale)
        {
            yAxis.MinimumMajorStep = 1.0;
            yAxis.MinimumMinorStep = 3.0;
        }

        // The 0 dB line is wanted only when the scale asks for it and 0 lies strictly inside the
        // range; for example -60..0 gets no line.
        var wantZero = scale.EmphasizeZeroDbLine && minY < 0 && maxY > 0;
        var hasZero = model.Annotations.OfType<LineAnnotation>()
            .Any(a => Equals(a.Tag, TagRtaZeroDbLine));
        // Annotations are touched only when the wanted and present states differ, which keeps the
        // changed flag false on repeat calls.
        if (wantZero != hasZero)
        {
            EnsureRtaZeroDbLine(model, wantZero);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Runs OxyPlot tick generation for the current major and minor steps with a cap of 1000 ticks
    /// and discards the values; any exception from that generation reaches the caller.
    /// </summary>
    public static void ValidateRtaAxisTickGeneration(PlotModel model)
    {
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left)
            ?? throw new InvalidOperationException("Missing magnitude Y axis.");

        var major = yAxis.MajorStep;
        var minor = yAxis.MinorStep;
        // Non-finite or non-positive steps are replaced by 12 and 6 before generating ticks.
        if (!double.IsFinite(major) || major <= 0)
            major = 12.0;
        if (!double.IsFinite(minor) || minor <= 0)
            minor = 6.0;

        var min = yAxis.Minimum;
        var max = yAxis.Maximum;
        if (!double.IsFinite(min) || !double.IsFinite(max) || min >= max)
        {
            min = -84.0;
            max = DefaultDbAxisMin;
        }

        _ = AxisUtilities.CreateTickValues(min, max, major, 1000);
        _ = AxisUtilities.CreateTickValues(min, max, minor, 1000);
    }

    /// <summary>
    /// With active true it applies the RTA margins, face, border and label colors and clears the
    /// ISO frequency axis titles; with active false it restores the default margins and chrome and
    /// the "Frequency (Hz)" title; it returns whether anything changed.
    /// </summary>
    public static bool TryApplyRtaSmaartLiveChartChrome(PlotModel model, bool active)
    {
        var changed = false;
        if (active)
        {
            var margins = ChartPlotAreaOverlayPlacementHelper.ResolveRtaMagnitudePlotMargins();
            if (!PlotMarginsEquals(model.PlotMargins, margins))
            {
                model.PlotMargins = margins;
                changed = true;
            }
            if (model.PlotAreaBackground != RtaSmaartPlotFace)
            {
                model.PlotAreaBackground = RtaSmaartPlotFace;
                changed = true;
            }
            if (model.PlotAreaBorderColor != RtaSmaartPlotBorder)
            {
                model.PlotAreaBorderColor = RtaSmaartPlotBorder;
                // The border thickness is reset to 1 only together with a border color change.
                model.PlotAreaBorderThickness = new OxyThickness(1);
                changed = true;
            }
            if (model.TextColor != RtaSmaartLabel)
            {
                model.TextColor = RtaSmaartLabel;
                changed = true;
            }

            foreach (var axis in model.Axes)
            {
                if (axis is IsoPreferredFrequencyLogAxis iso && !string.IsNullOrEmpty(iso.Title))
                {
                    iso.Title = string.Empty;
                    changed = true;
                }
            }
        }
        else
        {
            var restoreMargins = ChartPlotAreaOverlayPlacementHelper.DefaultMagnitudePlotMargins;
            if (!PlotMarginsEquals(model.PlotMargins, restoreMargins))
            {
                model.PlotMargins = restoreMargins;
                changed = true;
            }
            // Restoration is evaluated before the OR so it always runs, even when the margins have
            // already changed.
            changed = RestoreDefaultChartChrome(model) || changed;
            foreach (var axis in model.Axes.OfType<IsoPreferredFrequencyLogAxis>())
            {
                if (axis.Title != "Frequency (Hz)")
                {
                    axis.Title = "Frequency (Hz)";
                    changed = true;
                }
            }
        }

        return changed;
    }

    private static bool RestoreDefaultChartChrome(PlotModel model)
    {
        var changed = false;
        if (model.PlotAreaBackground != PlotFace)
        {
            model.PlotAreaBackground = PlotFace;
            changed = true;
        }
        if (model.PlotAreaBorderColor != PlotBorder)
        {
            model.PlotAreaBorderColor = PlotBorder;
            model.PlotAreaBorderThickness = new OxyThickness(1);
            changed = true;
        }
        if (model.TextColor != LabelBright)
        {
            model.TextColor = LabelBright;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Delegates with zero scroll and the mode's default scale, and discards the applied range.
    /// </summary>
    public static void ApplyRtaMagnitudeAxisStyle(PlotModel model, RtaDisplayLevelMode mode, bool useDetailRange) =>
        TryApplyRtaMagnitudeAxisStyle(model, mode, 0, out _, out _);

    /// <summary>
    /// Sets both the configured limits and the current zoom, so the axis shows exactly minY..maxY;
    /// a non-finite or inverted range leaves the axis unchanged.
    /// </summary>
    public static void ApplyLinearAxisViewRange(LinearAxis axis, double minY, double maxY)
    {
        if (!double.IsFinite(minY) || !double.IsFinite(maxY) || minY >= maxY)
            return;
        axis.Minimum = minY;
        axis.Maximum = maxY;
        axis.Zoom(minY, maxY);
    }

    /// <summary>
    /// Puts back the plain 6/3 dB level axis, removes the 0 dB line and switches the chart chrome
    /// out of the RTA look.
    /// </summary>
    public static void RestoreDefaultMagnitudeAxisStyle(PlotModel model)
    {
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (yAxis == null)
            return;
        yAxis.Title = "Level (dB)";
        yAxis.MajorStep = 6.0;
        yAxis.MinorStep = 3.0;
        yAxis.MajorGridlineStyle = LineStyle.Solid;
        yAxis.MinorGridlineStyle = LineStyle.Dot;
        yAxis.MajorGridlineColor = GridMajor;
        yAxis.MinorGridlineColor = GridMinor;
        yAxis.TitleColor = LabelMuted;
        yAxis.TextColor = LabelBright;
        yAxis.TicklineColor = C(120, 136, 160);
        yAxis.AxislineColor = PlotBorder;
        RemoveRtaZeroDbLine(model);
        TryApplyRtaSmaartLiveChartChrome(model, false);
    }

    private static void EnsureRtaZeroDbLine(PlotModel model, bool visible)
    {
        // Always removes first, so at most one tagged 0 dB line exists after the call.
        RemoveRtaZeroDbLine(model);
        if (!visible)
            return;
        model.Annotations.Add(new LineAnnotation
        {
            Tag = TagRtaZeroDbLine,
            Type = LineAnnotationType.Horizontal,
            Y = 0,
            Layer = AnnotationLayer.BelowSeries,
            Color = GalbevelThemeManager.ChartPalette.ZeroLine,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 1.2
        });
    }

    private static void RemoveRtaZeroDbLine(PlotModel model)
    {
        // Walks backwards so that RemoveAt does not shift the next item past the loop index.
        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (model.Annotations[i] is LineAnnotation la
                && la.Tag is string t
                && t == TagRtaZeroDbLine)
                model.Annotations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Fits the visible line series (excluding coherence and phase) into a range in 6 dB steps;
    /// with no data it falls back to the default dB axis, and a flat trace leaves the axis as it
    /// is.
    /// </summary>
    private static void AdjustDbAxisToAllLineSeries(PlotModel model)
    {
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (yAxis == null) return;

        var allYs = model.Series.OfType<LineSeries>()
            .Where(s => s.IsVisible && s.Points.Count > 0)
            .Where(s => !IsCoherenceDisplaySeries(s))
            .Where(s => !IsPhaseDisplaySeries(s))
            .SelectMany(s => s.Points.Select(p => p.Y))
            .Where(y => !double.IsNaN(y) && !double.IsInfinity(y))
            .ToList();

        if (allYs.Count == 0)
        {
            ApplyLinearAxisViewRange(yAxis, DefaultDbAxisMin, DefaultDbAxisMax);
            return;
        }

        var dataMin = allYs.Min();
        var dataMax = allYs.Max();
        if (dataMax <= dataMin)
            return;

        var dataSpan = dataMax - dataMin;
        var padding = Math.Max(4.5, dataSpan * 0.12);

        double newMin;
        double newMax;
        // Quiet data, whose peak is below -6 dB, is framed around -60 dB. For data from -80 to
        // -50: the padding is 4.5, the half-span is max(39, 42)/2 = 21, the view grows from
        // -81..-39 to -84.5..-39, and it snaps to -90..-36.
        if (dataMax < -6)
        {
            var halfSpan = Math.Max(dataSpan + 2 * padding, 42) * 0.5;
            newMin = -60 - halfSpan;
            newMax = -60 + halfSpan;
            newMin = Math.Min(newMin, dataMin - padding);
            newMax = Math.Max(newMax, dataMax + padding);
        }
        else
        {
            // Louder data is padded on both sides; for -3..2 the padding is 4.5, giving -7.5..6.5,
            // which snaps to -12..12.
            newMin = dataMin - padding;
            newMax = dataMax + padding;
        }

        newMin = Math.Floor(newMin / 6) * 6;
        newMax = Math.Ceiling(newMax / 6) * 6;
        // Views narrower than 18 dB are widened around their midpoint; for data 0..1 the snapped
        // -6..6 becomes -9..9.
        if (newMax - newMin < 18)
        {
            var mid = (newMin + newMax) * 0.5;
            newMin = mid - 9;
            newMax = mid + 9;
        }

        // The final view is held within -126..54 dB; only the zoom is set here, and Minimum and
        // Maximum keep their values.
        newMin = Math.Max(newMin, -126);
        newMax = Math.Min(newMax, 54);
        if (newMax <= newMin)
            return;

        yAxis.Zoom(newMin, newMax);
    }

    /// <summary>
    /// Yields count values evenly spaced in log10 between min and max, both included; min and max
    /// must be positive. For 20, 20000 and count 4 this gives 20, 200, 2000 and 20000.
    /// </summary>
    private static IEnumerable<double> LogSpace(double min, double max, int count)
    {
        var lo = Math.Log10(min);
        var hi = Math.Log10(max);
        for (var i = 0; i < count; i++)
        {
            var t = (double)i / (count - 1);
            yield return Math.Pow(10, lo + (hi - lo) * t);
        }
    }

    /// <summary>
    /// Reuses the phase tools impulse thumbnail model and relabels it as a time-in-ms against dB
    /// plot with a 0..20 ms view, each axis only when it exists.
    /// </summary>
    public static PlotModel CreateDelayFinderEtcModel()
    {
        var model = CreatePhaseToolsImpulseThumbnailModel();
        var timeAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position is AxisPosition.Bottom);
        if (timeAxis != null)
        {
            timeAxis.Minimum = 0;
            timeAxis.Maximum = 20;
            timeAxis.Title = "Time (ms)";
        }
        var yAxis = model.Axes.OfType<LinearAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (yAxis != null)
            yAxis.Title = "Level (dB)";
        return model;
    }
}
