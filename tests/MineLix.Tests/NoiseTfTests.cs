/*
 * Runs the Noise TF path on synthetic noise: a Welch H1 snapshot of magnitude and coherence, the
 * delay estimate, then the Find, Insert and Fine steps of the delay state policy. It also covers a
 * Smaart ASCII export that is read back through the trace import. Each policy step returns the
 * state the next one takes, and a found delay stays bound to its session id. Uncorrelated noise
 * and short import files are checked as failing inputs.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Export;
using MineLix.Services.Import;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Tests;

public class NoiseTfTests
{
    private const int Sr = 48000;
    private const int Fft = 4096;
    /// <summary>
    /// 96 samples at 48 samples per ms.
    /// </summary>
    private const int DelaySamples = 96; // 2 ms
    /// <summary>
    /// 20·log10(0.5) ≈ -6.02 dB.
    /// </summary>
    private const float Gain = 0.5f;     // -6.02 dB

    private static float[] Noise(int n, int seed)
    {
        // A fixed seed makes the noise repeatable, and different seeds give independent signals
        // for the low-coherence test.
        var rng = new Random(seed);
        var x = new float[n];
        for (var i = 0; i < n; i++)
            x[i] = (float)(rng.NextDouble() * 2 - 1) * 0.5f;
        return x;
    }

    private static float[] DelayAndScale(float[] x, int delay, float gain)
    {
        var y = new float[x.Length];
        // The first delay samples stay zero and the output keeps the input length, so the last
        // delay input samples are dropped.
        for (var i = delay; i < x.Length; i++)
            y[i] = x[i - delay] * gain;
        return y;
    }

    /// <summary>Welch H1 as the Noise TF worker tick runs it: push, then build the snapshot.</summary>
    private static NoiseTransferFunctionSnapshot Measure(float[] refMono, float[] micMono)
    {
        var service = new NoiseTransferFunctionService();
        // Two seconds at 48 kHz in 4096-point segments must yield at least MinWelchFrames averaged
        // frames before a snapshot is built.
        Assert.True(service.PushWelchSegments(refMono, micMono, Fft) >= NoiseTransferFunctionService.MinWelchFrames);
        Assert.True(service.TryBuildSnapshot(Fft, Sr, -12, -18, hasExternalRef: true, out var snap));
        return snap!;
    }

    /// <summary>
    /// Maps a snapshot and estimate into the frame the display and Fine steps read, converting
    /// phase from radians to degrees.
    /// </summary>
    private static NoiseTfFrame ToFrame(NoiseTransferFunctionSnapshot snap, NoiseTfDelayEstimate estimate, long sessionId) => new()
    {
        GenerationId = estimate.GenerationId,
        SessionId = sessionId,
        Timestamp = DateTimeOffset.UtcNow,
        FrequenciesHz = snap.FrequenciesHz,
        RawMagnitudeDb = snap.MagnitudeDb,
        RawPhaseDegrees = snap.PhaseRadians.Select(r => r * 180 / Math.PI).ToArray(),
        Coherence = snap.CoherenceGamma2,
        CoherenceMean = snap.CoherenceMean,
        MicRawLevelDbfs = snap.MicRmsDbfs,
        RefRawLevelDbfs = snap.RefRmsDbfs,
        CurrentDelayEstimate = estimate
    };

    private static double MedianInBand(double[] freq, double[] values, double lo, double hi)
    {
        // Non-finite values are dropped before sorting, and for an even count the median taken is
        // the upper middle element.
        var band = freq.Select((f, i) => (f, v: values[i]))
            .Where(p => p.f >= lo && p.f <= hi && double.IsFinite(p.v))
            .Select(p => p.v).OrderBy(v => v).ToArray();
        Assert.NotEmpty(band);
        return band[band.Length / 2];
    }

    [Fact]
    public void NoiseThroughDelayAndGainGivesMagnitudeCoherenceDelayAndFindInsertFine()
    {
        var reference = Noise(Sr * 2, 1);
        var mic = DelayAndScale(reference, DelaySamples, Gain);
        var snap = Measure(reference, mic);

        // The expected gain is -6.02 dB, checked as the band median from 300 Hz to 8 kHz.
        Assert.InRange(MedianInBand(snap.FrequenciesHz, snap.MagnitudeDb, 300, 8000), -6.6, -5.5);
        Assert.True(snap.CoherenceMean > 0.9, $"coherence {snap.CoherenceMean}");

        // Delay estimate as the worker tick takes it, then Find → Insert → Fine as the commands do.
        var result = NoiseTfDelayEstimator.Estimate(reference, mic, Sr, snap.CoherenceMean, NoiseTfFindMode.Normal);
        // Find is coarse (first-arrival GCC pick); Fine then brings the delay onto the phase slope.
        Assert.Equal(NoiseTfDelayTrust.Trusted, result.Trust);
        Assert.InRange(result.DelayMs, 2.0 - NoiseTfDelayEstimator.MaxTrustedErrorMs, 2.0 + NoiseTfDelayEstimator.MaxTrustedErrorMs);

        const long session = 7;
        var estimate = NoiseTfDelayEstimator.ToEstimate(result, snap.CoherenceMean, generationId: 1);
        var state = NoiseTfDelayStatePolicy.ApplyEstimate(NoiseTfDelayState.Empty, estimate);
        // Find records session 7, and Insert below must be given the same session to succeed.
        var (found, state2, _) = NoiseTfDelayStatePolicy.TryFind(state, session);
        Assert.True(found);

        var frame = ToFrame(snap, estimate, session);
        // The compensation convention is resolved from the measured phase and the found delay, and
        // then passed to Insert and Fine.
        var convention = NoiseTfPhaseDisplayBuilder.ResolveConvention(frame.FrequenciesHz, frame.RawPhaseDegrees, result.DelayMs);
        var (inserted, state3, _) = NoiseTfDelayStatePolicy.TryInsert(state2, session, convention);
        Assert.True(inserted);
        Assert.Equal(NoiseTfPhaseDisplayMode.DelayCompensated, state3.PhaseDisplayMode);

        var eval = NoiseTfFineDelayEstimator.Evaluate(
            frame.FrequenciesHz, frame.RawPhaseDegrees, frame.Coherence,
            state3.EffectiveInsertedDelayMs!.Value, state3.FineCorrectionMs, convention,
            foundDelayMs: result.DelayMs, candidateDelayMs: result.DelayMs);
        // The commit message becomes the assertion text if Fine ends neither Applied nor
        // Converged.
        var (_, state4, message) = NoiseTfDelayStatePolicy.TryCommitFineEvaluation(state3, eval);
        Assert.True(state4.FineStatus is NoiseTfFineRunStatus.Applied or NoiseTfFineRunStatus.Converged, message);
        // After Fine, the effective inserted delay is within 0.01 ms of the true 2 ms.
        Assert.InRange(state4.EffectiveInsertedDelayMs!.Value, 1.99, 2.01);
    }

    [Fact]
    public void UncorrelatedNoiseGivesLowCoherenceAndNoTrustedDelay()
    {
        var reference = Noise(Sr * 2, 1);
        var mic = Noise(Sr * 2, 2);
        var snap = Measure(reference, mic);

        // Two seeds give independent noise, so the coherence stays below 0.3 and no trusted delay
        // is allowed.
        Assert.True(snap.CoherenceMean < 0.3, $"coherence {snap.CoherenceMean}");
        var result = NoiseTfDelayEstimator.Estimate(reference, mic, Sr, snap.CoherenceMean, NoiseTfFindMode.Normal);
        Assert.NotEqual(NoiseTfDelayTrust.Trusted, result.Trust);
    }

    [Theory]
    [InlineData(NoiseTfDelayTrust.Trusted, 2.0, true)]
    [InlineData(NoiseTfDelayTrust.Preview, 2.0, true)]
    [InlineData(NoiseTfDelayTrust.Untrusted, 2.0, false)]
    [InlineData(NoiseTfDelayTrust.Trusted, double.NaN, false)]
    public void FindNeedsAnEligibleEstimateAndInsertTheSameSession(NoiseTfDelayTrust trust, double delayMs, bool findable)
    {
        // Only the trust and the delay vary between cases; a NaN delay is not findable even when
        // trusted.
        var estimate = new NoiseTfDelayEstimate(1, delayMs, trust, "", 0.9, 0.5);
        var state = NoiseTfDelayStatePolicy.ApplyEstimate(NoiseTfDelayState.Empty, estimate);
        Assert.Equal(findable, NoiseTfDelayStatePolicy.CanFind(state));

        // TryFind must agree with CanFind in each case, and a found state is then checked against
        // two sessions.
        var (found, next, _) = NoiseTfDelayStatePolicy.TryFind(state, currentSessionId: 3);
        Assert.Equal(findable, found);
        if (!findable)
            return;
        // A Found delay is insertable only in the session it was found in.
        Assert.False(NoiseTfDelayStatePolicy.TryInsert(next, 4, PhaseCompensationConvention.AddDelayPhase).Success);
        Assert.True(NoiseTfDelayStatePolicy.TryInsert(next, 3, PhaseCompensationConvention.AddDelayPhase).Success);
    }

    [Theory]
    [InlineData(SmaartExportResolution.Compact)]
    [InlineData(SmaartExportResolution.FullMetadata)]
    public async Task NoiseTfSmaartExportReadsBackThroughTraceImport(SmaartExportResolution resolution)
    {
        var reference = Noise(Sr * 2, 3);
        var snap = Measure(reference, DelayAndScale(reference, DelaySamples, Gain));
        const long session = 11;
        var estimate = new NoiseTfDelayEstimate(1, 2.0, NoiseTfDelayTrust.Trusted, "", snap.CoherenceMean, 0.5);
        var state = NoiseTfDelayState.Empty;
        // A refresh context for session 11 with an empty delay state, from which the display frame
        // for export is built.
        var refresh = NoiseTfDisplayFrameBuilder.CaptureRefreshContext(1, session, 0, 0, state, 1);
        var display = NoiseTfDisplayFrameBuilder.Build(ToFrame(snap, estimate, session), refresh, state);

        Assert.True(NoiseTfTransferFunctionExportSnapshotProvider.TryCreate(
            display, session, "Noise TF test", Sr, Fft, "Off", out var export, out var error), error);

        using var tmp = new TempFolder();
        var path = tmp.File("trace.txt");
        // Passed with a default cancellation token and the chosen resolution.
        var result = await SmaartAsciiTransferFunctionExporter.ExportAsync(export!, path, default, resolution);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(resolution, result.Resolution);

        var imported = SmaartAsciiTraceImportService.ImportFile(path);
        Assert.NotNull(imported.Trace);
        var trace = imported.Trace!;
        // The import yields one frequency row for each row the exporter reports writing.
        Assert.Equal(result.RowsWritten, trace.FrequencyHz.Length);
        Assert.True(trace.HasPhase && trace.HasCoherence);
        // Magnitude and coherence survive the export and import, so the same band limits hold as
        // on the snapshot.
        Assert.InRange(MedianInBand(trace.FrequencyHz, trace.MagnitudeDb, 300, 8000), -6.6, -5.5);
        Assert.True(MedianInBand(trace.FrequencyHz, trace.Coherence!, 300, 8000) > 0.9);

        // Full resolution is a Sweep-only form: a Noise TF snapshot is refused, no file written.
        var full = await SmaartAsciiTransferFunctionExporter.ExportAsync(
            export!, tmp.File("full.txt"), default, SmaartExportResolution.FullResolution);
        Assert.False(full.Success);
        Assert.False(File.Exists(tmp.File("full.txt")));
    }

    [Theory]
    [InlineData("", "empty")]
    [InlineData("Frequency\tMagnitude\n100\t1\n200\t2\n", "at least")]
    public void TraceImportRejectsEmptyAndTooShortFiles(string text, string expected)
    {
        // An empty text must fail with a message containing "empty", and a file with two data rows
        // must fail with one containing "at least".
        var result = SmaartAsciiTraceImportService.ImportAsciiText(text);
        Assert.Null(result.Trace);
        Assert.Contains(expected, result.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }
}
