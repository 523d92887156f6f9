/*
 * Runs the sweep measurement path on synthetic captures. A delayed, attenuated copy of the played
 * sweep must give the right delay, a flat level and a passing quality check, and its impulse
 * response must save as a float WAV. Other tests check that silence and bad capture setups are
 * refused with a message, that the capture level covers a short final hop, and the per-step limits
 * of the DSP path validation wizard.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Tests;

public class MeasureTests
{
    private const int Sr = TestSignals.Rate;
    /// <summary>
    /// Sweep length used with TestSignals.LogSweep in the silence and setup-error tests.
    /// </summary>
    private const double SweepSeconds = 1.0;

    [Theory]
    [InlineData(480)]
    [InlineData(240)] // off the 32-sample coarse grid of the delay search
    public void PlayedSweepCapturedWithDelayAndGainGivesDelayLevelFlatResponseAndPassesQuality(int delaySamples)
    {
        // As the measurement does: the played sweep and the reference come from the same
        // generator and quality profile; the result then goes through the post-analysis check.
        var gen = new SignalGeneratorService(default(int?));
        var settings = SweepQualityProfile.Get(SweepQuality.Fast64k);
        var played = SweepPlaybackReferenceGenerator.GenerateMonoReference(gen, settings, Sr);
        // The reference is built through ResolveSettings with the same quality and rate, so any
        // difference between the two settings paths would show up as the low correlation checked
        // below.
        var reference = SweepPlaybackReferenceGenerator.GenerateMonoReference(gen, SweepPlaybackReferenceGenerator.ResolveSettings(SweepQuality.Fast64k, 0, Sr), Sr);
        var dur = SweepPlaybackReferenceGenerator.DurationSeconds(settings, Sr);

        Assert.True(TestSignals.TryAnalyse(TestSignals.Delayed(played, delaySamples, 0.5f), reference, dur, out var res, out var error), error);
        // The expected delay is samples divided by 48 per ms: 480 gives 10 ms and 240 gives 5 ms,
        // each within ±0.1 ms.
        Assert.InRange(res!.TotalMeasuredDelayMs, delaySamples / 48.0 - 0.1, delaySamples / 48.0 + 0.1);
        Assert.True(res.AlignmentCorrelation > 0.9, $"corr={res.AlignmentCorrelation}");

        var band = Enumerable.Range(0, res.FrequenciesHz.Length)
            .Where(i => res.FrequenciesHz[i] is >= 100 and <= 10000)
            .Select(i => res.MagnitudeDb[i])
            .ToArray();
        Assert.NotEmpty(band);
        // The median of the sorted band is used because a gain of 0.5 is -6.02 dB, which is what
        // the -7 to -5 window allows.
        var median = band.OrderBy(x => x).ElementAt(band.Length / 2);
        Assert.InRange(median, -7.0, -5.0);
        // Flatness: every bin from 100 Hz to 10 kHz must lie within ±1.5 dB of the median.
        Assert.All(band, db => Assert.InRange(db, median - 1.5, median + 1.5));

        var quality = SweepPostAnalysisQualityEvaluator.Evaluate(new SweepPostAnalysisQualityEvaluator.EvaluateInput(
            res, ReferenceIsInternal: true,
            SweepStartHz: SweepPostAnalysisQualityEvaluator.ResolveSweepStartHz(SweepQuality.Fast64k), SweepEndHz: 20000));
        // When the quality check blocks the magnitude plot, its primary failure message becomes
        // the assertion text.
        Assert.True(quality.AllowsMagnitudePlot, quality.PrimaryFailureMessage);

        // The finished sweep keeps its impulse response as an IEEE-float mono WAV at the capture rate.
        using var tmp = new TempFolder();
        var irWav = tmp.File("sweep_ref_as_ir.wav");
        SweepRawCaptureExportService.WriteFloatWav(irWav, Array.ConvertAll(res.ImpulseResponse, x => (float)x), 1, Sr);
        using var ir = new NAudio.Wave.WaveFileReader(irWav);
        // Comparing tuples checks the encoding, channel count and sample rate in a single
        // assertion.
        Assert.Equal((NAudio.Wave.WaveFormatEncoding.IeeeFloat, 1, Sr), (ir.WaveFormat.Encoding, ir.WaveFormat.Channels, ir.WaveFormat.SampleRate));
        // With one channel, the WAV's sample count equals the impulse response length only if
        // every sample was written once.
        Assert.Equal(res.ImpulseResponse.Length, ir.SampleCount);
    }

    [Fact]
    public void SilentCaptureFailsWithReason()
    {
        var sweep = TestSignals.LogSweep();
        // An all-zero capture, Sr / 2 samples longer than the sweep, so there is nothing to
        // correlate against.
        var capture = new float[sweep.Length + Sr / 2];

        Assert.False(TestSignals.TryAnalyse(capture, sweep, SweepSeconds, out var res, out var error));
        Assert.Null(res);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Fact]
    public void CaptureLevelsOfABurstInTheShortLastHopAreMeasured()
    {
        // Silence, then a burst in the last 100 samples, after the last full 480-sample hop.
        var capture = new float[4900];
        // 4900 samples are ten full 480-sample hops (4800) plus a 100-sample tail, and the burst
        // fills only that tail.
        Array.Fill(capture, 0.5f, 4800, 100);

        var snap = SweepCaptureLevelSnapshotService.TryCompute(capture, 1, Sr, 0, SweepReferenceSourceKind.InternalSoftware, 0, 0);

        // The active window must start at 4800 and cover exactly the 100 burst samples.
        Assert.Equal((4800, 100), (snap.ActiveWindowStartSample, snap.ActiveWindowLengthSamples));
    }

    [Theory]
    [InlineData(44100, 1, SweepReferenceSourceKind.InternalSoftware, 0, 0)] // playback/capture rates differ
    [InlineData(Sr, 1, SweepReferenceSourceKind.ExternalInputChannel, 0, 0)] // external ref needs two inputs
    [InlineData(Sr, 2, SweepReferenceSourceKind.ExternalInputChannel, 1, 1)] // ref and mic on one channel
    [InlineData(Sr, 2, SweepReferenceSourceKind.ExternalInputChannel, 0, 5)] // mic channel out of range
    public void CaptureSetupErrorsAreRefusedWithReason(int playSr, int capCh, SweepReferenceSourceKind refKind, int refCh, int micCh)
    {
        var mono = TestSignals.Delayed(TestSignals.LogSweep(), 100, 0.5f);
        // Sample i of channel c goes to index i * capCh + c, so every channel carries the same
        // delayed sweep.
        var capture = new float[mono.Length * capCh];
        for (var i = 0; i < mono.Length; i++)
            for (var c = 0; c < capCh; c++)
                capture[i * capCh + c] = mono[i];

        // The signal itself is a usable delayed sweep, so each refusal comes from the setup that
        // case breaks.
        Assert.False(SweepMeasurementService.TryAnalyzeInterleavedCapture(
            capture, capCh, 1, playSr, Sr, SweepSeconds, new SignalGeneratorService(default(int?)), 280d,
            refKind, refCh, micCh, out var res, out var error));
        Assert.Null(res);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Theory]
    [InlineData(DspPaValidationStepKind.DirectLoopback, 1.5, 0.97, true)]
    [InlineData(DspPaValidationStepKind.DirectLoopback, 3.0, 0.99, false)]
    [InlineData(DspPaValidationStepKind.DspElectrical, 12.0, 0.90, true)]
    [InlineData(DspPaValidationStepKind.DspElectrical, 12.0, -0.90, false)]
    [InlineData(DspPaValidationStepKind.AcousticPa, 8.0, 0.70, false)]
    public void DspPathValidationStepsUseTheirLimits(DspPaValidationStepKind step, double delayMs, double corr, bool pass) =>
        Assert.Equal(pass, DspPaPathValidationWizard.MeetsStepExpectations(step, delayMs, corr));
}
