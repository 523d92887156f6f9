/*
 * Drives SPL monitors with synthetic tones and checks their UI snapshots, and checks the band SPL
 * dashboard built from an FFT spectrum. OneMonitor creates a service with a single monitor on one
 * input channel, starts it and returns that processor. Feed then pushes the interleaved capture
 * through ProcessInterleaved in 10 ms blocks. Snap reads the processor's snapshot with a chosen
 * calibration offset and calibration flag.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>SPL meters, multi SPL monitors and the band SPL dashboard.</summary>
public class RtaSplMeterTests
{
    private const int Rate = 48000;

    /// <summary>Feeds the capture in 10 ms blocks, as the capture thread does.</summary>
    private static void Feed(MultiInputSplMonitorService service, float[] interleaved, int channels)
    {
        // At 48000 Hz a 10 ms block is 480 frames, which is 960 samples with 2 channels. A
        // trailing part shorter than one block is never fed.
        var block = Rate / 100 * channels;
        for (var i = 0; i + block <= interleaved.Length; i += block)
            service.ProcessInterleaved(interleaved.AsSpan(i, block), channels, Rate);
    }

    private static (MultiInputSplMonitorService Service, SplMonitorProcessor Monitor) OneMonitor(
        string mode, int channel = 1)
    {
        var service = new MultiInputSplMonitorService();
        var def = new SplMonitorDefinition { InputChannelIndex = channel, MeasureModeName = mode };
        Assert.True(service.TryAdd(def, 0, out _));
        service.StartAll();
        return (service, service.SnapshotProcessors()[0]);
    }

    private static SplMonitorUiSnapshot Snap(SplMonitorProcessor p, double offset, bool calEnabled) =>
        p.ToSnapshot("mode", "Input 2", calEnabled, offset, inputValid: true);

    [Fact]
    public void MultiSpl_AWeightingLowersHundredHertzTone()
    {
        var (zService, z) = OneMonitor("SplFast");
        var (aService, a) = OneMonitor("SplAFast");
        var tone = TestSignals.Tone(100, -20, 1, channels: 2, channel: 1);
        Feed(zService, tone, 2);
        Feed(aService, tone, 2);

        // Both monitors get the same 100 Hz tone on channel 1, so the difference isolates the A
        // weighting, about -19.1 dB.
        var drop = Snap(a, double.NaN, false).PrimaryDb - Snap(z, double.NaN, false).PrimaryDb;
        Assert.InRange(drop, -19.4, -18.8);
    }

    [Fact]
    public void BandSpl_AWeightedHundredHertzTileReadsCalibratedLevelMinusWeighting()
    {
        var fft = new FftAnalyzer(Rate, 16384);
        var spectrum = fft.AnalyzeInterleaved(TestSignals.Tone(100, -20, 0.5), 1);
        var dashboard = new BandSplMeasurementService { Mode = BandSplMeasureMode.SplAFast };

        // Bands are asked for at 100 Hz and 1 kHz, and only the 100 Hz band holds the tone, so the
        // 1 kHz tile is expected to report no signal.
        Assert.True(dashboard.TryIntegrateBands(spectrum.FrequenciesHz, spectrum.MagnitudeDb, [100.0, 1000.0], Rate,
            -20, out var centers, out var bands, out var total, out _));
        var frame = dashboard.BuildDisplayFrame(centers, bands, total, -20, -17, true, 114, true);

        // The spectrum is aligned to the broadband RMS, so the 100 Hz tile reads -20 + 114 - 19.1.
        Assert.InRange(frame.Tiles[0].LevelSplDb, 74.6, 75.2);
        Assert.True(frame.IsCalibrated);
        Assert.Equal(BandSplLevelKind.NoSignal, frame.Tiles[1].LevelKind);
    }

    [Fact]
    public void MultiSpl_WithoutCalibrationShowsDbfsAndExposureNoDose()
    {
        var (service, monitor) = OneMonitor("SplFast");
        Feed(service, TestSignals.Tone(1000, -30, 0.5, channels: 2, channel: 1), 2);
        // An offset of 124 is passed, but calibration is off, so the reading stays at the tone's
        // -30 dBFS and the unit text is the uncalibrated dBFS one.
        var snap = Snap(monitor, 124, calEnabled: false);
        Assert.InRange(snap.PrimaryDb, -30.1, -29.9);
        Assert.False(snap.IsCalibrated);
        Assert.Equal(Loc.T("BandSpl_UnitDbFsUncalibrated"), snap.UnitText);

        var (exposureService, exposure) = OneMonitor("ExposureN");
        Feed(exposureService, TestSignals.Tone(1000, -30, 0.5, channels: 2, channel: 1), 2);
        // With calibration off, the exposure mode shows a dash instead of a number.
        Assert.Equal("—", Snap(exposure, 124, calEnabled: false).PrimaryValueText);
    }

    [Fact]
    public void MultiSpl_StoppedOrMissingChannelGetsNoReading()
    {
        var (service, stopped) = OneMonitor("SplFast");
        // Stopping before any audio arrives keeps the monitor in the Stopped state even though a
        // tone is fed afterwards.
        service.StopAll();
        Feed(service, TestSignals.Tone(1000, -30, 0.2, channels: 2, channel: 1), 2);
        Assert.Equal(SplMonitorSignalState.Stopped, Snap(stopped, 124, true).SignalState);

        // The monitor listens on channel 3, but only two channels are fed, so it reads no signal
        // and shows a dash.
        var (other, missing) = OneMonitor("SplFast", channel: 3);
        Feed(other, TestSignals.Tone(1000, -30, 0.2, channels: 2, channel: 1), 2);
        var snap = Snap(missing, 124, true);
        Assert.Equal(SplMonitorSignalState.NoSignal, snap.SignalState);
        Assert.Equal("—", snap.PrimaryValueText);
    }

    [Fact]
    public void MultiSpl_PeakHoldsUntilReset()
    {
        var (service, monitor) = OneMonitor("SplFast");
        // Half a second at -10 dBFS sets the peak, then 1.5 s at -40 dBFS lets the fast reading
        // settle. With offset 124 these read 114 dB peak and 84 dB level.
        Feed(service, TestSignals.Tone(1000, -10, 0.5, channels: 2, channel: 1), 2);
        Feed(service, TestSignals.Tone(1000, -40, 1.5, channels: 2, channel: 1), 2);
        var snap = Snap(monitor, 124, true);
        Assert.InRange(snap.PeakDb, 113.9, 114.1);
        Assert.InRange(snap.PrimaryDb, 83.9, 84.1);

        // ResetPeak, keyed by the monitor's id, clears the held peak to NaN.
        service.ResetPeak(monitor.Id);
        Assert.True(double.IsNaN(Snap(monitor, 124, true).PeakDb));
    }

    [Fact]
    public void MultiSpl_AddRefusesChannelOutsideCaptureAndTooManyMonitors()
    {
        var service = new MultiInputSplMonitorService();
        // Index 2 is refused with the "channel" code when 2 is passed beside it. Index 0 with 1 is
        // accepted once, and a second such add fails with "max".
        Assert.False(service.TryAdd(new SplMonitorDefinition { InputChannelIndex = 2 }, 2, out var error));
        Assert.Equal("channel", error);
        Assert.True(service.TryAdd(new SplMonitorDefinition { InputChannelIndex = 0 }, 1, out _));
        Assert.False(service.TryAdd(new SplMonitorDefinition { InputChannelIndex = 0 }, 1, out error));
        Assert.Equal("max", error);
    }
}
