using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;
using MineLix.ViewModels;
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services;

/// <summary>
/// Draws measurement snapshots as overlay series on the magnitude and phase charts. Each series is
/// tagged with its snapshot id, so it can be replaced or removed without touching other series.
/// </summary>
public static class MeasurementSnapshotOverlayHelper
{
    private const string TagPrefix = "__measurement_snapshot__";

    /// <summary>Tag of a snapshot's series; kind is "mag" or "phase".</summary>
    public static string SnapshotTag(Guid snapshotId, string kind) =>
        TagPrefix + snapshotId.ToString("N") + ":" + kind;

    public static bool IsNoiseTfSnapshot(MeasurementSnapshot snapshot) =>
        NoiseTfSnapshotFactory.IsNoiseTfSnapshot(snapshot);

    /// <summary>
    /// Magnitude takes the snapshot colour (an alpha of zero counts as opaque); phase takes the
    /// same colour lightened by a quarter, so the two traces of one snapshot stay related.
    /// </summary>
    public static void ResolveTraceColors(MeasurementSnapshot snapshot, out OxyColor magnitude, out OxyColor phase)
    {
        var argb = snapshot.ColorArgb;
        if ((argb >> 24) == 0)
            argb |= 0xFF000000;
        magnitude = OxyColor.FromUInt32(argb);
        phase = OxyColor.Interpolate(magnitude, OxyColors.White, 0.25);
    }

    /// <summary>Removes both series of the snapshot from the model and redraws when one was there.</summary>
    public static void RemoveSnapshotFromModel(PlotModel? model, Guid snapshotId)
    {
        if (model == null)
            return;
        var magTag = SnapshotTag(snapshotId, "mag");
        var phaseTag = SnapshotTag(snapshotId, "phase");
        var removed = false;
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i].Tag is string t && (t == magTag || t == phaseTag))
            {
                model.Series.RemoveAt(i);
                removed = true;
            }
        }

        if (removed)
            model.InvalidatePlot(true);
    }

    /// <summary>
    /// Replaces the snapshot's overlay. A hidden snapshot is only removed. Magnitude is drawn when
    /// the display mode shows the magnitude chart, phase when it shows the phase chart and the
    /// snapshot has phase.
    /// </summary>
    public static void SyncSnapshotOverlay(
        PlotModel? magnitudePlot,
        PlotModel? phasePlot,
        MeasurementSnapshotItemViewModel item,
        string displayMode,
        IReadOnlyList<double> magnitudeFrequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double>? phaseFrequenciesHz,
        IReadOnlyList<double>? phaseDegrees)
    {
        RemoveSnapshotFromModel(magnitudePlot, item.Id);
        RemoveSnapshotFromModel(phasePlot, item.Id);
        if (!item.IsVisible)
            return;

        var snap = item.Payload;
        ResolveTraceColors(snap, out var magColor, out var phaseColor);
        var thickness = IsNoiseTfSnapshot(snap) ? 1.8 : 1.4;
        var name = string.IsNullOrWhiteSpace(item.DisplayName) ? snap.Name : item.DisplayName;

        if (magnitudePlot != null && AnalysisChartLayoutHelper.IsMagnitudeChartRowVisible(displayMode))
        {
            var series = CreateSeries(name, SnapshotTag(item.Id, "mag"), magColor, thickness, "{X:0} Hz\n{Y:0.00} dB");
            if (AddPoints(series, magnitudeFrequenciesHz, magnitudeDb) > 0)
            {
                magnitudePlot.Series.Add(series);
                magnitudePlot.InvalidatePlot(true);
            }
        }

        if (phasePlot != null
            && phaseFrequenciesHz != null
            && phaseDegrees != null
            && AnalysisChartLayoutHelper.IsPhaseChartRowVisible(displayMode))
        {
            var series = CreateSeries(name, SnapshotTag(item.Id, "phase"), phaseColor, thickness, "{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");
            if (AddPoints(series, phaseFrequenciesHz, phaseDegrees) > 0)
            {
                phasePlot.Series.Add(series);
                phasePlot.InvalidatePlot(true);
            }
        }
    }

    private static LineSeries CreateSeries(string name, string tag, OxyColor color, double thickness, string trackerValues) =>
        new()
        {
            Title = name,
            Tag = tag,
            Color = color,
            StrokeThickness = thickness,
            MarkerType = MarkerType.None,
            TrackerFormatString = name + "\n" + trackerValues,
        };

    /// <summary>Points that are not finite, or at 0 Hz or below, are skipped.</summary>
    private static int AddPoints(LineSeries series, IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        var n = Math.Min(x.Count, y.Count);
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(x[i]) && x[i] > 0 && double.IsFinite(y[i]))
                series.Points.Add(new DataPoint(x[i], y[i]));
        }

        return series.Points.Count;
    }
}
