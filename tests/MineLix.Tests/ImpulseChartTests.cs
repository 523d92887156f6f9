/*
 * Each test turns a synthetic measured sweep into an IR polarity snapshot with
 * SweepIrPolarityChartSnapshotBuilder.TryBuild. It writes that snapshot into a fresh IR chart
 * model through AnalysisPlotFactory.UpdateAnalysisIrChart under a viewport preset. It then reads
 * back the LineSeries tagged TagSeriesIrPolarity. The theory checks the plotted span against each
 * preset's millisecond window and the sign of the tallest point. The fact updates one model three
 * times in a row, so it also shows that a later update replaces the points an earlier one left.
 */
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;
using OxyPlot.Series;

namespace MineLix.Tests;

/// <summary>
/// The Impulse tab as RefreshAnalysisIrChartFromLastSweep fills it (IR snapshot of the
/// last sweep, then the IR chart in the viewport the Fit/Full IR commands pick).
/// </summary>
public class ImpulseChartTests
{
    [Theory]
    [InlineData(AnalysisChartLayoutHelper.IrChartViewportPreset.Direct, 0.5f, -0.75, 2.5)]
    [InlineData(AnalysisChartLayoutHelper.IrChartViewportPreset.Wide, 0.5f, -1.0, 5.0)]
    [InlineData(AnalysisChartLayoutHelper.IrChartViewportPreset.Direct, -0.5f, -0.75, 2.5)]
    public void IrChartShowsTheDirectArrivalInsideTheViewport(
        AnalysisChartLayoutHelper.IrChartViewportPreset viewport, float gain, double loMs, double hiMs)
    {
        var snap = SweepIrPolarityChartSnapshotBuilder.TryBuild(TestSignals.MeasuredSweep(480, gain));
        Assert.True(snap.HasData);

        var model = AnalysisPlotFactory.CreateAnalysisIrChartModel();
        var build = AnalysisPlotFactory.UpdateAnalysisIrChart(model, snap, showPolarityOverlay: true, viewport);
        Assert.True(build.PointCount > 10);

        var line = model.Series.OfType<LineSeries>().Single(s => Equals(s.Tag, AnalysisPlotFactory.TagSeriesIrPolarity));
        // The 0.05 ms slack on both ends admits a point that lands on a window edge, so Direct
        // accepts x in -0.8..2.55 and Wide in -1.05..5.05.
        Assert.All(line.Points, p => Assert.InRange(p.X, loMs - 0.05, hiMs + 0.05));
        // The direct arrival sits at x = 0 and is the largest excursion, with the sweep's sign.
        var peak = line.Points.MaxBy(p => Math.Abs(p.Y));
        Assert.InRange(peak.X, -0.1, 0.1);
        // The third row flips the gain to -0.5, so the tallest point must come out negative, which
        // shows the chart keeps polarity rather than plotting magnitudes.
        Assert.Equal(Math.Sign(gain), Math.Sign(peak.Y));
    }

    [Fact]
    public void FullViewportSpansTheWholeIrAndNoSweepLeavesTheChartEmpty()
    {
        var snap = SweepIrPolarityChartSnapshotBuilder.TryBuild(TestSignals.MeasuredSweep(480, 0.5f));
        var model = AnalysisPlotFactory.CreateAnalysisIrChartModel();
        var direct = AnalysisPlotFactory.UpdateAnalysisIrChart(model, snap, true, AnalysisChartLayoutHelper.IrChartViewportPreset.Direct);
        var full = AnalysisPlotFactory.UpdateAnalysisIrChart(model, snap, true, AnalysisChartLayoutHelper.IrChartViewportPreset.Full);
        Assert.True(full.PointCount > direct.PointCount);

        // TryBuild(null!) gives the no-sweep snapshot. The model still holds the Full points from
        // the update above, so the zero count and the empty series show that an empty snapshot
        // clears the old points.
        var empty = AnalysisPlotFactory.UpdateAnalysisIrChart(model, SweepIrPolarityChartSnapshotBuilder.TryBuild(null!), true,
            AnalysisChartLayoutHelper.IrChartViewportPreset.Direct);
        Assert.Equal(0, empty.PointCount);
        Assert.All(model.Series.OfType<LineSeries>(), s => Assert.Empty(s.Points));
    }
}
