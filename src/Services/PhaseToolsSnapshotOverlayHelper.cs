using OxyPlot;
using OxyPlot.Series;
using MineLix.ViewModels;

namespace MineLix.Services;

/// <summary>
/// Draws saved Phase Tools snapshots as ghost lines on the expanded plots. Each ghost series is
/// tagged with the snapshot id, so it can be replaced or removed without touching live series.
/// </summary>
public static class PhaseToolsSnapshotOverlayHelper
{
    /// <summary>
    /// Removes the snapshot's ghost from every given plot, then adds it again when the snapshot is
    /// checked, with its current name and colour. A null plot is skipped.
    /// </summary>
    public static void SyncSnapshotOverlay(
        PlotModel? magnitudePlot,
        PlotModel? relativeMagnitudePlot,
        PlotModel? phasePlot,
        PlotModel? impulsePlot,
        PhaseToolsSnapshotItemViewModel item)
    {
        RemoveSnapshotFromAllExpanded(magnitudePlot, relativeMagnitudePlot, phasePlot, impulsePlot, item.Id);
        if (!item.IsOverlayVisible)
            return;

        var data = item.Payload;
        var color = OxyColor.FromUInt32(item.CurveColorArgb);
        AddGhost(magnitudePlot, item, color, data.FrequenciesHz, data.MagnitudeDb, logX: true);
        AddGhost(relativeMagnitudePlot, item, color, data.FrequenciesHz, data.RelativeMagnitudeDb, logX: true);
        AddGhost(phasePlot, item, color, data.FrequenciesHz, data.PhaseDeg, logX: true);
        AddGhost(impulsePlot, item, color, data.ImpulseTimeMs, data.ImpulseAmplitude, logX: false);
    }

    public static void RemoveSnapshotFromAllExpanded(
        PlotModel? magnitudePlot,
        PlotModel? relativeMagnitudePlot,
        PlotModel? phasePlot,
        PlotModel? impulsePlot,
        Guid snapshotId)
    {
        foreach (var plot in new[] { magnitudePlot, relativeMagnitudePlot, phasePlot, impulsePlot })
        {
            if (plot is null)
                continue;
            int removed = 0;
            for (int i = plot.Series.Count - 1; i >= 0; i--)
            {
                if (plot.Series[i].Tag is Guid id && id == snapshotId)
                {
                    plot.Series.RemoveAt(i);
                    removed++;
                }
            }

            if (removed > 0)
                plot.InvalidatePlot(updateData: true);
        }
    }

    /// <summary>
    /// Points with a non-finite value are left out; on a log frequency axis so are frequencies at
    /// or below zero. Mismatched arrays add nothing.
    /// </summary>
    private static void AddGhost(
        PlotModel? plot,
        PhaseToolsSnapshotItemViewModel item,
        OxyColor color,
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        bool logX)
    {
        if (plot is null || x.Count == 0 || x.Count != y.Count)
            return;

        var series = new LineSeries
        {
            Title = item.DisplayName,
            Tag = item.Id,
            Color = color,
            StrokeThickness = 1.2,
            LineStyle = LineStyle.Dash
        };
        for (int i = 0; i < x.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]) || (logX && x[i] <= 0))
                continue;
            series.Points.Add(new DataPoint(x[i], y[i]));
        }

        plot.Series.Add(series);
        plot.InvalidatePlot(updateData: true);
    }
}
