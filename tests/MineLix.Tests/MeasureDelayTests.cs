/*
 * Checks the delay measurement steps on a synthetic measured sweep: the delay finder's delay and
 * polarity reading, the lock policy that picks a manual, held or new delay, and the impulse
 * snapshot with its energy-time curve. Each test builds its own inputs through TestSignals and
 * calls the static services directly, so no state is shared between tests.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Impulse;
using MineLix.Services.Measurement;

namespace MineLix.Tests;

public class MeasureDelayTests
{
    private const int Sr = TestSignals.Rate;

    [Fact]
    public void DelayFinderReadsMeasuredDelayAndPolarityFromTheSweep()
    {
        // The sweep is delayed by 480 samples, which at 48 samples per ms is the 10 ms the range
        // below expects.
        var normal = DelayFinderEtcAnalyzer.Build(new DelayFinderEtcAnalyzer.BuildInput(
            TestSignals.MeasuredSweep(480, 0.5f), double.NaN, false, MeasuredDelayLockTrust.None));
        Assert.InRange(normal.MeasuredDelayMs, 9.9, 10.1);
        Assert.True(normal.HasMeasurement);
        Assert.NotEmpty(normal.EtcPoints);

        // A negative gain flips the sign of the captured sweep, which the polarity evaluator must
        // report as Negative.
        var inverted = TestSignals.MeasuredSweep(480, -0.5f);
        Assert.Equal(MeasuredPolarityKind.Negative,
            MeasuredPolarityEvaluator.Evaluate(inverted, inverted.AlignmentCorrelation).Kind);
    }

    [Theory]
    [InlineData(DelayLockMode.Manual, 0.20, DelayLockAction.UseManual, 3.0)]       // a manual delay wins
    [InlineData(DelayLockMode.HoldLastGood, 0.95, DelayLockAction.HoldLastGood, 10.0)]
    [InlineData(DelayLockMode.Auto, 0.40, DelayLockAction.HoldLastGood, 10.0)]     // weak jump keeps the last good delay
    [InlineData(DelayLockMode.Auto, 0.95, DelayLockAction.AcceptCandidate, 25.0)]  // a strong candidate replaces it
    public void DelayLockPolicyHoldsOrReplacesTheTrustedDelay(DelayLockMode mode, double corr, DelayLockAction action, double effectiveMs)
    {
        // The held delay is 10 ms, the candidate is 25 ms and the manual delay is 3 ms, so the
        // expected effective delay shows which of the three the policy chose.
        var last = new TrustedDelayState { DelayMs = 10.0, Correlation = 0.9, RecordedAtUtc = DateTimeOffset.UtcNow };
        var decision = DelayTrustPolicy.Evaluate(25.0, corr, 1200, Sr, last, mode, manualDelayMs: 3.0);
        Assert.Equal(action, decision.Action);
        Assert.Equal(effectiveMs, decision.EffectiveDelayMs, 6);
    }

    [Fact]
    public void ImpulseSnapshotNormalisesTheIrToItsPeak()
    {
        var res = TestSignals.MeasuredSweep(480, 0.5f);
        var snap = ImpulseSnapshotService.Capture(res, 10.0, 10.0);
        Assert.True(snap.HasRealImpulseData);
        // After normalisation the largest absolute sample is 1.0, so the energy-time curve peaks
        // at or just below 0 dB.
        Assert.Equal(1.0, snap.AmplitudeNormalized.Max(Math.Abs), 6);
        var etc = ImpulseSnapshotService.BuildEtc(snap);
        Assert.InRange(etc.Max(p => p.LevelDb), -1.0, 0.0);

        // With no sweep result there is no impulse data, but the candidate delay that was passed
        // in is still kept.
        var none = ImpulseSnapshotService.Capture(null, 10.0, double.NaN);
        Assert.False(none.HasRealImpulseData);
        Assert.Equal(10.0, none.CandidateDelayMs);
    }
}
