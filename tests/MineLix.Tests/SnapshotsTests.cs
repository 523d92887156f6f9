/*
 * Captures a measurement snapshot and checks how it is overlaid on magnitude and phase plot models
 * and described in text. Build stores the arrays in the snapshot, and the item view model wraps
 * the snapshot. Each SyncSnapshotOverlay call brings both models in line with the item's
 * visibility, name and display mode. Series are found by the snapshot id inside their string Tag.
 */
using MineLix.Services;
using MineLix.ViewModels;
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Tests;

/// <summary>A captured snapshot is drawn on both charts, hidden and removed by its id.</summary>
public class SnapshotsTests
{
    private static readonly double[] F = { 0, 100, 1000, 10000 };

    /// <summary>
    /// Counts series whose Tag contains the id in "N" format, 32 hex digits without dashes.
    /// </summary>
    private static int Tagged(PlotModel model, Guid id) =>
        model.Series.Count(s => s.Tag is string t && t.Contains(id.ToString("N"), StringComparison.Ordinal));

    [Fact]
    public void CapturedSnapshotIsOverlaidHiddenAndRemoved()
    {
        // The packed color 0x0042A5F5 comes back below as 0xFF42A5F5, so a fully opaque alpha is
        // expected.
        var snap = MeasurementSnapshotCaptureHelper.Build(F, new[] { 1.0, -1, 0, 1 }, F, new[] { 0.0, 10, 20, 30 },
            "Sweep", 2.5, "(+)", 0.9, 4, MeasurementSnapshotCaptureHelper.DefaultName(0), 0x0042A5F5);
        var item = new MeasurementSnapshotItemViewModel(snap);
        var mag = new PlotModel();
        var phase = new PlotModel();

        MeasurementSnapshotOverlayHelper.SyncSnapshotOverlay(mag, phase, item, "Magnitude + Phase",
            snap.MagnitudeFrequenciesHz, snap.MagnitudeDb, snap.PhaseFrequenciesHz, snap.PhaseDegrees);
        var line = Assert.IsType<LineSeries>(Assert.Single(mag.Series));
        Assert.Equal(3, line.Points.Count); // the 0 Hz point cannot sit on the log axis
        Assert.Equal(OxyColor.FromUInt32(0xFF42A5F5), line.Color);
        Assert.Equal("Snapshot 1", line.Title);
        Assert.Equal(1, Tagged(phase, snap.Id));

        // Hiding the item removes the series and writes the hidden state through to the snapshot.
        item.IsVisible = false;
        MeasurementSnapshotOverlayHelper.SyncSnapshotOverlay(mag, phase, item, "Magnitude + Phase",
            snap.MagnitudeFrequenciesHz, snap.MagnitudeDb, snap.PhaseFrequenciesHz, snap.PhaseDegrees);
        Assert.Empty(mag.Series);
        Assert.False(snap.IsVisible);

        item.IsVisible = true;
        item.DisplayName = "Left";
        // In magnitude-only mode no phase series is left, and the new display name reaches the
        // snapshot.
        MeasurementSnapshotOverlayHelper.SyncSnapshotOverlay(mag, phase, item, "Magnitude only",
            snap.MagnitudeFrequenciesHz, snap.MagnitudeDb, snap.PhaseFrequenciesHz, snap.PhaseDegrees);
        Assert.Equal("Left", snap.Name);
        Assert.Equal(0, Tagged(phase, snap.Id));
        MeasurementSnapshotOverlayHelper.RemoveSnapshotFromModel(mag, snap.Id);
        Assert.Empty(mag.Series);
    }

    [Fact]
    public void CapturedSnapshotKeepsItsOwnCopyAndItsInfoListsWhatWasCaptured()
    {
        double[] m = { 1, -1, 0, 1 };
        var snap = MeasurementSnapshotCaptureHelper.Build(F, m, new double[] { 100, 1000 }, new double[] { 0, 10, 20 },
            "Sweep", double.NaN, "(+)", 0.9, 4, MeasurementSnapshotCaptureHelper.DefaultName(2), 0);
        // Changing the caller's array after Build must not change the snapshot's first value.
        m[0] = 99;

        // DefaultName(2) gives "Snapshot 3", so the index counts from zero.
        Assert.Equal("Snapshot 3", snap.Name);
        Assert.Equal(1, snap.MagnitudeDb[0]);
        Assert.Null(snap.PhaseDegrees); // phase that does not match its frequencies is dropped
        // The padded name is trimmed. A NaN delay leaves delay out of the text, and a null
        // snapshot yields an empty string.
        var info = MeasurementSnapshotCaptureHelper.FormatSelectedInfo(snap, "  Mains ");
        Assert.StartsWith("Mains · ", info);
        Assert.Contains("corr 0.90", info);
        Assert.DoesNotContain("delay", info);
        Assert.EndsWith("4 pts", info);
        Assert.Equal(string.Empty, MeasurementSnapshotCaptureHelper.FormatSelectedInfo(null, "x"));
    }
}
