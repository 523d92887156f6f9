/*
 * Manages overlay series on OxyPlot frequency-response plots. One overlay is a coherence trace on
 * a hidden 0–1 axis drawn in the top quarter of the plot. The others are manual EQ, predicted
 * response, EQ correction, room average and snapshot line series. Series are found by title or by
 * the IsNoiseTfCoherenceSeries predicate and created lazily by the Ensure methods. The Apply and
 * Update methods first ensure their series exists, then replace its points; null, empty or
 * length-mismatched inputs leave the series empty and hidden. The coherence path copies data
 * through a shared scratch buffer, drops frequencies rejected by the display frequency policy, and
 * records buffer and series activity in UiPerformanceCounters.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using OxyColors = OxyPlot.OxyColors;
using EdgeRenderingMode = OxyPlot.EdgeRenderingMode;
using MarkerType = OxyPlot.MarkerType;
using LineStyle = OxyPlot.LineStyle;
using MineLix.Services.Ui;

namespace MineLix.Services;

public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// The axis spans a fixed 0–1 range on only the top quarter of the plot area (StartPosition
    /// 0.75 to EndPosition 1.0). This lets the coherence trace sit above the magnitude curves
    /// without changing their scale. Every visible part is hidden or made transparent, and zoom and
    /// pan are disabled, so user interaction with the plot cannot rescale this axis.
    /// </summary>
    private static void ConfigureNoiseTfCoherenceAxis(LinearAxis axis)
    {
        axis.Key = NoiseTfCoherenceAxisKey;
        axis.Position = AxisPosition.Right;
        axis.Minimum = 0;
        axis.Maximum = 1;
        axis.StartPosition = 0.75;
        axis.EndPosition = 1.0;

        axis.IsAxisVisible = false;
        axis.IsZoomEnabled = false;
        axis.IsPanEnabled = false;
        axis.TickStyle = TickStyle.None;
        axis.TextColor = OxyColors.Transparent;
        axis.TitleColor = OxyColors.Transparent;
        axis.AxislineColor = OxyColors.Transparent;
        axis.TicklineColor = OxyColors.Transparent;
        axis.MajorGridlineStyle = LineStyle.None;
        axis.MinorGridlineStyle = LineStyle.None;
        axis.Title = string.Empty;
        axis.Layer = OxyPlot.Axes.AxisLayer.AboveSeries;
    }

    /// <summary>
    /// Assigns MagnitudeFrequencyAxisKey to the first bottom logarithmic axis, so series whose
    /// XAxisKey is that key bind to it. If the model has no such axis, nothing changes. The key is
    /// written only when it differs from the expected value.
    /// </summary>
    public static void EnsureMagnitudeFrequencyAxisKey(PlotModel model)
    {
        var bottom = model.Axes.OfType<LogarithmicAxis>()
            .FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        if (bottom == null)
            return;
        if (string.IsNullOrEmpty(bottom.Key) || !string.Equals(bottom.Key, MagnitudeFrequencyAxisKey, StringComparison.Ordinal))
            bottom.Key = MagnitudeFrequencyAxisKey;
    }

    /// <summary>
    /// The axis is ensured before the series so the YAxisKey set below has an axis to resolve
    /// against. An existing series is retitled and restyled on every call, so style settings also
    /// reach series created earlier.
    /// </summary>
    public static void EnsureNoiseTfCoherenceSeries(PlotModel model)
    {
        EnsureNoiseTfCoherenceAxis(model);

        var ls = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries);
        if (ls == null)
        {
            ls = new LineSeries { Title = "Coherence γ²" };
            ls.YAxisKey = NoiseTfCoherenceAxisKey;
            ls.XAxisKey = MagnitudeFrequencyAxisKey;
            ls.IsVisible = true;
            ApplyNoiseTfCoherenceSeriesStyle(ls);

            model.Series.Add(ls);
            // Counters are recorded only when a new series is created, not when an existing one is
            // reused.
            UiPerformanceCounters.RecordSeriesRebuild();
            UiPerformanceCounters.RecordSeriesCollectionAdd();
        }
        else
        {
            ls.Title = "Coherence γ²";
            ApplyNoiseTfCoherenceSeriesStyle(ls);
        }

        // Other line series titled with the standard or legacy coherence title, but not matched by
        // IsNoiseTfCoherenceSeries, are emptied and hidden rather than removed. This keeps only
        // one coherence trace on screen.
        foreach (var legacy in model.Series.OfType<LineSeries>()
                     .Where(s => !IsNoiseTfCoherenceSeries(s)
                         && (s.Title == SeriesCoherenceTitle
                             || s.Title == LegacyCoherenceSeriesTitle01)))
        {
            legacy.Points.Clear();
            legacy.IsVisible = false;
        }

        BringCoherenceSeriesToFront(model, ls);
    }

    private static void ApplyNoiseTfCoherenceSeriesStyle(LineSeries ls)
    {
        // Both axis keys are reassigned here as well, so restyling an existing series also
        // restores its axis bindings.
        ls.Color = OxyColor.FromRgb(229, 57, 53);
        ls.StrokeThickness = 2.0;
        ls.LineStyle = LineStyle.Solid;
        ls.MarkerType = MarkerType.None;
        ls.BrokenLineStyle = LineStyle.Solid;
        ls.RenderInLegend = true;
        ls.EdgeRenderingMode = EdgeRenderingMode.PreferGeometricAccuracy;
        ls.TrackerFormatString = "Coherence γ²\n{X:0.##} Hz\n{Y:0.00}";
        ls.YAxisKey = NoiseTfCoherenceAxisKey;
        ls.XAxisKey = MagnitudeFrequencyAxisKey;
        // A null interpolation algorithm draws straight segments between samples, with no
        // smoothing that could overshoot the 0–1 range.
        ls.InterpolationAlgorithm = null;
    }

    /// <summary>
    /// Updates the live plot coherence trace from display coherence γ²Display (0–1).
    /// Callers must supply display-space coherence (legacy coherenceLevel01), not
    /// scientific magnitude-squared coherence. Do not use analysis.Coherence.Magnitude.
    /// </summary>
    public static void ApplyNoiseTfCoherenceOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceDisplay01,
        bool visible = true,
        bool deferPlotInvalidation = false,
        double? magnitudeAxisMinDb = null,
        double? magnitudeAxisMaxDb = null)
    {
        // The series is looked up again after Ensure, and the method returns if the predicate does
        // not match anything.
        EnsureNoiseTfCoherenceSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries);
        if (series == null)
            return;

        // Null, empty or length-mismatched inputs clear the trace and hide it. The point-clear
        // counter is recorded only when there were points to discard.
        if (frequenciesHz == null || coherenceDisplay01 == null || frequenciesHz.Count == 0 ||
            frequenciesHz.Count != coherenceDisplay01.Count)
        {
            if (series.Points.Count > 0)
            {
                series.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }
            series.IsVisible = false;
            // deferPlotInvalidation lets a caller batch several overlay updates and invalidate the
            // plot once.
            if (!deferPlotInvalidation)
                model.InvalidatePlot(true);
            return;
        }

        // A shared scratch buffer is reused across calls. Its capacity before and after
        // EnsureCapacity decides which counter is recorded. For example, a first call with 200
        // frequencies on a 0-capacity buffer records a create. Any later call on a buffer that
        // already had capacity records a reuse, even if the buffer had to grow.
        var scratch = LiveChartDisplayScratch.CoherenceOverlay;
        int priorCapacity = scratch.Capacity;
        scratch.EnsureCapacity(frequenciesHz.Count);
        if (priorCapacity == 0 && scratch.Capacity > 0)
            UiPerformanceCounters.RecordCoherenceBufferCreate(0L);
        else if (priorCapacity > 0)
            UiPerformanceCounters.RecordCoherenceBufferReuse();

        var xBuffer = scratch.X;
        var yBuffer = scratch.Y;

        int count = 0;
        // Frequencies rejected by IsFrequencyVisible are skipped, and kept points are packed at
        // the front of both buffers. As a result, count can end up smaller than the input length.
        // Finite coherence values are clamped: 1.2 becomes 1.0 and -0.1 becomes 0.0. Non-finite
        // values become NaN.
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            double freq = frequenciesHz[i];
            double coh = coherenceDisplay01[i];
            if (!AudioMeasurementDisplayFrequencyPolicy.IsFrequencyVisible(freq))
                continue;

            xBuffer[count] = freq;
            yBuffer[count] = double.IsFinite(coh) ? Math.Clamp(coh, 0.0, 1.0) : double.NaN;
            count++;
        }

        // Only the first count entries of the buffers are valid, and count is passed explicitly to
        // the point updater.
        scratch.SetCount(count);
        OxyPlotSeriesPointUpdater.UpdateXyInPlace(
            series,
            xBuffer,
            yBuffer,
            count);

        // The series is shown only when the caller asks for it and at least one point survived
        // filtering. If every frequency was filtered out, the trace stays hidden even with visible
        // set to true.
        series.IsVisible = visible && series.Points.Count > 0;
        BringCoherenceSeriesToFront(model, series);
        if (!deferPlotInvalidation)
            model.InvalidatePlot(true);
    }

    /// <summary>
    /// Replaces coherence overlay data with 9 points at 0.95 for axis probes.
    /// </summary>
    public static void ApplyNoiseTfCoherenceSyntheticProbe(PlotModel model, bool visible = true) =>
        ApplyNoiseTfCoherenceOverlay(model,
            new[] { 31.5, 50, 100, 200, 500, 1000, 5000, 10000, 16000 },
            new[] { 0.95, 0.95, 0.95, 0.95, 0.95, 0.95, 0.95, 0.95, 0.95 },
            visible);

    /// <summary>
    /// Visibility still depends on having points, so requesting true cannot show an empty trace.
    /// Unlike the Apply path, this method always invalidates the plot.
    /// </summary>
    public static void SetNoiseTfCoherenceOverlayVisible(PlotModel model, bool visible)
    {
        EnsureNoiseTfCoherenceSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries);
        if (series == null)
            return;
        series.IsVisible = visible && series.Points.Count > 0;
        model.InvalidatePlot(true);
    }

    public static bool NoiseTfCoherenceOverlayHasPoints(PlotModel model)
        => model.Series.OfType<LineSeries>().Any(s => IsNoiseTfCoherenceSeries(s) && s.Points.Count > 0);

    /// <summary>
    /// When no series matches, this returns false and series is null despite the non-nullable out
    /// type.
    /// </summary>
    public static bool TryGetNoiseTfCoherenceSeries(PlotModel model, out LineSeries series)
    {
        series = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries)!;
        return series != null;
    }

    public static bool IsNoiseTfCoherenceSeriesAttached(PlotModel model)
        => model.Series.OfType<LineSeries>().Any(IsNoiseTfCoherenceSeries);

    public static bool IsNoiseTfCoherenceAxisAttached(PlotModel model)
        => model.Axes.OfType<LinearAxis>().Any(a =>
            string.Equals(a.Key, NoiseTfCoherenceAxisKey, StringComparison.Ordinal));

    /// <summary>
    /// Reports the coherence series' point counts, Y range, X endpoints, visibility, axis keys and
    /// style. When no series exists, it returns fixed placeholder values, with NaN for the range
    /// fields.
    /// </summary>
    public static NoiseTfCoherenceRenderDiagnostics CaptureNoiseTfCoherenceRenderDiagnostics(
        PlotModel model)
    {
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries);
        bool axisAttached = IsNoiseTfCoherenceAxisAttached(model);
        if (series == null)
        {
            return new NoiseTfCoherenceRenderDiagnostics(
                0,
                0,
                double.NaN,
                double.NaN,
                double.NaN,
                double.NaN,
                false,
                axisAttached,
                false,
                string.Empty,
                string.Empty,
                0.0,
                LineStyle.None,
                OxyColors.Transparent,
                false);
        }

        int finite = 0;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        double firstX = double.NaN;
        double lastX = double.NaN;
        // Only points with both X and Y finite are counted. firstX and lastX are taken in point
        // order, not as a minimum and maximum. For example, points (20,NaN), (50,0.4), (100,0.9)
        // give finite 2, minY 0.4, maxY 0.9, firstX 50 and lastX 100.
        foreach (var point in series.Points)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                continue;
            finite++;
            if (point.Y < minY)
                minY = point.Y;
            if (point.Y > maxY)
                maxY = point.Y;
            if (!double.IsFinite(firstX))
                firstX = point.X;
            lastX = point.X;
        }

        // With no finite points, the infinity seeds are replaced by NaN so the result matches the
        // no-series case.
        if (finite == 0)
        {
            minY = double.NaN;
            maxY = double.NaN;
        }

        // The last argument reports whether the series is currently attached to this same model.
        return new NoiseTfCoherenceRenderDiagnostics(
            series.Points.Count,
            finite,
            minY,
            maxY,
            firstX,
            lastX,
            true,
            axisAttached,
            series.IsVisible,
            series.YAxisKey ?? string.Empty,
            series.XAxisKey ?? string.Empty,
            series.StrokeThickness,
            series.LineStyle,
            series.Color,
            ReferenceEquals(series.PlotModel, model));
    }

    /// <summary>
    /// Empties and hides the coherence series but keeps it in the model. It then removes every
    /// linear axis carrying the coherence key, iterating backwards so RemoveAt does not shift
    /// indices that are still to be visited.
    /// </summary>
    public static void ClearNoiseTfCoherenceOverlay(
        PlotModel model,
        bool deferPlotInvalidation = false)
    {
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(IsNoiseTfCoherenceSeries);
        if (series != null)
        {
            series.Points.Clear();
            series.IsVisible = false;
        }

        for (int i = model.Axes.Count - 1; i >= 0; i--)
        {
            if (model.Axes[i] is LinearAxis axis &&
                string.Equals(axis.Key, NoiseTfCoherenceAxisKey, StringComparison.Ordinal))
            {
                model.Axes.RemoveAt(i);
            }
        }
        if (!deferPlotInvalidation)
            model.InvalidatePlot(true);
    }

    /// <summary>
    /// Removes every annotation tagged with the coherence status tag. The static Equals handles
    /// annotations whose Tag is null.
    /// </summary>
    private static void ClearCoherenceStatusAnnotation(PlotModel model)
    {
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (Equals(model.Annotations[i].Tag, TagCoherenceStatusLabel))
                model.Annotations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns a log-spaced vector of <paramref name="pointCount"/> frequencies
    /// from 31.5 Hz to 20 kHz — the default display range for all plots.
    /// </summary>
    public static double[] GetDefaultFrequencyGrid(int pointCount = 256)
    {
        return LogSpace(DefaultFreqAxisMin, DefaultFreqAxisMax, pointCount).ToArray();
    }

    // ───────────────────────── Manual EQ overlay ─────────────────────────

    public static void EnsureManualEqSeries(PlotModel model)
    {
        // Only the combined EQ title is checked. If that series exists, the method returns before
        // adding the node series and before ensuring the predicted-response and correction series.
        if (model.Series.Any(s => s.Title == SeriesManualEqCombinedTitle))
            return;

        var eq = new LineSeries
        {
            Title = SeriesManualEqCombinedTitle,
            Color = Ca(230, 224, 64, 255),
            StrokeThickness = 1.65,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true,
            TrackerFormatString = "Manual EQ\n{X:0} Hz\n{Y:0.00} dB",
        };

        var nodes = new ScatterSeries
        {
            Title = SeriesManualEqNodesTitle,
            MarkerType = MarkerType.Circle,
            MarkerSize = 5.5,
            MarkerFill = Ca(250, 244, 112, 255),
            MarkerStroke = C(96, 64, 160),
            MarkerStrokeThickness = 1.0,
            IsVisible = false,
            RenderInLegend = true,
            TrackerFormatString = "Band\n{X:0} Hz\n{Y:0.00} dB",
        };

        var selected = new ScatterSeries
        {
            Title = SeriesManualEqSelectedNodeTitle,
            MarkerType = MarkerType.Circle,
            MarkerSize = 8.0,
            MarkerFill = Ca(255, 255, 176, 64),
            MarkerStroke = C(255, 224, 128),
            MarkerStrokeThickness = 1.25,
            IsVisible = false,
            RenderInLegend = false,
            TrackerFormatString = "Selected\n{X:0} Hz\n{Y:0.00} dB",
        };

        // OxyPlot draws series in collection order, so the selected-node marker is added last
        // among these three and renders over the band nodes and the curve.
        model.Series.Add(eq);
        model.Series.Add(nodes);
        model.Series.Add(selected);
        // Both calls are idempotent by title, so calling them here is harmless if the series
        // already exist.
        EnsurePredictedResponseSeries(model);
        EnsureEqCorrectionSeries(model);
    }

    public static void EnsurePredictedResponseSeries(PlotModel model)
    {
        if (model.Series.Any(s => s.Title == SeriesPredictedResponseTitle))
            return;

        var predicted = new LineSeries
        {
            Title = SeriesPredictedResponseTitle,
            Color = Ca(240, 92, 245, 138),
            StrokeThickness = 1.9,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true,
            TrackerFormatString = "Predicted Response\n{X:0} Hz\n{Y:0.00} dB",
        };

        model.Series.Add(predicted);
    }

    public static void EnsureEqCorrectionSeries(PlotModel model)
    {
        if (model.Series.Any(s => s.Title == SeriesEqCorrectionTitle))
            return;

        var correction = new LineSeries
        {
            Title = SeriesEqCorrectionTitle,
            Color = Ca(235, 200, 106, 255),
            StrokeThickness = 1.35,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true,
            TrackerFormatString = "EQ Correction\n{X:0} Hz\n{Y:0.00} dB",
        };

        model.Series.Add(correction);
    }

    /// <summary>
    /// Old points are cleared before validation, so a hidden or invalid update never leaves a stale
    /// curve behind. Valid input is copied point for point, with no frequency filtering or value
    /// clamping.
    /// </summary>
    public static void UpdateEqCorrectionOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> correctionDb,
        bool visible)
    {
        EnsureEqCorrectionSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesEqCorrectionTitle);
        if (series == null) return;

        series.Points.Clear();
        // Passing visible false hides the curve and discards its data. Showing it again later
        // requires a fresh update with data.
        if (!visible || frequenciesHz == null || correctionDb == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != correctionDb.Count)
        {
            series.IsVisible = false;
            model.InvalidatePlot(true);
            return;
        }

        for (int i = 0; i < frequenciesHz.Count; i++)
            series.Points.Add(new DataPoint(frequenciesHz[i], correctionDb[i]));

        series.IsVisible = true;
        model.InvalidatePlot(true);
    }

    /// <summary>
    /// Follows the same clear, validate, copy and invalidate sequence as the EQ correction overlay,
    /// using the predicted-response series.
    /// </summary>
    public static void UpdatePredictedResponseOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> predictedDb,
        bool visible)
    {
        EnsurePredictedResponseSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesPredictedResponseTitle);
        if (series == null)
            return;

        series.Points.Clear();
        if (!visible || frequenciesHz == null || predictedDb == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != predictedDb.Count)
        {
            series.IsVisible = false;
            model.InvalidatePlot(true);
            return;
        }

        for (int i = 0; i < frequenciesHz.Count; i++)
            series.Points.Add(new DataPoint(frequenciesHz[i], predictedDb[i]));

        series.IsVisible = true;
        model.InvalidatePlot(true);
    }

    public static void EnsureRoomAverageSeries(PlotModel model)
    {
        if (model.Series.Any(s => s.Title == SeriesRoomAverageTitle)) return;

        model.Series.Add(new LineSeries
        {
            Title = SeriesRoomAverageTitle,
            Color = Ca(220, 107, 163, 255),
            StrokeThickness = 1.6,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true,
            TrackerFormatString = "Room Average\n{X:0} Hz\n{Y:0.00} dB"
        });
    }

    /// <summary>
    /// Uses the same clear, validate and copy steps as the other overlays, but this method never
    /// calls InvalidatePlot. The change appears on screen only after the caller invalidates the
    /// model.
    /// </summary>
    public static void UpdateRoomAverageOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> averageDb,
        bool visible)
    {
        EnsureRoomAverageSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesRoomAverageTitle);
        if (series == null) return;

        series.Points.Clear();
        if (!visible || frequenciesHz == null || averageDb == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != averageDb.Count)
        {
            series.IsVisible = false;
            return;
        }

        for (int i = 0; i < frequenciesHz.Count; i++)
            series.Points.Add(new DataPoint(frequenciesHz[i], averageDb[i]));
        series.IsVisible = true;
    }

    /// <summary>
    /// snapshotA chooses between the A and B titles and colours, so each snapshot slot gets one
    /// dashed series. Repeated calls for the same slot add nothing.
    /// </summary>
    public static void EnsureRoomEqSnapshotSeries(PlotModel model, bool snapshotA)
    {
        string title = snapshotA ? SeriesRoomEqSnapshotATitle : SeriesRoomEqSnapshotBTitle;
        if (model.Series.Any(s => s.Title == title)) return;

        model.Series.Add(new LineSeries
        {
            Title = title,
            Color = snapshotA
                ? Ca(200, 255, 193, 7)
                : Ca(200, 3, 169, 244),
            StrokeThickness = 1.4,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true
        });
    }
}
