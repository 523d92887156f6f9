/*
 * Tests synthesise a stereo sweep capture in memory and take it through levels, correlation
 * diagnostics, profile resolution, and then either external TF or plain sweep deconvolution.
 * Analyse returns every intermediate in a Run record so each test can apply its own verdict. The
 * verdicts are loopback validation, the DSP path FIR gate, or the quality check followed by the
 * display spectrum and the raw capture export to a temporary folder.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>
/// The sweep analysis chain as SweepAnalysisWork.RunAnalysis joins it (reference,
/// capture levels, correlation diagnostics, profile resolution, deconvolution, post-analysis
/// check), then the validation verdict, the display spectrum and the raw capture export.
/// </summary>
public class LoopbackValidationTests
{
    private const int Sr = 48000;
    /// <summary>
    /// The quality preset fixes the sweep and also goes to the diagnostics, the post-analysis check
    /// and the display pipeline.
    /// </summary>
    private const SweepQuality Quality = SweepQuality.Fast64k;
    private const double GateMs = 280d; // MainViewModel.DefaultSweepGateMs

    /// <summary>
    /// Holds each stage's output, plus the capture and the regenerated reference that the export
    /// test writes out.
    /// </summary>
    private sealed record Run(
        SweepMeasurementResult? Result,
        string? Error,
        SweepCaptureLevelSnapshot Levels,
        SweepCorrelationDiagnostics Diagnostics,
        SmartMeasureResolution Resolution,
        ExternalTfAnalysisMetrics? Metrics,
        float[] Capture,
        float[] Reference,
        double Duration);

    /// <summary>Stereo capture: REF (ch 0) gets the played sweep, MIC (ch 1) the sweep delayed and scaled.</summary>
    private static Run Analyse(SweepTestMeasurementMode profile, int micDelaySamples, float micGain)
    {
        var gen = new SignalGeneratorService(default(int?));
        var settings = SweepQualityProfile.Get(Quality);
        // played is written into both capture channels, and its duration in seconds is what every
        // later service gets as dur.
        var played = SweepPlaybackReferenceGenerator.GenerateMonoReference(gen, settings, Sr);
        var dur = SweepPlaybackReferenceGenerator.DurationSeconds(settings, Sr);
        // 480 silent frames, 10 ms at 48 kHz, lead both channels equally, so they cancel out of
        // the REF-to-MIC delay.
        const int lead = 480;
        // Room for the lead, the sweep, the MIC delay and a quarter-second tail of 12000 frames,
        // so the delayed MIC copy ends inside the buffer.
        var frames = lead + played.Length + micDelaySamples + Sr / 4;
        var cap = new float[frames * 2];
        for (var i = 0; i < played.Length; i++)
        {
            // REF at half scale in the even slots of the interleaved buffer.
            cap[(lead + i) * 2] = played[i] * 0.5f;
            // MIC in the odd slots, shifted by micDelaySamples and scaled by micGain; a negative
            // gain inverts the polarity and zero leaves MIC silent.
            cap[(lead + micDelaySamples + i) * 2 + 1] = played[i] * micGain;
        }

        // The analysis reference is regenerated from settings resolved from the measured duration
        // instead of reusing played.
        var reference = SweepPlaybackReferenceGenerator.GenerateMonoReference(
            gen, SweepPlaybackReferenceGenerator.ResolveSettings(Quality, dur, Sr), Sr);
        var ext = SweepReferenceSourceKind.ExternalInputChannel;
        var levels = SweepCaptureLevelSnapshotService.TryCompute(cap, 2, Sr, dur, ext, 0, 1);
        var diag = SweepCorrelationDiagnosticsService.TryCompute(
            cap, 2, 1, Sr, dur, ext, 0, 1, gen, levels, Quality, reference,
            new SweepCorrelationDiagnosticsOptions { ProfileHint = profile, SkipGccWhenBulkStrong = true });
        // The resolver may change the requested profile, and its FinalAnalysisMode picks the
        // analyser below.
        var resolution = SmartMeasureResolver.Resolve(profile, ext, diag, false, SmartMeasureResolveContext.Empty);

        SweepMeasurementResult? res;
        string? error;
        ExternalTfAnalysisMetrics? metrics = null;
        // Only the external TF path produces metrics; on the other path metrics stays null.
        if (resolution.FinalAnalysisMode == SweepTestMeasurementMode.ExternalTfDsp)
            ExternalTfMeasurementService.TryAnalyzeInterleavedCapture(
                cap, 2, 1, Sr, Sr, dur, gen, GateMs, ext, 0, 1, diag, out res, out error, out metrics);
        else
            SweepMeasurementService.TryAnalyzeInterleavedCapture(
                cap, 2, 1, Sr, Sr, dur, gen, GateMs, ext, 0, 1, out res, out error);
        return new Run(res, error, levels, diag, resolution, metrics, cap, reference, dur);
    }

    [Theory]
    [InlineData(0, true)]    // a cable from the REF send straight back in: delay 0
    [InlineData(96, false)]  // 2 ms between REF and MIC is no electrical loopback
    public void ElectricalLoopbackValidationPassesOnlyWithoutDelay(int micDelaySamples, bool pass)
    {
        // The MIC gain of 0.5 equals REF's, so the rows differ only in the delay.
        var run = Analyse(SweepTestMeasurementMode.ElectricalLoopback, micDelaySamples, 0.5f);

        Assert.NotEqual(SmartMeasureDetectedKind.InvalidRouting, run.Resolution.DetectedKind);
        // As RecordElectricalLoopbackValidation: a failed analysis is a failed validation.
        string? detail = "analysis failed: " + run.Error;
        // detail starts as the analysis error, so a null result fails with that message; when a
        // result exists, IsValidationPass overwrites detail.
        var verdict = run.Result is not null
            && ElectricalLoopbackPassHelper.IsValidationPass(run.Result, run.Diagnostics, out detail);
        Assert.True(pass == verdict, detail);
        // A pass must leave detail null, and a failure must explain itself.
        Assert.Equal(pass, detail is null);
    }

    [Fact]
    public void DspPathValidationGatesTheMeasuredTransferFunction()
    {
        // REF is the DSP input, MIC its output: 5 ms processing delay at -6 dB.
        var run = Analyse(SweepTestMeasurementMode.ExternalTfDsp, 240, 0.25f);

        Assert.True(run.Result is not null, run.Error);
        // 240 samples at 48 kHz is 5 ms; the shared lead adds nothing to the delay.
        Assert.InRange(run.Result!.TotalMeasuredDelayMs, 4.9, 5.1);
        // A MIC gain of 0.25 against REF's 0.5 is half amplitude, about -6 dB.
        var gate = DspPathValidationHelper.EvaluateFirGate(run.Result, run.Metrics, run.Diagnostics);
        Assert.True(gate.Tier != MeasurementFirGateTier.Fail, gate.FailureDetail);
        Assert.NotEqual(ValidationStatusKind.Fail, MeasurementFirGateEvaluator.ToValidationStatus(gate.Tier));

        // A silent MIC (nothing comes back from the DSP) must not validate the path.
        var silent = Analyse(SweepTestMeasurementMode.ExternalTfDsp, 240, 0f);
        // Either the analysis yields no result or the gate fails, and both count as an unvalidated
        // path.
        Assert.True(silent.Result is null
            || DspPathValidationHelper.EvaluateFirGate(silent.Result, silent.Metrics, silent.Diagnostics).Tier == MeasurementFirGateTier.Fail);
    }

    [Fact]
    public void DspPathValidationAcceptsAnInvertedOutput()
    {
        // The DSP output is polarity inverted: 5 ms processing delay at -6 dB, sign flipped.
        var run = Analyse(SweepTestMeasurementMode.ExternalTfDsp, 240, -0.25f);

        Assert.True(run.Result is not null, run.Error);
        // A gain of -0.25 is the same -6 dB path with its sign flipped, so the gate must not fail
        // on polarity alone.
        var gate = DspPathValidationHelper.EvaluateFirGate(run.Result!, run.Metrics, run.Diagnostics);
        Assert.True(gate.Tier != MeasurementFirGateTier.Fail, gate.FailureDetail);
    }

    [Fact]
    public void SweepResultIsDisplayedAndItsRawCaptureExported()
    {
        var run = Analyse(SweepTestMeasurementMode.ElectricalLoopback, 0, 0.5f);
        var res = run.Result!;
        // The post-analysis check must allow a magnitude plot before the display spectrum is
        // built.
        var quality = SweepPostAnalysisQualityEvaluator.Evaluate(new SweepPostAnalysisQualityEvaluator.EvaluateInput(
            res, false, run.Levels, run.Diagnostics,
            SweepPostAnalysisQualityEvaluator.ResolveSweepStartHz(Quality), 20000));
        Assert.True(quality.AllowsMagnitudePlot, quality.PrimaryFailureMessage);

        // The display arrays must pair one to one and hold no NaN or infinity.
        var display = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(res.FrequenciesHz, res.MagnitudeDb, Quality, 0d);
        Assert.NotEmpty(display.FrequenciesHz);
        Assert.Equal(display.FrequenciesHz.Length, display.MagnitudeDb.Length);
        Assert.All(display.MagnitudeDb, db => Assert.True(double.IsFinite(db)));

        var bundle = SweepRawCaptureExportService.BuildBundleFromCaptureCopy(
            run.Capture, 2, Sr, SweepReferenceSourceKind.ExternalInputChannel, 0, 1, run.Reference);
        using var tmp = new TempFolder();
        var wav = tmp.File("capture.wav");
        var csv = tmp.File("capture.csv");
        var gen = tmp.File("generated.wav");
        SweepRawCaptureExportService.WriteCaptureWav(bundle, wav);
        SweepRawCaptureExportService.WriteCaptureCsv(bundle, csv);
        SweepRawCaptureExportService.WriteGeneratedSweepWav(bundle, gen);

        // In a canonical 44-byte WAV header, the channel count is an Int16 at byte 22 and the
        // sample rate an Int32 at byte 24.
        var header = File.ReadAllBytes(wav).AsSpan(0, 44).ToArray();
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(header, 0, 4));
        Assert.Equal(2, BitConverter.ToInt16(header, 22));
        Assert.Equal(Sr, BitConverter.ToInt32(header, 24));
        // Capture.Length / 2 is the number of stereo frames, so the CSV needs more lines than
        // there are frames.
        Assert.True(File.ReadLines(csv).Count() > run.Capture.Length / 2);
        // Reference.Length * 2 is the reference's size at two bytes per sample, and the generated
        // file must be larger than that.
        Assert.True(new FileInfo(gen).Length > run.Reference.Length * 2);
    }
}
