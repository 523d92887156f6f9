/*
 * Feeds synthetic tones through the live mic monitor, a third-octave RTA trace and the stability
 * tracker to get a calibration frame. It then checks when a frame may be saved, and that the
 * offset taken from the average RMS brings the SPL meter and the multi SPL monitors to about 94
 * dB. Session returns the last frame and the tracker's stable average, and Meter runs one SPL
 * meter with a given offset.
 */
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>
/// The 94 dB mic calibration (OpenMicCal94Async's live session) through the services it
/// runs, and the saved offset on the SPL meter and the multi SPL monitors.
/// </summary>
public class MicCalTests
{
    private const int Rate = 48000;
    private const int Fft = 8192;

    /// <summary>
    /// A live session on a mic signal the test makes: each 100 ms capture block goes to the live mic
    /// monitor and to a third-octave live RTA trace, and the monitor's level to the stability tracker.
    /// </summary>
    private static (MicCal94DbAnalyzer.FrameAnalysis Frame, double AverageRms) Session(float[] mono)
    {
        var monitor = new LiveMicInputMonitorService();
        var rta = new MultiInputRtaTraceService();
        // The trace is taken before processing so that the test can read the latest bands from
        // this same trace afterwards.
        var trace = rta.Ensure(new SplMonitorDefinition(), 0);
        trace.Start();
        var tracker = new MicCal94StabilityTracker();
        var reading = LiveMicInputMonitorReading.Empty;
        // 4800 samples make a 100 ms block at 48 kHz, and the loop condition drops any final
        // partial block.
        var block = Rate / 10;
        for (var i = 0; i + block <= mono.Length; i += block)
        {
            reading = monitor.ProcessInterleaved(mono.AsSpan(i, block), 1, null, "MicCal");
            rta.ProcessInterleaved(mono.AsSpan(i, block), 1, Rate, Fft, RtaDisplayResolution.Octave3, 1);
            // Time stamps come from each block's start, so block k is stamped at k × 0.1 s.
            tracker.AddSample((double)i / Rate, reading.MicRmsDbfs);
        }

        Assert.True(trace.TryCopyLatestAbsoluteDbfs(out var centers, out var bands));
        // Only the last block's RMS and peak, the latest bands and the tracker's stability verdict
        // reach the analyzer.
        var frame = MicCal94DbAnalyzer.AnalyzeFrame(bands, centers, reading.MicRmsDbfs, reading.MicPeakDbfs, tracker.IsStable());
        return (frame, tracker.StableAverageRms());
    }

    private static double Meter(float[] mono, double offsetDb)
    {
        var meter = new SplMeterService();
        meter.Configure(Rate, AcousticWeightingKind.Z);
        meter.CalibrationOffsetDb = offsetDb;
        meter.ProcessMono(mono);
        return meter.DisplaySplDb;
    }

    [Fact]
    public void CalibratorToneIsSavedAsOffsetThatMetersNinetyFourOnTheSplMeterAndMultiSpl()
    {
        // A 1 kHz tone at -20 dBFS RMS lasting 2.5 s, which gives 25 full blocks.
        var tone = TestSignals.Tone(1000, -20, 2.5);
        var (frame, avgRms) = Session(tone);

        Assert.True(frame.CanSave, frame.Reason.ToString());
        Assert.InRange(frame.DetectedHz, 950, 1050);
        var offset = MicCal94DbAnalyzer.ComputeOffsetDb(avgRms);
        // 94 − (−20) = 114, so the offset is the dB added to a dBFS level to read 94 dB SPL.
        Assert.InRange(offset, 113.9, 114.1);
        Assert.True(MicSplCalibrationSettingsHelper.IsReasonableOffset(offset));
        Assert.True(MicSplCalibrationSettingsHelper.IsCalibrated(
            MicSplCalibrationSettingsHelper.BuildCalibrator94Calibration(offset, DateTimeOffset.Now, "Z", "Fast", frame.DetectedHz)));
        Assert.InRange(Meter(tone, offset), 93.8, 94.2);

        // The multi SPL monitors take the same offset.
        var multi = new MultiInputSplMonitorService();
        Assert.True(multi.TryAdd(new SplMonitorDefinition { MeasureModeName = "SplFast" }, 0, out _));
        multi.StartAll();
        multi.ApplyCalibration(offset, micCalEnabled: true);
        multi.ProcessInterleaved(tone, 1, Rate);
        // The same offset goes to the snapshot as to ApplyCalibration, so the primary reading
        // should also land at 94 dB.
        var snap = multi.SnapshotProcessors()[0].ToSnapshot("mode", "Input 1", true, offset, inputValid: true);
        Assert.InRange(snap.PrimaryDb, 93.8, 94.2);
        Assert.Equal(SplMonitorSignalState.Active, snap.SignalState);
        Assert.True(snap.IsCalibrated);
    }

    [Theory]
    [InlineData(1000, -40.0, MicCal94DbAnalyzer.InvalidReason.Low)]
    [InlineData(1000, -0.5, MicCal94DbAnalyzer.InvalidReason.Clip)]
    [InlineData(500, -20.0, MicCal94DbAnalyzer.InvalidReason.No1Khz)]
    public void UnusableCalibratorSignalIsNotSaved(double hz, double rmsDbfs, MicCal94DbAnalyzer.InvalidReason expected)
    {
        // Each case breaks one condition: -40 dBFS is too low, -0.5 dBFS clips, and 500 Hz is not
        // the 1 kHz calibrator tone.
        var (frame, _) = Session(TestSignals.Tone(hz, rmsDbfs, 2.5));
        Assert.False(frame.CanSave);
        Assert.Equal(expected, frame.Reason);
    }

    [Fact]
    public void LevelThatKeepsChangingIsUnstable()
    {
        var rising = TestSignals.Tone(1000, -30, 2.5);
        for (var i = 0; i < rising.Length; i++)
            rising[i] *= (float)Math.Pow(10, 6.0 * i / rising.Length / 20);
        Assert.Equal(MicCal94DbAnalyzer.InvalidReason.Unstable, Session(rising).Frame.Reason);
    }
}
