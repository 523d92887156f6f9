using OxyPlot.Series;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>Shared LineSeries point replacement for RTA overlays (avoids PlotModel.InvalidatePlot churn).</summary>
public static class LiveRtaLinePlotHelper
{
    /// <summary>
    /// Adds no checks of its own. Both lists go straight to UpdateXyInPlace.
    /// </summary>
    public static void UpdateSeriesInPlace(LineSeries series, IReadOnlyList<double> freqHz, IReadOnlyList<double> levelDb)
        => OxyPlotSeriesPointUpdater.UpdateXyInPlace(series, freqHz, levelDb);
}
