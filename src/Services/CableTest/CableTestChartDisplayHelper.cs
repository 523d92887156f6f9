/*
 * Hides the main sweep traces while an interface calibration is running. Each plot's redraw is
 * requested only after all its visibility changes are done.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.CableTest;

/// <summary>Keeps main sweep transfer traces hidden during interface calibration (sweep is a test signal, not measurement).</summary>
public static class CableTestChartDisplayHelper
{
    public static void SuppressMainMeasurementSeries(PlotModel? magnitudePlot, PlotModel? phasePlot)
    {
        if (magnitudePlot != null)
        {
            // Plot invalidation is deferred here so that the single InvalidatePlot call below
            // redraws once.
            AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(magnitudePlot, visible: false, deferPlotInvalidation: true);
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(magnitudePlot, showMagnitudeSeries: false, showCoherenceSeries: false);
            SetLineSeriesVisible(magnitudePlot, "Target", false);
            SetLineSeriesVisible(magnitudePlot, "Measured (raw)", false);
            SetLineSeriesVisible(magnitudePlot, "Measured (solver grid)", false);
            magnitudePlot.InvalidatePlot(true);
        }

        if (phasePlot != null)
        {
            SetLineSeriesVisible(phasePlot, "Phase", false);
            phasePlot.InvalidatePlot(true);
        }
    }

    private static void SetLineSeriesVisible(PlotModel model, string title, bool visible)
    {
        // Every LineSeries whose title matches exactly is changed; a series with no points stays
        // hidden even when visible is true.
        foreach (var series in model.Series.OfType<LineSeries>())
        {
            if (series.Title != title)
                continue;
            series.IsVisible = visible && series.Points.Count > 0;
        }
    }
}
