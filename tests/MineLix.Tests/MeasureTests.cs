using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Tests;

public class MeasureTests
{
    private const int Sr = 48000;
    private const double SweepSeconds = 1.0;

    /// <summary>Mono capture: silence, then the sweep scaled by gain, then a silent tail.</summary>
    private static float[] Capture(float[] sweep, int delaySamples, float gain)
    {
        var cap = new float[delaySamples + sweep.Length + Sr / 4];
        for (var i = 0; i < sweep.Length; i++)
            cap[delaySamples + i] = sweep[i] * gain;
        return cap;
    }

    private static bool Analyse(float[] capture, float[] reference, out SweepMeasurementResult? result, out string? error) =>
        SweepMeasurementService.TryAnalyzeInterleavedCapture(
            capture, 1, 1, Sr, Sr, SweepSeconds, new SignalGeneratorService(default(int?)), 280d,
            SweepReferenceSourceKind.InternalSoftware, 0, 0, out result, out error,
            null, reference);

    [Fact]
    public void DelayedScaledSweepGivesDelayLevelAndFlatResponse()
    {
        var sweep = SweepMeasurementService.GenerateLogSweep(20, 20000, SweepSeconds, Sr, 1);
        var capture = Capture(sweep, delaySamples: 240, gain: 0.5f);

        Assert.True(Analyse(capture, sweep, out var res, out var error), error);
        Assert.InRange(res!.TotalMeasuredDelayMs, 4.9, 5.1);
        Assert.True(res.AlignmentCorrelation > 0.9, $"corr={res.AlignmentCorrelation}");

        var band = Enumerable.Range(0, res.FrequenciesHz.Length)
            .Where(i => res.FrequenciesHz[i] is >= 100 and <= 10000)
            .Select(i => res.MagnitudeDb[i])
            .ToArray();
        Assert.NotEmpty(band);
        var median = band.OrderBy(x => x).ElementAt(band.Length / 2);
        Assert.InRange(median, -7.0, -5.0);
        Assert.All(band, db => Assert.InRange(db, median - 1.5, median + 1.5));
    }

    [Fact]
    public void SilentCaptureFailsWithReason()
    {
        var sweep = SweepMeasurementService.GenerateLogSweep(20, 20000, SweepSeconds, Sr, 1);
        var capture = new float[sweep.Length + Sr / 2];

        Assert.False(Analyse(capture, sweep, out var res, out var error));
        Assert.Null(res);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
