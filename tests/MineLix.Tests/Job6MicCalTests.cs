using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>
/// Job 6: the 94 dB mic calibration (OpenMicCal94Async's live session) and the SPL offset
/// calibration (CalibrateSplOffset, MicCal5SecondsAsync) through the services they run.
/// </summary>
public class Job6MicCalTests
{
    private const int Rate = 48000;
    private const int Fft = 8192;

    /// <summary>
    /// One live session as ProcessMicCal94LiveSample sees it: third-octave live RTA bands, and the
    /// mic RMS of each 100 ms block fed to the stability tracker.
    /// </summary>
    private static (MicCal94DbAnalyzer.FrameAnalysis Frame, double AverageRms) Session(float[] mono)
    {
        var fft = new FftAnalyzer(Rate, Fft);
        var processor = new LiveRtaSpectrumRenderProcessor();
        double[] centers = [], bands = [];
        for (var start = 0; start + Fft <= mono.Length; start += Fft / 2)
        {
            var spectrum = fft.AnalyzeInterleaved(mono.AsSpan(start, Fft), 1);
            processor.TryProcessFftFrame(spectrum.FrequenciesHz, spectrum.MagnitudeDb, RtaDisplayResolution.Octave3,
                Rate, Fft, Rate / 2.0, 1, false, false, out centers, out bands, out _, out _);
        }

        var tracker = new MicCal94StabilityTracker();
        double rms = double.NaN, peak = double.NaN;
        var block = Rate / 10;
        for (var i = 0; i + block <= mono.Length; i += block)
        {
            var span = mono.AsSpan(i, block);
            rms = InputChannelLevelHelper.LinearToDbfs(InputChannelLevelHelper.ComputeRmsLinear(span, 1, 0));
            peak = InputChannelLevelHelper.LinearToDbfs(InputChannelLevelHelper.ComputePeakAbs(span, 1, 0));
            tracker.AddSample((double)i / Rate, rms);
        }

        var frame = MicCal94DbAnalyzer.AnalyzeFrame(bands, centers, rms, peak, tracker.IsStable());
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
    public void CalibratorToneIsSavedAsOffsetThatMetersNinetyFourAndSplOffsetMovesItToTheReference()
    {
        var tone = TestSignals.Tone(1000, -20, 2.5);
        var (frame, avgRms) = Session(tone);

        Assert.True(frame.CanSave, frame.Reason.ToString());
        Assert.InRange(frame.DetectedHz, 950, 1050);
        var offset = MicCal94DbAnalyzer.ComputeOffsetDb(avgRms);
        Assert.InRange(offset, 113.9, 114.1);
        Assert.True(MicSplCalibrationSettingsHelper.IsReasonableOffset(offset));
        Assert.True(MicSplCalibrationSettingsHelper.IsCalibrated(
            MicSplCalibrationSettingsHelper.BuildCalibrator94Calibration(offset, DateTimeOffset.Now, "Z", "Fast", frame.DetectedHz)));
        var display = Meter(tone, offset);
        Assert.InRange(display, 93.8, 94.2);

        // CalibrateSplOffset: the raw level is the display less the old offset, and the new offset
        // brings it to the external meter's reading.
        var newOffset = 97.5 - (display - offset);
        Assert.InRange(Meter(tone, newOffset), 97.4, 97.6);
    }

    [Theory]
    [InlineData(1000, -40.0, MicCal94DbAnalyzer.InvalidReason.Low)]
    [InlineData(1000, -0.5, MicCal94DbAnalyzer.InvalidReason.Clip)]
    [InlineData(500, -20.0, MicCal94DbAnalyzer.InvalidReason.No1Khz)]
    public void UnusableCalibratorSignalIsNotSaved(double hz, double rmsDbfs, MicCal94DbAnalyzer.InvalidReason expected)
    {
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
