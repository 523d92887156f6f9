/*
 * Draws an imported trace as dashed OxyPlot line series on the magnitude and phase charts, and
 * removes it again. Each series is found by a fixed tag string, so Apply can first clear the
 * earlier overlay through Remove and then add fresh series. Every chart whose series change is
 * invalidated so it redraws.
 */
using MineLix.Services.Diagnostics;
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.Import;

/// <summary>
/// Draws an imported trace (e.g. a Smaart ASCII export) as a dashed overlay on the magnitude and
/// phase charts. The overlay series are tagged, so they can be replaced or removed without
/// touching the measured series.
/// </summary>
public static class ImportedTraceOverlayHelper
{
    /// <summary>
    /// Tags are matched ordinally in RemoveTagged, so any series carrying one of these exact
    /// strings counts as overlay and is removed.
    /// </summary>
    public const string MagnitudeSeriesTag = "__galbevel_imported_trace_mag__";
    public const string PhaseSeriesTag = "__galbevel_imported_trace_phase__";

    private static readonly OxyColor OverlayColor = OxyColor.FromRgb(0xFF, 0x8C, 0x42);

    /// <summary>
    /// Replaces any earlier overlay. Phase is drawn only when both its grid and values are given;
    /// points that are not finite, or at 0 Hz or below, are skipped.
    /// </summary>
    public static void Apply(
        PlotModel? magnitudePlot,
        PlotModel? phasePlot,
        string traceName,
        IReadOnlyList<double> magnitudeFrequencyHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double>? phaseFrequencyHz,
        IReadOnlyList<double>? phaseDegrees,
        bool showOverlay)
    {
        // Removal runs before the showOverlay check, so calling Apply with showOverlay false just
        // clears the overlay.
        Remove(magnitudePlot, phasePlot);
        if (!showOverlay)
            return;

        int magPoints = 0;
        if (magnitudePlot != null)
        {
            var series = CreateSeries(traceName, MagnitudeSeriesTag, "{X:0} Hz\n{Y:0.00} dB");
            // The count is of kept points only; for example, frequencies {0, 20, NaN} with three
            // finite dB values keep just the 20 Hz point, giving 1.
            magPoints = AddPoints(series, magnitudeFrequencyHz, magnitudeDb);
            magnitudePlot.Series.Add(series);
            magnitudePlot.InvalidatePlot(true);
        }

        int phasePoints = 0;
        // The phase series needs the plot and both lists; if either list is null, only magnitude
        // is drawn and phasePoints stays 0.
        if (phasePlot != null && phaseFrequencyHz != null && phaseDegrees != null)
        {
            var series = CreateSeries(traceName, PhaseSeriesTag, "{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");
            phasePoints = AddPoints(series, phaseFrequencyHz, phaseDegrees);
            phasePlot.Series.Add(series);
            phasePlot.InvalidatePlot(true);
        }

        DiagnosticLog.TraceOverlay($"applied name={traceName} magPoints={magPoints} phasePoints={phasePoints}");
    }

    public static void Remove(PlotModel? magnitudePlot, PlotModel? phasePlot)
    {
        // A chart is redrawn only when a tagged series was actually removed.
        if (RemoveTagged(magnitudePlot, MagnitudeSeriesTag))
            magnitudePlot!.InvalidatePlot(true);
        if (RemoveTagged(phasePlot, PhaseSeriesTag))
            phasePlot!.InvalidatePlot(true);
    }

    private static LineSeries CreateSeries(string traceName, string tag, string trackerValues) =>
        new()
        {
            Title = string.IsNullOrWhiteSpace(traceName) ? "Imported trace" : traceName,
            Tag = tag,
            Color = OverlayColor,
            StrokeThickness = 1.4,
            LineStyle = LineStyle.Dash,
            MarkerType = MarkerType.None,
            TrackerFormatString = (string.IsNullOrWhiteSpace(traceName) ? "Imported trace" : traceName) + "\n" + trackerValues,
        };

    private static int AddPoints(LineSeries series, IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        // When the lists differ in length, the extra tail of the longer one is ignored; for
        // example, 100 frequencies and 98 dB values give at most 98 points.
        int n = Math.Min(x.Count, y.Count);
        for (int i = 0; i < n; i++)
        {
            if (double.IsFinite(x[i]) && x[i] > 0 && double.IsFinite(y[i]))
                series.Points.Add(new DataPoint(x[i], y[i]));
        }

        return series.Points.Count;
    }

    private static bool RemoveTagged(PlotModel? plot, string tag)
    {
        if (plot == null)
            return false;
        bool removed = false;
        // The loop walks backwards so RemoveAt does not shift the indices still to be visited;
        // every matching series is removed, duplicates included.
        for (int i = plot.Series.Count - 1; i >= 0; i--)
        {
            if (plot.Series[i].Tag is string t && string.Equals(t, tag, StringComparison.Ordinal))
            {
                plot.Series.RemoveAt(i);
                removed = true;
            }
        }

        return removed;
    }
}
