using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Tests;

/// <summary>Synthetic signals, grids and sweep results that several test files share.</summary>
internal static class TestSignals
{
    public const int Rate = 48000;

    /// <summary>Sine of the given peak amplitude in one channel of an interleaved buffer.</summary>
    public static float[] Sine(double hz, double amplitude, double seconds, int channels = 1, int channel = 0)
    {
        var frames = (int)(Rate * seconds);
        var x = new float[frames * channels];
        for (var i = 0; i < frames; i++)
            x[i * channels + channel] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate));
        return x;
    }

    /// <summary>Sine with the given RMS level in dBFS.</summary>
    public static float[] Tone(double hz, double rmsDbfs, double seconds, int channels = 1, int channel = 0) =>
        Sine(hz, Math.Sqrt(2) * Math.Pow(10, rmsDbfs / 20), seconds, channels, channel);

    /// <summary>n points log-spaced from lo to hi.</summary>
    public static double[] LogGrid(double lo, double hi, int n) =>
        Enumerable.Range(0, n).Select(i => lo * Math.Pow(hi / lo, i / (double)(n - 1))).ToArray();

    /// <summary>The 1 s, 20 Hz–20 kHz log sweep.</summary>
    public static float[] LogSweep() => SweepMeasurementService.GenerateLogSweep(20, 20000, 1.0, Rate, 1);

    /// <summary>Mono capture: silence, then the signal scaled by gain, then a 250 ms silent tail.</summary>
    public static float[] Delayed(float[] signal, int delaySamples, float gain)
    {
        var cap = new float[delaySamples + signal.Length + Rate / 4];
        for (var i = 0; i < signal.Length; i++)
            cap[delaySamples + i] = signal[i] * gain;
        return cap;
    }

    /// <summary>Analyses a mono capture against the played sweep as the internal software reference.</summary>
    public static bool TryAnalyse(float[] capture, float[] reference, double seconds, out SweepMeasurementResult? result, out string? error) =>
        SweepMeasurementService.TryAnalyzeInterleavedCapture(
            capture, 1, 1, Rate, Rate, seconds, new SignalGeneratorService(default(int?)), 280d,
            SweepReferenceSourceKind.InternalSoftware, 0, 0, out result, out error, null, reference);

    /// <summary>The log sweep captured after delaySamples at gain and analysed.</summary>
    public static SweepMeasurementResult MeasuredSweep(int delaySamples, float gain)
    {
        var sweep = LogSweep();
        Assert.True(TryAnalyse(Delayed(sweep, delaySamples, gain), sweep, 1.0, out var result, out var error), error);
        return result!;
    }

    /// <summary>A sweep result of a known response, for the tools that read one.</summary>
    public static SweepMeasurementResult SweepResult(
        double[] f, double[] magnitudeDb, double[] phaseRad, double[]? coherence = null,
        double correlation = 0.95, double delayMs = 0, int fftSize = 4096) => new()
    {
        SampleRate = Rate,
        FrequenciesHz = f,
        MagnitudeDb = magnitudeDb,
        PhaseRadians = phaseRad,
        MagnitudeCoherenceGamma2 = coherence ?? Enumerable.Repeat(0.99, f.Length).ToArray(),
        ImpulseResponse = [1.0, 0],
        GatedImpulseResponse = [1.0, 0],
        AlignmentCorrelation = correlation,
        TotalMeasuredDelayMs = delayMs,
        CorrelationAlignmentDelayMsInteger = (int)Math.Round(delayMs),
        CorrelationAlignmentDelayMsRefined = delayMs,
        IrPeakTimeMsInWindow = delayMs,
        AlignmentDelaySamplesRefined = delayMs * Rate / 1000,
        DeconvolutionFftSize = fftSize,
        CorrelationSearchMaxDelaySamples = 4800,
    };
}

/// <summary>A fresh folder under the temp path, deleted with its contents on Dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("minelix-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        if (Directory.Exists(Path))
            Directory.Delete(Path, recursive: true);
    }
}

/// <summary>
/// Tests that change process-wide state (language, settings and storage folders, update folder,
/// environment) run one after another, after all parallel tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessWideStateCollection
{
    public const string Name = "Process-wide state";
}
