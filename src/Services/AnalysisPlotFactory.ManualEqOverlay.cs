/*
 * Maintains the overlay traces on the analysis magnitude chart and builds the separate sweep-phase
 * chart. Every method finds its series by title, or the phase axis by key, on a shared PlotModel.
 * It clears and refills points, sets visibility, then invalidates the plot: passing true when data
 * changed and false when only styling or legend flags changed. Ensure methods create series lazily
 * and place them at fixed spots in the series list, so the raw measured trace sits after the
 * measured trace and its coherence trace, and the solver trace sits after the raw one. Legend
 * state is derived afterwards from which of a fixed set of overlays is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Services;

/// <summary>
/// Builds ISO-style log-frequency (base 10) magnitude plots — light stacked layout for the analysis chart.
/// </summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Applies Room EQ snapshot to the plot.
    /// </summary>
    public static void UpdateRoomEqSnapshotOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> snapshotDb,
        bool isSnapshotA,
        bool visible)
    {
        // The A or B series is ensured before lookup; if it still cannot be found by title, the
        // method returns and the plot is left unchanged.
        EnsureRoomEqSnapshotSeries(model, isSnapshotA);

        var title = isSnapshotA ? SeriesRoomEqSnapshotATitle : SeriesRoomEqSnapshotBTitle;
        var snapshotSeries = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == title);
        if (snapshotSeries == null) return;

        // Points are cleared before validation, so a hidden or rejected snapshot leaves an empty
        // series rather than stale data.
        snapshotSeries.Points.Clear();

        // Hiding, null lists, an empty list or mismatched lengths all hide the series. For
        // example, 512 frequencies against 511 dB values is rejected instead of being paired
        // partially.
        if (!visible || frequenciesHz == null || snapshotDb == null || frequenciesHz.Count == 0
            || frequenciesHz.Count != snapshotDb.Count)
        {
            snapshotSeries.IsVisible = false;
            return;
        }

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            // Frequencies rejected by the display policy are dropped rather than clamped, so the
            // plotted series can be shorter than the input.
            if (AudioMeasurementDisplayFrequencyPolicy.IsFrequencyVisible(frequenciesHz[i]))
                snapshotSeries.Points.Add(new DataPoint(frequenciesHz[i], snapshotDb[i]));
        }

        snapshotSeries.IsVisible = true;
    }

    public static void ApplyManualEqPredictedLegendState(PlotModel model)
    {
        // Becomes true only if at least one listed overlay is visible; otherwise the whole legend
        // box is hidden.
        var anyLegendSeries = false;
        foreach (var series in model.Series.OfType<LineSeries>())
        {
            // Only these seven titles may appear in the legend. Any other LineSeries is always
            // excluded, and scatter series are not touched at all.
            var isManualOverlay = series.Title is SeriesMeasuredTitle
                or SeriesCoherenceTitle
                or SeriesManualEqCombinedTitle
                or SeriesSimulatedTitle
                or SeriesTargetTitle
                or SeriesPredictedResponseTitle
                or SeriesEqCorrectionTitle;

            if (isManualOverlay)
            {
                // The legend entry follows visibility, so hidden overlays leave no legend rows
                // behind.
                series.RenderInLegend = series.IsVisible;
                if (series.IsVisible)
                    anyLegendSeries = true;
            }
            else
            {
                series.RenderInLegend = false;
            }
        }

        model.IsLegendVisible = anyLegendSeries;
        // False re-renders without updating data, since only legend flags changed.
        model.InvalidatePlot(false);
    }

    public static void SetManualEqSeriesVisible(PlotModel model, bool visible)
    {
        // Ensuring first means the three manual EQ series exist before their visibility is set.
        EnsureManualEqSeries(model);
        foreach (var series in model.Series)
        {
            // Matched across all series types: the combined line plus the nodes and selected-node
            // scatter series.
            if (series.Title is SeriesManualEqCombinedTitle or SeriesManualEqNodesTitle or SeriesManualEqSelectedNodeTitle)
                series.IsVisible = visible;
        }

        // Hiding also empties all three series. Showing them again therefore draws nothing until
        // UpdateManualEqOverlay refills them.
        if (!visible)
        {
            if (model.Series.FirstOrDefault(x => x.Title == SeriesManualEqCombinedTitle) is LineSeries combined)
                combined.Points.Clear();
            if (model.Series.FirstOrDefault(x => x.Title == SeriesManualEqNodesTitle) is ScatterSeries nodes)
                nodes.Points.Clear();
            if (model.Series.FirstOrDefault(x => x.Title == SeriesManualEqSelectedNodeTitle) is ScatterSeries selected)
                selected.Points.Clear();
        }

        model.InvalidatePlot(true);
    }

    public static void UpdateManualEqOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<(double X, double Y)> nodePoints,
        (double X, double Y)? selectedNode,
        bool visible)
    {
        EnsureManualEqSeries(model);
        var combined = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesManualEqCombinedTitle);
        var nodes = model.Series.OfType<ScatterSeries>().FirstOrDefault(s => s.Title == SeriesManualEqNodesTitle);
        var selected = model.Series.OfType<ScatterSeries>().FirstOrDefault(s => s.Title == SeriesManualEqSelectedNodeTitle);
        // All three series must be found with the expected types; if any is missing, the method
        // returns without changes.
        if (combined == null || nodes == null || selected == null)
            return;

        combined.Points.Clear();
        nodes.Points.Clear();
        selected.Points.Clear();

        // Hiding, an empty grid or mismatched lengths hide all three series and still redraw, so
        // the cleared state is shown.
        if (!visible || frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
        {
            combined.IsVisible = false;
            nodes.IsVisible = false;
            selected.IsVisible = false;
            model.InvalidatePlot(true);
            return;
        }

        // Unlike the snapshot and phase updates, every pair is plotted with no display-frequency
        // filtering.
        for (var i = 0; i < frequenciesHz.Count; i++)
            combined.Points.Add(new DataPoint(frequenciesHz[i], magnitudeDb[i]));
        combined.IsVisible = true;

        foreach (var p in nodePoints)
            nodes.Points.Add(new ScatterPoint(p.X, p.Y));
        // The combined curve stays visible even with zero nodes; only the node markers are hidden
        // then.
        nodes.IsVisible = nodePoints.Count > 0;

        // The selected node is drawn as its own one-point scatter series, so it can be styled
        // apart from the other nodes.
        if (selectedNode.HasValue)
        {
            var p = selectedNode.Value;
            selected.Points.Add(new ScatterPoint(p.X, p.Y));
            selected.IsVisible = true;
        }
        else
        {
            selected.IsVisible = false;
        }

        model.InvalidatePlot(true);
    }

    /// <summary>
    /// Changes only colours of the three manual EQ series. Points and visibility are left as they
    /// are.
    /// </summary>
    public static void SetManualEqDalvevoImportHighlight(PlotModel model, bool highlight)
    {
        EnsureManualEqSeries(model);
        var combined = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesManualEqCombinedTitle);
        var nodes = model.Series.OfType<ScatterSeries>().FirstOrDefault(s => s.Title == SeriesManualEqNodesTitle);
        var selected = model.Series.OfType<ScatterSeries>().FirstOrDefault(s => s.Title == SeriesManualEqSelectedNodeTitle);
        if (combined == null || nodes == null || selected == null)
            return;

        if (highlight)
        {
            combined.Color = OxyColor.FromArgb(255, 235, 176, 80);
            nodes.MarkerFill = OxyColor.FromArgb(255, 245, 192, 112);
            nodes.MarkerStroke = OxyColor.FromRgb(112, 48, 144);
            selected.MarkerFill = OxyColor.FromArgb(255, 255, 208, 144);
            selected.MarkerStroke = OxyColor.FromRgb(144, 80, 192);
        }
        else
        {
            combined.Color = OxyColor.FromArgb(255, 230, 224, 64);
            nodes.MarkerFill = OxyColor.FromArgb(255, 250, 244, 112);
            nodes.MarkerStroke = OxyColor.FromRgb(96, 64, 160);
            // In the normal state the selected node's fill has alpha 64, so it is mostly
            // transparent; the highlighted state uses an opaque fill.
            selected.MarkerFill = OxyColor.FromArgb(64, 255, 255, 176);
            selected.MarkerStroke = OxyColor.FromRgb(255, 224, 128);
        }

        // False is enough here because only colours changed, not data.
        model.InvalidatePlot(false);
    }

    public static void EnsureMeasuredSolverSeries(PlotModel model)
    {
        // Idempotent: calling again once the series exists does nothing.
        if (model.Series.OfType<LineSeries>().Any(s => s.Title == SeriesMeasuredSolverTitle))
            return;

        // Defaults to appending at the end. If a raw measured series exists, the solver series
        // goes directly after it, so the two are drawn one after the other.
        var insertAt = model.Series.Count;
        for (var i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is LineSeries ls && ls.Title == SeriesMeasuredRawTitle)
            {
                insertAt = i + 1;
                break;
            }
        }

        model.Series.Insert(insertAt, new LineSeries
        {
            Title = SeriesMeasuredSolverTitle,
            Color = OxyColor.FromRgb(0xc8, 0xa0, 0xff),
            StrokeThickness = 1.35,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            TrackerFormatString = "Measured (solver grid)\n{X:0} Hz\n{Y:0.00} dB",
        });
    }

    /// <summary>Stripped measured response on the dB grid (room EQ).</summary>
    public static void EnsureMeasuredRawSeries(PlotModel model)
    {
        // Idempotent, like the solver variant.
        if (model.Series.OfType<LineSeries>().Any(s => s.Title == SeriesMeasuredRawTitle))
            return;

        // Unlike the solver series, the default is index 0. Without a measured series, the raw
        // trace is inserted first and drawn beneath everything else.
        var insertAt = 0;
        for (var i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is LineSeries ls && ls.Title == SeriesMeasuredTitle)
            {
                insertAt = i + 1;
                if (insertAt < model.Series.Count)
                {
                    // A coherence series directly after the measured one is skipped, so measured
                    // and its coherence stay adjacent. For example, [Measured, Coherence, Target]
                    // gives insertAt = 2.
                    if (model.Series[insertAt] is LineSeries cohAfterMeasured
                        && IsCoherenceDisplaySeries(cohAfterMeasured))
                        insertAt++;
                }

                break;
            }
        }

        model.Series.Insert(insertAt, new LineSeries
        {
            Title = SeriesMeasuredRawTitle,
            Color = OxyColor.FromRgb(0x6b, 0xc4, 0xff),
            StrokeThickness = 1.5,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            TrackerFormatString = "Measured (raw)\n{X:0} Hz\n{Y:0.00} dB",
        });
    }

    public static void UpdateMeasuredRawSpectrum(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        bool adjustDbAxisToFit = false)
    {
        // The series is created even when the data below is rejected.
        EnsureMeasuredRawSeries(model);

        // Mismatched or empty input returns without clearing, so any previously plotted raw points
        // remain.
        if (frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
            return;

        // Points and the optional dB-axis fit are handed to ApplySpectrumSnapshot, keyed by the
        // raw series title.
        ApplySpectrumSnapshot(
            model,
            SeriesMeasuredRawTitle,
            frequenciesHz,
            magnitudeDb,
            adjustDbAxisToFit);
    }

    public static void SetMeasuredRawSeriesVisible(PlotModel model, bool visible)
    {
        // This does not ensure the series first, so it is a no-op until the raw series has been
        // created.
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(x => x.Title == SeriesMeasuredRawTitle);
        if (series == null)
            return;

        series.IsVisible = visible;
        // Hiding also clears points, so re-showing without an update draws nothing.
        if (!visible)
        {
            series.Points.Clear();
            series.IsVisible = false;
        }

        model.InvalidatePlot(true);
    }

    public static void UpdateMeasuredSolverSpectrum(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        bool adjustDbAxisToFit = false)
    {
        EnsureMeasuredSolverSeries(model);

        // As with the raw trace, invalid input keeps the existing solver points.
        if (frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
            return;

        ApplySpectrumSnapshot(
            model,
            SeriesMeasuredSolverTitle,
            frequenciesHz,
            magnitudeDb,
            adjustDbAxisToFit);
    }

    public static void SetMeasuredSolverSeriesVisible(PlotModel model, bool visible)
    {
        // Ensured first, unlike the raw variant, so hiding also creates the solver series if it is
        // absent.
        EnsureMeasuredSolverSeries(model);
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(x => x.Title == SeriesMeasuredSolverTitle);
        if (series == null)
            return;

        series.IsVisible = visible;
        if (!visible)
        {
            series.Points.Clear();
            series.IsVisible = false;
        }

        model.InvalidatePlot(true);
    }

    public static void UpdateSweepPhaseSpectrum(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        bool visible,
        string? phaseAxisTitle = null,
        double phaseAxisMinimum = -180d,
        double phaseAxisMaximum = 180d,
        Models.SweepQuality quality = Models.SweepQuality.Fast64k,
        double sampleRateHz = 0)
    {
        // Requires the sweep-phase series and the phase axis, as built by
        // CreateAnalysisPhaseChartModel; on other models the method returns silently.
        var series = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesSweepPhaseTitle);
        var axis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Key == PhaseAxisKey);
        if (series == null || axis == null)
            return;

        series.Points.Clear();
        // Invalid or hidden input hides both the series and the phase axis, leaving the axis and
        // its title untouched.
        if (!visible || frequenciesHz == null || phaseDegrees == null || frequenciesHz.Count == 0
            || frequenciesHz.Count != phaseDegrees.Count)
        {
            series.IsVisible = false;
            axis.IsAxisVisible = false;
            model.InvalidatePlot(true);
            return;
        }

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            // Visibility depends on sweep quality and sample rate, so the same frequency grid can
            // plot a different band; a sampleRateHz of 0 is passed through as is.
            if (AudioMeasurementDisplayFrequencyPolicy.IsSweepFrequencyVisible(frequenciesHz[i], quality, sampleRateHz))
                series.Points.Add(new DataPoint(frequenciesHz[i], phaseDegrees[i]));
        }

        // A null, empty or whitespace title falls back to the default label.
        axis.Title = string.IsNullOrWhiteSpace(phaseAxisTitle) ? "Phase (deg)" : phaseAxisTitle;
        axis.Minimum = phaseAxisMinimum;
        axis.Maximum = phaseAxisMaximum;
        // Steps are reset to 45/15 only when the span is 360 degrees within 1e-6, such as
        // -180..180 or 0..360. For a span like -90..90, the axis keeps whatever steps it already
        // had.
        if (double.IsFinite(phaseAxisMinimum) && double.IsFinite(phaseAxisMaximum)
            && Math.Abs(phaseAxisMaximum - phaseAxisMinimum - 360) < 1e-6)
        {
            axis.MajorStep = 45;
            axis.MinorStep = 15;
        }

        series.IsVisible = true;
        axis.IsAxisVisible = true;
        model.InvalidatePlot(true);
    }

    /// <summary>Dedicated sweep-phase chart (scroll-synced with the magnitude chart).</summary>
    public static PlotModel CreateAnalysisPhaseChartModel()
    {
        // A standalone model whose frequency axis, phase axis and series keys match the lookups in
        // UpdateSweepPhaseSpectrum.
        var plotModel = new PlotModel
        {
            PlotMargins = new OxyThickness(58, 12, 14, 6),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = StackedPhasePlotAreaBorder,
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            TitleColor = LabelMuted,
            IsLegendVisible = true,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 10,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
        };

        plotModel.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendPlacement = LegendPlacement.Inside,
            LegendOrientation = LegendOrientation.Vertical,
            LegendBackground = MineLix.Services.Ui.GalbevelThemeManager.ChartPalette.LegendBackground,
            LegendBorder = PlotBorder,
            LegendSymbolLength = 10,
            LegendSymbolMargin = 0,
            LegendItemSpacing = 0,
            LegendPadding = 1,
            LegendMargin = 1,
        });

        // Labels are blanked by the formatter and tick sizes are zero, so this axis shows only
        // gridlines. It has its own key, separate from the magnitude chart's axis.
        plotModel.Axes.Add(new IsoPreferredFrequencyLogAxis
        {
            Key = AnalysisPhaseChartFreqAxisKey,
            Position = AxisPosition.Bottom,
            Minimum = DefaultFreqAxisMin,
            Maximum = DefaultFreqAxisMax,
            Base = 10,
            Title = string.Empty,
            TitleColor = LabelMuted,
            TitleFontSize = 11,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            AxislineThickness = 1,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            MajorGridlineThickness = 1,
            MinorGridlineThickness = 0.85,
            LabelFormatter = static _ => string.Empty,
            MajorTickSize = 0,
            MinorTickSize = 0,
            FontSize = 11,
            TicklineColor = MineLix.Services.Ui.GalbevelThemeManager.ChartPalette.TickLine,
            ExtraGridlineColor = GridMajor,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
        });

        // Default range and steps match what UpdateSweepPhaseSpectrum restores for any 360-degree
        // span.
        plotModel.Axes.Add(new LinearAxis
        {
            Key = PhaseAxisKey,
            Position = AxisPosition.Left,
            Minimum = -180,
            Maximum = 180,
            Title = "Phase (deg)",
            TitleColor = LabelMuted,
            TitleFontSize = 11,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            AxislineThickness = 1,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            MajorGridlineThickness = 1,
            MinorGridlineThickness = 0.85,
            MajorStep = 45,
            MinorStep = 15,
            FontSize = 11,
            TicklineColor = MineLix.Services.Ui.GalbevelThemeManager.ChartPalette.TickLine,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
        });

        // Starts hidden; UpdateSweepPhaseSpectrum fills and shows it. The tracker shows signed
        // phase with one decimal.
        plotModel.Series.Add(new LineSeries
        {
            Title = SeriesSweepPhaseTitle,
            Color = MineLix.Services.Ui.GalbevelThemeManager.ChartPalette.TracePhase,
            StrokeThickness = 2.2,
            LineStyle = LineStyle.Solid,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = true,
            BrokenLineStyle = LineStyle.Solid,
            TrackerFormatString = "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°",
        });

        // Added hidden and kept out of the legend; the dashed style sets it apart from the main
        // phase trace.
        plotModel.Series.Add(new LineSeries
        {
            Title = SeriesTfFineResidualTitle,
            Color = OxyColor.FromRgb(255, 180, 90),
            StrokeThickness = 1.25,
            LineStyle = LineStyle.Dash,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            IsVisible = false,
            RenderInLegend = false,
            TrackerFormatString = "Fine residual\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°",
        });

        return plotModel;
    }
}
