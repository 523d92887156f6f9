using OxyPlot;

namespace MineLix.Services.Ui;

/// <summary>
/// Routes plot invalidation through one helper so counters stay consistent in every path.
/// </summary>
public static class UiPlotTelemetry
{
    /// <summary>
    /// Increments counters and then calls
    /// <see cref="PlotModel.InvalidatePlot(bool)"/>.
    /// </summary>
    public static void InvalidatePlot(
        PlotModel model,
        bool fullRedraw,
        UiPlotInvalidateKind kind = UiPlotInvalidateKind.Generic)
    {
        // A null model is neither counted nor invalidated.
        if (model is null)
            return;

        // The count is taken before the call, so it still stands if InvalidatePlot throws.
        UiPerformanceCounters.RecordPlotInvalidate(fullRedraw, kind);
        model.InvalidatePlot(fullRedraw);
    }
}
