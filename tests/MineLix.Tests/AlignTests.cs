/*
 * Tests the alignment services on synthetic traces built from known delays and polarities. Each
 * case writes a pure delay's phase lag, plus an optional half-turn inversion, into flat 0 dB
 * magnitudes with high coherence. It then checks that the sub-align analyzer, the Full/Sub phase
 * align service or the two-speaker service recommends that same delay, side and polarity. Other
 * cases check the refusal paths and the confidence tier policy on its own.
 */
using MineLix.Models;
using MineLix.Services.Alignment;
using MineLix.Services.Analysis;
using MineLix.Services.SubAlign;

namespace MineLix.Tests;

/// <summary>Sub alignment, Full/Sub phase align and two-speaker alignment (job 13).</summary>
public class AlignTests
{
    /// <summary>
    /// Sub-align trace with a flat 0 dB magnitude, coherence 0.95 at every bin and all bins counted
    /// valid, so only the phase function differs between traces.
    /// </summary>
    private static SubAlignTrace Trace(double[] f, Func<double, double> phaseRad) => new()
    {
        Id = Guid.NewGuid(),
        FrequenciesHz = f,
        MagnitudeDb = f.Select(_ => 0.0).ToArray(),
        PhaseRadians = f.Select(phaseRad).ToArray(),
        CoherenceGamma2 = f.Select(_ => 0.95).ToArray(),
        ValidBinCount = f.Length,
    };

    [Theory]
    [InlineData(2.0, false)]
    [InlineData(3.0, true)]
    public void PhaseMatchRecommendsTheBuiltDelayAndPolarity(double delayMs, bool invertedSub)
    {
        // The sub trails the full-range by delayMs (the analyzer's own delay model) and may be wired
        // inverted; the full-range needs that delay and the sub its polarity turned back.
        var f = TestSignals.LogGrid(20, 400, 240);
        var full = Trace(f, _ => 0.0);
        // Phase of a pure delay is −2π·f·delay in radians; at 100 Hz and 2 ms that is −0.4π
        // (−72°), and the inverted case adds π.
        var sub = Trace(f, hz => -2 * Math.PI * hz * delayMs / 1000.0 + (invertedSub ? Math.PI : 0));

        var r = SubAlignAnalyzer.AnalyzeForPhaseMatch(full, sub)!;

        Assert.Equal(SubAlignDelayTarget.Full, r.RecommendedDelayTarget);
        Assert.Equal(delayMs, r.RecommendedDelayMs, 1);
        Assert.Equal(invertedSub ? SubAlignPolarityRecommendation.InvertSub : SubAlignPolarityRecommendation.Normal,
            r.PolarityRecommendation);
        // 20·log10(2) ≈ 6.02 dB, checked to one decimal: two equal 0 dB responses added in phase
        // double the amplitude.
        Assert.Equal(20 * Math.Log10(2), r.PredictedSumDb, 1); // two equal 0 dB responses in phase
        Assert.True(r.SumGainDb > 0);

        // Previewing the recommendation predicts the same coherent sum.
        var preview = SubAlignAnalyzer.ApplyVirtualDelay(full, sub, r, r.RecommendedDelayMs, r.RecommendedDelayTarget, r.PolarityRecommendation);
        Assert.True(preview.VirtualDelayApplied);
        Assert.Equal(20 * Math.Log10(2), preview.PredictedSumDb, 1);
    }

    [Fact]
    public void PhaseMatchWithoutOverlapReportsInsufficientData()
    {
        // The full-range covers 1–20 kHz and the sub 20–60 Hz, so they share no band; the analyzer
        // is expected to return a result carrying that status rather than null.
        var full = Trace(TestSignals.LogGrid(1000, 20000, 100), _ => 0.0);
        var sub = Trace(TestSignals.LogGrid(20, 60, 100), _ => 0.0);

        var r = SubAlignAnalyzer.AnalyzeForPhaseMatch(full, sub)!;

        Assert.Equal(SubAlignMatchStatus.InsufficientData, r.Status);
    }

    /// <summary>
    /// Noise TF snapshot with flat magnitude and coherence 0.95. The phase is wrapped into ±180° as
    /// captured data would be. Session 7 and a 10 ms delay are the defaults that the refusal test
    /// varies.
    /// </summary>
    private static MeasurementSnapshot Snapshot(double[] f, Func<double, double> phaseDeg, long session = 7, double delayMs = 10,
        double? compensatedMs = null) => new()
    {
        Id = Guid.NewGuid(),
        MeasurementMode = "Noise TF",
        NoiseTfSessionId = session,
        DelayMs = delayMs,
        NoiseTfEffectiveDelayMsAtCapture = compensatedMs,
        MagnitudeFrequenciesHz = f,
        MagnitudeDb = f.Select(_ => 0.0).ToArray(),
        PhaseFrequenciesHz = f,
        PhaseDegrees = f.Select(hz => CircularPhaseMath.WrapTo180(phaseDeg(hz))).ToArray(),
        CoherenceGamma2 = f.Select(_ => 0.95).ToArray(),
    };

    /// <summary>Captured phase of a trace arriving delayMs late (a delay lags the phase), maybe inverted.</summary>
    private static Func<double, double> Late(double delayMs, bool invert = false) =>
        hz => -PhaseDelayCompensationHelper.CompensationDegreesAtFrequency(hz, delayMs, PhaseCompensationConvention.AddDelayPhase)
              + (invert ? 180 : 0);

    [Theory]
    [InlineData(1.2, 2.0, 2.0, false, FullSubPolarityRecommendation.Keep)]
    [InlineData(1.5, 0.0, 0.0, true, FullSubPolarityRecommendation.CheckInvert)]
    [InlineData(-2.4, 0.0, 0.0, false, FullSubPolarityRecommendation.Keep)]
    [InlineData(3.0, 2.0, 5.0, false, FullSubPolarityRecommendation.Keep)]
    public void FullSubAlignAdvisesTheDelayOnTheSideThatArrivesFirst(
        double subLateMs, double fullCompensatedMs, double subCompensatedMs, bool invert, FullSubPolarityRecommendation expected)
    {
        // Each capture has its compensation removed, as Noise TF does: the full arrives at its
        // compensation, the sub subLateMs later. A late sub gets the delay on the full.
        var f = TestSignals.LogGrid(30, 300, 200);
        var selection = FullSubPhaseAlignSelection.TryCreate(50, 200)!;
        var full = Snapshot(f, _ => 0, compensatedMs: fullCompensatedMs);
        // The sub carries only the lag left after its own compensation is removed: fullComp +
        // subLate − subComp. In the last row that is 2 + 3 − 5 = 0, so its phase looks aligned,
        // and the expected −3 ms has to be recovered from the compensation values.
        var sub = Snapshot(f, Late(fullCompensatedMs + subLateMs - subCompensatedMs, invert), compensatedMs: subCompensatedMs);

        var r = FullSubPhaseAlignService.Analyze(full, sub, selection);

        Assert.True(r.Success, r.ErrorKey);
        // A late sub (positive subLateMs) gives a negative recommendation with the delay placed on
        // the full. The −2.4 row gives +2.4 ms on the sub, and in every row ApplyDelayMs is the
        // magnitude.
        Assert.Equal(-subLateMs, r.RecommendedDelayMs, 1);
        Assert.Equal(subLateMs > 0, r.ApplyDelayToFullInstead);
        Assert.Equal(Math.Abs(subLateMs), r.ApplyDelayMs, 1);
        Assert.Equal(expected, r.Polarity);
    }

    [Fact]
    public void TwoSpeakersWithAKnownOffsetAreAligned()
    {
        var f = TestSignals.LogGrid(100, 2000, 200);
        var request = new TwoSpeakerAlignRequest
        {
            Speaker1 = CommonReferencePhaseService.FromPayload(Guid.NewGuid(), "L", Snapshot(f, _ => 0)),
            Speaker2 = CommonReferencePhaseService.FromPayload(Guid.NewGuid(), "R", Snapshot(f, Late(0.8), delayMs: 10.8)),
            Band = new AlignFrequencyBand { LowHz = 200, HighHz = 1000 },
        };

        var r = TwoSpeakerAlignmentService.Align(request);

        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal(0.8, r.EngineResult!.ApplyDelayMs, 1);
        // Speaker 2's DelayMs of 10.8 against the default 10 gives the 0.8 ms gap, which
        // TimeDeltaMs must match to six decimals.
        Assert.Equal(0.8, r.TimeDeltaMs, 6);
        Assert.True(r.EngineResult.ApplyDelayToFullInstead); // speaker 2 arrives late, so speaker 1 gets the delay
    }

    [Theory]
    [InlineData("same")]     // one snapshot twice
    [InlineData("session")]  // different measurement sessions
    [InlineData("mode")]     // not a Noise TF snapshot
    public void TwoSpeakerAlignRefusesWhatCannotBeCompared(string fault)
    {
        var f = TestSignals.LogGrid(100, 2000, 50);
        var id = Guid.NewGuid();
        // Each fault breaks one requirement: "same" reuses speaker 1's id, "session" changes the
        // session to 8, and "mode" supplies a Sweep snapshot. Every case must fail with a
        // non-blank message.
        var s2 = fault switch
        {
            "session" => Snapshot(f, _ => 0, session: 8),
            "mode" => new MeasurementSnapshot
            {
                MeasurementMode = "Sweep", MagnitudeFrequenciesHz = f, MagnitudeDb = new double[f.Length],
                PhaseFrequenciesHz = f, PhaseDegrees = new double[f.Length], DelayMs = 10, NoiseTfSessionId = 7,
            },
            _ => Snapshot(f, _ => 0),
        };
        var request = new TwoSpeakerAlignRequest
        {
            Speaker1 = CommonReferencePhaseService.FromPayload(id, "L", Snapshot(f, _ => 0)),
            Speaker2 = CommonReferencePhaseService.FromPayload(fault == "same" ? id : Guid.NewGuid(), "R", s2),
            Band = new AlignFrequencyBand { LowHz = 200, HighHz = 1000 },
        };

        var r = TwoSpeakerAlignmentService.Align(request);

        Assert.False(r.Success);
        Assert.False(string.IsNullOrWhiteSpace(r.ErrorMessage));
    }

    [Theory]
    [InlineData(0.30, 10, 0.9, FullSubConfidenceTier.Insufficient)]
    [InlineData(0.90, 60, 0.9, FullSubConfidenceTier.Low)]
    [InlineData(0.70, 30, 0.6, FullSubConfidenceTier.Good)]
    [InlineData(0.90, 10, 0.9, FullSubConfidenceTier.Trusted)]
    public void ConfidenceTierFollowsCoverageAndResidual(double coverage, double meanAfter, double confidence, FullSubConfidenceTier expected)
    {
        // The four rows step from too little coverage (0.30), through a high mean residual (60),
        // to the Good and Trusted tiers. Both flags stay false, so only the three numbers vary
        // between rows.
        Assert.Equal(expected, FullSubPhaseAlignConfidencePolicy.ResolveTier(coverage, meanAfter, confidence, false, false));
    }
}
