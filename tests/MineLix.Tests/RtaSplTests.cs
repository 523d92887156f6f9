/*
 * Checks the live RTA, acoustic and time weighting, and the live signal classifier against signals
 * whose answers are known. LiveRtaBands creates one RTA trace, starts it, feeds a mono buffer in
 * half-FFT-size blocks and copies the latest band levels in dBFS. The other tests call the
 * weighting, time-weighting, classifier and hysteresis types directly.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Spl;

namespace MineLix.Tests;

/// <summary>Live RTA banding, weighting and the live signal bands, on synthetic signals.</summary>
public class RtaSplTests
{
    private const int Rate = 48000;

    /// <summary>Band levels of a live RTA trace fed the capture in half-window blocks.</summary>
    private static (double[] CenterHz, double[] Db) LiveRtaBands(
        float[] mono, RtaDisplayResolution resolution, int fftSize, int averageDepth)
    {
        var rta = new MultiInputRtaTraceService();
        var trace = rta.Ensure(new SplMonitorDefinition(), 0);
        trace.Start();
        // Only whole half-window blocks are fed. With 8192 points, 0.5 s is 24000 samples, which
        // makes five 4096-sample calls, and the 3520-sample tail is dropped.
        for (var start = 0; start + fftSize / 2 <= mono.Length; start += fftSize / 2)
            rta.ProcessInterleaved(mono.AsSpan(start, fftSize / 2), 1, Rate, fftSize, resolution, averageDepth);

        Assert.True(trace.TryCopyLatestAbsoluteDbfs(out var centers, out var db));
        return (centers, db);
    }

    [Fact]
    public void LiveRta_OneKilohertzSine_ThirdOctaveBandReadsToneLevel()
    {
        // Amplitude 0.1 is -20 dBFS peak; the Hann-windowed bins of one tone sum to 1.5 times its
        // peak power, so the band holding 1 kHz reads -20 + 1.76 dB.
        var (centers, db) = LiveRtaBands(TestSignals.Sine(1000, 0.1, 0.5), RtaDisplayResolution.Octave3, 8192, 1);

        // A third-octave band spans its centre divided and multiplied by 2^(1/6), about 1.122. The
        // band whose centre is 1 kHz therefore covers roughly 891 to 1122 Hz.
        var half = Math.Pow(2, 1.0 / 6);
        var band = Array.FindIndex(centers, c => 1000 >= c / half && 1000 < c * half);
        Assert.InRange(db[band], -20 + 10 * Math.Log10(1.5) - 0.2, -20 + 10 * Math.Log10(1.5) + 0.2);
        // Three third-octave bands down is one octave below the tone, which is expected to sit at
        // least 40 dB under the tone's band.
        Assert.True(db[band - 3] < db[band] - 40, "one octave below the tone stays near the floor");
    }

    [Fact]
    public void LiveRta_PinkNoise_OctaveBandsAreFlat()
    {
        var pink = new PeriodicPinkNoiseBufferCache().GetOrCreate(Rate, new PinkNoiseGeneratorOptions { OptionalSeed = 7 });
        // Four seconds of seeded pink noise, averaged 16 deep, in whole-octave bands.
        var (centers, db) = LiveRtaBands(pink.AsSpan(0, Rate * 4).ToArray(), RtaDisplayResolution.Octave1, 8192, 16);

        // Only bands centred between 80 Hz and 6 kHz are compared, and each must sit within 1.5 dB
        // of their mean.
        var inRange = centers.Select((c, i) => (c, db: db[i])).Where(b => b.c is > 80 and < 6000).ToArray();
        Assert.True(inRange.Length >= 6);
        var mean = inRange.Average(b => b.db);
        Assert.All(inRange, b => Assert.InRange(b.db, mean - 1.5, mean + 1.5));
    }

    [Theory]
    [InlineData(100, AcousticWeightingKind.A, -19.1)]
    [InlineData(1000, AcousticWeightingKind.A, 0.0)]
    [InlineData(31.5, AcousticWeightingKind.C, -3.0)]
    [InlineData(100, AcousticWeightingKind.Z, 0.0)]
    public void BandWeighting_FollowsIecCurves(double hz, AcousticWeightingKind weighting, double expectedDb)
    {
        // The band SPL dashboard weights the FFT spectrum in place before banding.
        double[] levels = [-30.0, double.NaN];
        // The first level moves by the curve's value, so -30 at 100 Hz A-weighted becomes about
        // -49.1. The NaN level must stay NaN.
        WeightingFilterService.ApplyWeightingInPlace([hz, hz], levels, weighting);
        Assert.InRange(levels[0], -30.0 + expectedDb - 0.1, -30.0 + expectedDb + 0.1);
        Assert.True(double.IsNaN(levels[1]));
    }

    [Fact]
    public void TimeWeighting_FastReachesSixtyThreePercentAfterOneTimeConstant()
    {
        var fast = new TimeWeightingService();
        // A zero input over 10 ms starts the average from zero before the unit step.
        fast.UpdateMeanSquare(0.0, 0.01);
        var afterTau = 0.0;
        // 125 steps of 1 ms make 125 ms, the Fast time constant, so the unit step reaches 1 -
        // e^-1, about 0.632.
        for (var i = 0; i < 125; i++)
            afterTau = fast.UpdateMeanSquare(1.0, 0.001);
        Assert.InRange(afterTau, 0.62, 0.64);

        var slow = new TimeWeightingService();
        slow.ConfigureSlow();
        slow.UpdateMeanSquare(0.0, 0.01);
        // Slow has a 1 s constant, so one 125 ms step gives 1 - e^-0.125, about 0.1175.
        Assert.InRange(slow.UpdateMeanSquare(1.0, 0.125), 0.11, 0.12);
        // A mean square of zero maps to NaN instead of negative infinity.
        Assert.True(double.IsNaN(TimeWeightingService.MeanSquareToDb(0)));
    }

    /// <summary>
    /// A peak of 0.99 forces Clip even at -40 dBFS RMS, and a NaN level gives NoSignal.
    /// </summary>
    [Theory]
    [InlineData(-70.0, 0.01f, LiveSignalBand.NoSignal)]
    [InlineData(-45.0, 0.02f, LiveSignalBand.Low)]
    [InlineData(-20.0, 0.3f, LiveSignalBand.Good)]
    [InlineData(-8.0, 0.6f, LiveSignalBand.High)]
    [InlineData(-1.0, 0.9f, LiveSignalBand.Clip)]
    [InlineData(-40.0, 0.99f, LiveSignalBand.Clip)]
    [InlineData(double.NaN, 0f, LiveSignalBand.NoSignal)]
    public void LiveSignalClassifier_BandsByLevelAndPeak(double dbfs, float peak, LiveSignalBand expected) =>
        Assert.Equal(expected, LiveSignalClassifier.ClassifyCold(dbfs, peak));

    [Fact]
    public void LiveSignalHysteresis_PromotesAfterThreeFramesAndLatchesClip()
    {
        // A new band is reported only on the third matching frame, so the first two frames still
        // return NoSignal.
        var tracker = new LiveSignalHysteresisTracker();
        Assert.Equal(LiveSignalBand.NoSignal, tracker.Update(-20, 0.2f));
        Assert.Equal(LiveSignalBand.NoSignal, tracker.Update(-20, 0.2f));
        Assert.Equal(LiveSignalBand.Good, tracker.Update(-20, 0.2f));

        for (var i = 0; i < 3; i++)
            tracker.Update(-20, 0.8f); // peak -1.9 dBFS latches clip
        Assert.Equal(LiveSignalBand.Clip, tracker.StableBand);
        for (var i = 0; i < 3; i++)
            tracker.Update(-20, 0.6f); // -4.4 dBFS: between the -3 and -6 limits, still latched
        Assert.Equal(LiveSignalBand.Clip, tracker.StableBand);
        // A peak of 0.3 is about -10.5 dBFS, below the -6 limit, so the clip latch releases and
        // the band returns to Good.
        for (var i = 0; i < 3; i++)
            tracker.Update(-20, 0.3f);
        Assert.Equal(LiveSignalBand.Good, tracker.StableBand);
    }
}
