using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Alignment;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.Tests;

/// <summary>Phase tools (job 11): auto phase region, fine delay and apply, align preview, snapshots.</summary>
public class PhaseToolsTests
{
    /// <summary>Measured phase of a pure delay, wrapped to ±π.</summary>
    private static double[] DelayPhaseRad(double[] f, double delayMs) =>
        f.Select(hz => Math.IEEERemainder(-2 * Math.PI * hz * delayMs / 1000.0, 2 * Math.PI)).ToArray();

    private static SweepMeasurementResult Sweep(double[] f, double[] phaseRad, double[] coherence, double correlation) =>
        TestSignals.SweepResult(f, new double[f.Length], phaseRad, coherence, correlation, delayMs: 5.0);

    [Fact]
    public void AutoPhasePicksTheCoherentRegionAndFindsItsDelayCorrection()
    {
        // As AutoPhaseAsync: without a region the best-coherence window in 300–2000 Hz is picked,
        // then the region analysis gives the residual delay correction there.
        var f = TestSignals.LogGrid(20, 20000, 600);
        var coh = f.Select(hz => hz is >= 800 and <= 2000 ? 0.98 : 0.4).ToArray();

        var region = PhaseRegionAutoPicker.TryFindBestCoherenceRegion(f, coh, 300, 2000);
        Assert.NotNull(region);
        Assert.Equal((800.0, 2000.0), (region!.LowHz, region.HighHz));

        var analysis = PhaseRegionAnalyzer.Analyze(DelayPhaseRad(f, 0.4), f, new double[f.Length], coh, region, 0, false);
        Assert.NotNull(analysis);
        Assert.Equal(0.4, analysis!.EstimatedDelayCorrectionMs, 2);
    }

    [Fact]
    public void RegionAnalysisReportsItsSlopePerOctave()
    {
        // A phase falling 20° per octave reads -20°/oct, as the region info line shows it.
        var f = TestSignals.LogGrid(20, 20000, 600);
        var p = f.Select(hz => -20 * Math.Log2(hz / 1000) * Math.PI / 180).ToArray();

        var analysis = PhaseRegionAnalyzer.Analyze(p, f, null, null, new PhaseRegionBounds(500, 4000), 0, false);
        Assert.Equal(-20, analysis!.PhaseSlopeDegPerOctave, 1);
    }

    [Fact]
    public void FineDelayIsFoundFromTheCoarseHint()
    {
        // As FinePhaseDelayAsync: the treble fit finds the true delay from the sweep's coarse delay.
        var f = TestSignals.LogGrid(20, 20000, 800);
        var sweep = Sweep(f, DelayPhaseRad(f, 5.3), Enumerable.Repeat(0.98, f.Length).ToArray(), 0.95);

        var seed = PhaseDelayFineTuner.TryFindWithHints(sweep.PhaseRadians, f, [sweep.TotalMeasuredDelayMs]);
        Assert.True(seed.Success, seed.Message);
        Assert.Equal(5.3, seed.DelayMs, 1);
    }

    [Fact]
    public void RegionAnalysisOnAMeasuredSweepDoesNotRemoveItsDelayAgain()
    {
        // As RunPhaseRegionAnalysisAsync after a fine correction of 0.2 ms was applied: a measured
        // sweep's phase already has its delay removed, so only the applied fine is left to remove.
        var sweep = TestSignals.MeasuredSweep(150, 0.5f); // 3.125 ms
        var region = new PhaseRegionBounds(1000, 4000);
        var baseMs = sweep.TotalMeasuredDelayMs;

        var left = PhaseDisplayPostAlignmentDetector.DelayLeftInSweepPhaseMs(sweep, baseMs + 0.2, baseMs, region);
        var analysis = PhaseRegionAnalyzer.Analyze(
            sweep.PhaseRadians, sweep.FrequenciesHz, sweep.MagnitudeDb, sweep.MagnitudeCoherenceGamma2, region, left, true);
        Assert.Equal(-0.2, analysis!.EstimatedDelayCorrectionMs, 2);

        // A phase that still holds the delay has all of it removed.
        var held = TestSignals.SweepResult(sweep.FrequenciesHz, sweep.MagnitudeDb, DelayPhaseRad(sweep.FrequenciesHz, baseMs));
        Assert.Equal(baseMs + 0.2, PhaseDisplayPostAlignmentDetector.DelayLeftInSweepPhaseMs(held, baseMs + 0.2, baseMs, region), 6);
    }

    [Theory]
    [InlineData(DelayLockMode.Auto, false, 0.5, null, false, false, "low corr")]
    [InlineData(DelayLockMode.SmartAuto, false, 0.95, null, false, true, null)]
    [InlineData(DelayLockMode.SmartAuto, false, 0.5, 0.9, false, false, "not locked")]
    [InlineData(DelayLockMode.SmartAuto, true, 0.5, 0.9, false, true, null)]
    [InlineData(DelayLockMode.SmartAuto, true, 0.5, 0.5, false, false, null)]
    [InlineData(DelayLockMode.Manual, false, 0.95, null, true, false, "clipping")]
    public void FineApplyGateFollowsCorrelationCoherenceAndLevels(
        DelayLockMode mode, bool smartLocked, double corr, double? regionCoh, bool clip, bool expected, string? reason)
    {
        var f = TestSignals.LogGrid(20, 20000, 64);
        var sweep = Sweep(f, new double[f.Length], new double[f.Length], corr);
        var input = new PhaseFineApplyGate.Input(sweep, mode, true, true, clip, false, regionCoh, smartLocked);

        Assert.Equal(expected, PhaseFineApplyGate.CanApply(input));
        if (reason is not null)
            Assert.Contains(reason, PhaseFineApplyGate.BuildBlockReason(input));
    }

    [Fact]
    public void AlignPreviewDelayBringsTheAdjustTraceOntoTheReferenceAtTheAnchor()
    {
        // As PhaseAlignAdjustSelected plus a delay nudge: the preview delay is layered on the
        // adjusted trace only, and the anchor comparison then reports a match.
        const double needMs = 1.2;
        const double anchorHz = 80;
        var f = TestSignals.LogGrid(20, 400, 200);
        var reference = new double[f.Length];
        var adjust = f.Select(hz => CircularPhaseMath.WrapTo180(-PhaseDelayCompensationHelper.CompensationDegreesAtFrequency(
            hz, needMs, PhaseCompensationConvention.AddDelayPhase))).ToArray();

        double DiffAt(double[] phase) => PhaseDifferencePolicy.EvaluateAnchor(
            PhaseDifferencePolicy.InterpolatePhaseAtFrequency(f, reference, anchorHz),
            PhaseDifferencePolicy.InterpolatePhaseAtFrequency(f, phase, anchorHz), 0.95, 0.95).PhaseDifferenceDeg;

        Assert.True(Math.Abs(DiffAt(adjust)) > 20);
        var measured = (double[])adjust.Clone();
        var previewed = PhaseAlignPreviewPolicy.ApplyDelayPreviewToPhase(f, adjust, needMs, PhaseCompensationConvention.AddDelayPhase);
        Assert.True(Math.Abs(DiffAt(previewed)) < 1, $"Δ {DiffAt(previewed):0.0}°");
        Assert.Equal(measured, adjust); // the preview never writes the measured trace
        Assert.Equal("+1.200 ms", PhaseAlignPreviewPolicy.FormatPreviewDelayMs(needMs));
    }

    [Fact]
    public void SnapshotOverlayIsDrawnWhenCheckedAndRemovedWhenUnchecked()
    {
        // As SavePhaseToolsExpandedSnapshot and TogglePhaseToolsSnapshotOverlay on the expanded plots.
        var f = TestSignals.LogGrid(20, 20000, 50);
        var item = new PhaseToolsSnapshotItemViewModel(new PhaseToolsExpandedSnapshot
        {
            Id = Guid.NewGuid(),
            FrequenciesHz = f,
            MagnitudeDb = f.Select(_ => 1.0).ToArray(),
            RelativeMagnitudeDb = f.Select(_ => 0.0).ToArray(),
            PhaseDeg = f.Select((_, i) => i == 0 ? double.NaN : 10.0).ToArray(),
            ImpulseTimeMs = [0, 1, 2],
            ImpulseAmplitude = [0, 1, 0]
        }, "12:00:00", PhaseToolsSnapshotColorPalette.NextArgb());
        var mag = new PlotModel();
        var phase = new PlotModel();
        var ir = new PlotModel();

        item.IsOverlayVisible = true;
        PhaseToolsSnapshotOverlayHelper.SyncSnapshotOverlay(mag, null, phase, ir, item);
        var ghost = Assert.IsType<OxyPlot.Series.LineSeries>(Assert.Single(phase.Series));
        Assert.Equal(item.Id, ghost.Tag);
        Assert.Equal(f.Length - 1, ghost.Points.Count); // the non-finite point stays a gap
        Assert.Single(mag.Series);
        Assert.Single(ir.Series);

        item.IsOverlayVisible = false;
        PhaseToolsSnapshotOverlayHelper.SyncSnapshotOverlay(mag, null, phase, ir, item);
        Assert.Empty(mag.Series);
        Assert.Empty(phase.Series);
        Assert.Empty(ir.Series);
    }
}
