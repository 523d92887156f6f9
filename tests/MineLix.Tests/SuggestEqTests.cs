/*
 * Runs the suggested-EQ chain on a synthetic 1 kHz bump: flat target, error against it, solver fed
 * the wide-smoothed error, then the measured response simulated with the solved bands applied.
 */
using MineLix.Services.Analysis;

namespace MineLix.Tests;

/// <summary>Suggested EQ (job 14): target → error → solver → simulated, as SuggestEqAsync joins them.</summary>
public class SuggestEqTests
{
    [Fact]
    public void SuggestEqCutsARoomBumpAndTheSimulatedResponseComesCloserToTheTarget()
    {
        // A measured response with a +6 dB, half-octave-wide bump at 1 kHz on a 400-point log grid.
        var freq = TestSignals.LogGrid(20, 20000, 400);
        // A Gaussian in octaves: 6 dB at 1 kHz, and at 2^0.25 × 1 kHz ≈ 1189 Hz it falls to 6·e^-1
        // ≈ 2.2 dB.
        var measured = freq.Select(f => 6.0 * Math.Exp(-Math.Pow(Math.Log2(f / 1000.0) / 0.25, 2))).ToArray();

        var target = new TargetCurveService().BuildLogSpaced(TargetCurvePreset.Flat, 20.0, 20000.0, 180);
        var error = new ResponseErrorAnalyzer(0.32, 0.14, 7.0).Analyze(freq, measured, target.FrequenciesHz, target.MagnitudeDb);
        // The 180-point target is compared on the 400-point measured grid, so the error has one
        // value per measured frequency.
        Assert.Equal(freq.Length, error.ErrorDb.Length);

        var eq = new EqSolverService().Solve(freq, error.WideSmoothedErrorDb, new EqSolverOptions
        {
            MaxBands = 8,
            MaxBoostDb = 3,
            MaxCutDb = -4,
            MaxQ = 4,
            PreferCutPeaks = true,
            SampleRate = 48000,
            HasMicCalibration = false,
        });
        var simulated = new EqSimulationService().SimulateMeasured(freq, measured, eq.Bands, 48000);

        var cut = eq.Bands.MinBy(b => b.GainDb)!;
        Assert.InRange(cut.FrequencyHz, 800, 1250);
        Assert.InRange(cut.GainDb, -4.0, -1.0);
        // The first grid point at or above 1 kHz, so it can sit slightly past the bump's peak.
        int at1k = Array.FindIndex(freq, f => f >= 1000);
        Assert.True(simulated[at1k] < measured[at1k] - 1.0, $"simulated {simulated[at1k]:0.0} dB vs measured {measured[at1k]:0.0} dB");
        Assert.DoesNotContain(eq.Bands, b => b.GainDb > 3.0 || b.GainDb < -4.0);
    }
}
