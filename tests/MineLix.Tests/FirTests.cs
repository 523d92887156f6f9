/*
 * Tests the phase FIR tools against a known phase error. KnownPhaseError puts a sine-shaped bump
 * into 300–3000 Hz on a log grid, BuildPlan feeds it to PhaseZeroFirPlanBuilder, and a lazily
 * built plan is shared by several tests. The phase checks take a FIR's added phase as its response
 * minus that of a unit impulse at the same centre, so the bulk delay cancels, and then compare
 * residuals before and after. Further tests cover magnitude correction, guarded exports with their
 * lab marker and sidecar, the headerless file validator, the before/after verify evaluator, the
 * Smart FIR guide and the DSP preset text. Interp reads values between grid points.
 */
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Tests;

public class FirTests
{
    private static readonly PhaseRegionBounds Region = new(300, 3000);

    /// <summary>Log grid 20 Hz–20 kHz with a smooth phase bump of ±<paramref name="bumpDeg"/> inside 300–3000 Hz.</summary>
    private static (double[] F, double[] PhaseRad) KnownPhaseError(double bumpDeg = 60)
    {
        var f = TestSignals.LogGrid(20, 20000, 800);
        var p = new double[f.Length];
        for (int i = 0; i < f.Length; i++)
        {
            // x is the frequency's position across the region on a log scale: 0 at 300 Hz and 1 at
            // 3000 Hz.
            double x = Math.Log(f[i] / Region.LowHz) / Math.Log(Region.HighHz / Region.LowHz);
            // One full sine period spans the region. About 533 Hz (x = 0.25) gets +bumpDeg, about
            // 949 Hz (x = 0.5) returns to 0, and about 1687 Hz (x = 0.75) gets −bumpDeg. Outside
            // the region the phase is 0.
            double deg = x is > 0 and < 1 ? bumpDeg * Math.Sin(2 * Math.PI * x) : 0;
            p[i] = deg * Math.PI / 180;
        }

        return (f, p);
    }

    /// <summary>Auto FIR plan for the known phase error, lifted by offsetDeg.</summary>
    private static PhaseZeroFirPlan BuildPlan(double offsetDeg)
    {
        var (f, p) = KnownPhaseError();
        // The offset lifts the whole curve evenly, and the effect-check test uses this with 90°.
        var phase = p.Select(r => r + offsetDeg * Math.PI / 180).ToArray();
        // A failing build reports its error as the assert message.
        Assert.True(PhaseZeroFirPlanBuilder.TryBuild(
            TestSignals.SweepResult(f, new double[f.Length], phase), Region.LowHz, Region.HighHz, 1024, 48000, 0, true, "test", 0,
            null, null, true, 1.0 / 12, out var plan, out var error), error);
        return plan!;
    }

    /// <summary>
    /// The plan is built once on first use and reused by every test that calls BuildAutoFirPlan.
    /// </summary>
    private static readonly Lazy<PhaseZeroFirPlan> AutoFirPlan = new(() => BuildPlan(0));

    private static PhaseZeroFirPlan BuildAutoFirPlan() => AutoFirPlan.Value;

    [Fact]
    public void CorrectionFirForAKnownPhaseErrorFlattensItInTheRegion()
    {
        var (f, p) = KnownPhaseError();
        var options = new PhaseFirExportOptions { TapCount = 2048, Mode = PhaseFirExportMode.PhaseOnly };

        var build = PhaseFirCorrectionBuilder.TryBuildToTargetDegrees(f, p, new double[f.Length], Region, 0, 0, options);
        Assert.True(build.Success, build.Message);

        // The FIR is linear phase around tap 1024: its correction is its phase against a unit
        // impulse at that tap. Added to the measured phase, the bump must be gone in the region.
        var identity = new double[build.Taps.Length];
        // 1024 is the middle of the 2048 taps.
        identity[1024] = 1;
        var response = FirFrequencyResponse.Compute(build.Taps, 48000, 512);
        var delay = FirFrequencyResponse.Compute(identity, 48000, 512);
        double before = 0, after = 0;
        int count = 0;
        for (int i = 0; i < response.FrequenciesHz.Length; i++)
        {
            double hz = response.FrequenciesHz[i];
            // Only 500–2500 Hz is judged, inside the region and away from its edges.
            if (hz < 500 || hz > 2500)
                continue;
            double measured = Interp(f, p, hz) * 180 / Math.PI;
            double fir = response.PhaseDegrees[i] - delay.PhaseDegrees[i];
            // IEEERemainder wraps the sum to ±180°, so a full turn of phase does not count as
            // error.
            double total = Math.IEEERemainder(measured + fir, 360);
            before += measured * measured;
            after += total * total;
            count++;
        }

        // Requiring more than 20 bins keeps a few points from deciding the result. The FIR must
        // remove at least 80 % of the RMS phase error.
        Assert.True(count > 20);
        Assert.True(Math.Sqrt(after / count) < 0.2 * Math.Sqrt(before / count),
            $"RMS before {Math.Sqrt(before / count):0.0}°, after {Math.Sqrt(after / count):0.0}°");
    }

    [Fact]
    public void MagnitudeAndPhaseFirCutsAMeasuredPeak()
    {
        // A measured +6 dB peak at 1 kHz must come out as a cut there, not be reproduced.
        var f = TestSignals.LogGrid(20, 20000, 800);
        // The curve is 6·exp(−2·log2(f/1 kHz)²): +6 dB at 1 kHz and exp(−18), practically nothing,
        // three octaves up at 8 kHz. That makes 8 kHz the flat reference.
        var magnitudeDb = f.Select(hz => 6 * Math.Exp(-2 * Math.Pow(Math.Log2(hz / 1000), 2))).ToArray();
        var options = new PhaseFirExportOptions { TapCount = 2048, Mode = PhaseFirExportMode.MagnitudeAndPhase };

        var build = PhaseFirCorrectionBuilder.TryBuild(f, new double[f.Length], magnitudeDb, Region, 0, options);
        Assert.True(build.Success, build.Message);

        var response = FirFrequencyResponse.Compute(build.Taps, 48000, 512);
        double At(double hz) => Interp(response.FrequenciesHz, response.MagnitudeDb, hz);
        // The FIR's 1 kHz level must lie more than 4 dB below its 8 kHz level.
        Assert.True(At(1000) - At(8000) < -4, $"1 kHz {At(1000):0.0} dB, 8 kHz {At(8000):0.0} dB");
    }

    [Fact]
    public void AutoFirPlanTapsReduceTheKnownPhaseErrorInTheRegion()
    {
        var plan = BuildAutoFirPlan();

        // The exported DALVEVO layout against a centred unit impulse is the phase the FIR adds.
        var taps = FirDalvevoTapLayout.ForDalvevoExport(plan.FirCoefficients);
        // The identity impulse has the export layout's length, so both responses share the same
        // centre delay.
        var identity = FirDalvevoTapLayout.BuildCenteredIdentityImpulse(taps.Length);
        var fir = FirFrequencyResponse.Compute(taps, plan.SampleRateHz, 256);
        var id = FirFrequencyResponse.Compute(identity, plan.SampleRateHz, 256);
        double before = 0, after = 0;
        for (int i = 0; i < fir.FrequenciesHz.Length; i++)
        {
            double hz = fir.FrequenciesHz[i];
            if (hz < Region.LowHz || hz > Region.HighHz)
                continue;
            // The plan's baseline line (intercept plus slope times frequency) is removed, so only
            // the deviation around it counts.
            double residual = Interp(plan.FrequenciesHz, plan.OriginalPhaseDegrees, hz)
                              - (plan.BaselineInterceptDeg + plan.BaselineSlopeDegPerHz * hz);
            double added = Math.IEEERemainder(fir.PhaseDegrees[i] - id.PhaseDegrees[i], 360);
            before += residual * residual;
            after += (residual + added) * (residual + added);
        }

        Assert.True(plan.CorrectionStrengthUsed > 0);
        // The corrected residual energy must fall below 85 % of the original.
        Assert.True(after < 0.85 * before, $"residual energy {before:0} -> {after:0}");
    }

    [Fact]
    public void EffectCheckMeasuresAfterAgainstTheSameBaselineAsBefore()
    {
        // As the FIR effect check after Auto FIR: the FIR flattens the error around the phase's
        // baseline line and leaves the line's 90° offset, so "after" is measured from that line too.
        var report = FirPhaseEffectVerifier.Verify(BuildPlan(90), Region, 0);

        // After must be under half of before, using the median absolute phase for both.
        Assert.True(report.AfterMedianAbsPhaseDeg < 0.5 * report.BeforeMedianAbsPhaseDeg,
            $"before {report.BeforeMedianAbsPhaseDeg:0.0}°, after {report.AfterMedianAbsPhaseDeg:0.0}°");
    }

    [Fact]
    public void PhaseFailedLabExportWritesTapsThatPassTheValidatorAndTheSidecar()
    {
        var plan = BuildAutoFirPlan();
        using var tmp = new TempFolder();
        // This is a lab preview of a plan marked phase-failed and not verified, written in the
        // headerless DSP format with the plan's own effect report.
        var result = FirGuardedExportService.Execute(new FirGuardedExportService.Request
        {
            Taps = plan.FirCoefficients,
            Plan = plan,
            Region = Region,
            Options = new PhaseFirExportOptions { Format = PhaseFirExportFormat.DalvevoGalbevelFirHeaderless },
            FilePath = tmp.File("mix.fir"),
            IsLabPreview = true,
            VerifyState = FirOfficialVerifyState.NotVerified(),
            PhaseFailedLab = true,
            PhaseStatus = AutoFirPhasePreviewStatus.Failed,
            PhaseEffectReport = FirPhaseEffectVerifier.Verify(plan, Region, 0)
        });

        Assert.True(result.Success, result.Message);
        // The headerless export holds 512 taps, the count the validator is given.
        Assert.Equal(512, result.TapCount);
        Assert.EndsWith(FirExportFilenameHelper.LabNotOfficialMarker + ".fir", result.FilePath);
        Assert.True(DalvevoFirHeaderlessFileValidator.Validate(result.FilePath!, 512).Success);
        // The sidecar read back from the exported path records the lab phase-failed mode and no
        // expected phase improvement.
        var meta = FirExportMetaReader.TryRead(result.FilePath);
        Assert.Equal(FirExportSidecarMetadataWriter.ExportModeLabPhaseFailed, meta!.ExportMode);
        Assert.False(meta.ExpectPhaseImprovement);
    }

    [Fact]
    public void LegacyRegionFirExportWritesLabCsvTapsFromTheChosenExtension()
    {
        // As ExportPhaseFirCorrectionAsync: taps for the region, the format taken from the saved
        // file's extension, and a lab-marked write through the guarded export.
        var (f, p) = KnownPhaseError();
        var options = new PhaseFirExportOptions { TapCount = 1024, Format = PhaseFirExportFormat.TxtOneTapPerLine };
        // The build asks for TXT, but the request below changes the format to CSV to follow the
        // .csv extension.
        var build = PhaseFirCorrectionBuilder.TryBuild(f, p, new double[f.Length], Region, 0, options);
        Assert.True(build.Success, build.Message);
        using var tmp = new TempFolder();
        var result = FirGuardedExportService.Execute(new FirGuardedExportService.Request
        {
            Taps = build.Taps,
            Plan = BuildAutoFirPlan(),
            Region = Region,
            Options = options with { Format = PhaseFirExportFormat.CsvIndexValue },
            FilePath = tmp.File("legacy.csv"),
            IsLabPreview = true,
            GateReason = "Legacy phase FIR export — lab only."
        });

        Assert.True(result.Success, result.Message);
        Assert.Contains(FirExportFilenameHelper.LabNotOfficialMarker, result.FilePath);
        // Tap rows are the lines starting with a digit, so their count must equal the tap count.
        Assert.Equal(build.Taps.Length, File.ReadAllLines(result.FilePath!).Count(l => l.Length > 0 && char.IsDigit(l[0])));
    }

    [Theory]
    [InlineData("count")]
    [InlineData("header")]
    [InlineData("text")]
    [InlineData("zeros")]
    [InlineData("causal")]
    public void HeaderlessFirValidatorRefusesBadFiles(string fault)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("bad.fir");
        var taps = new double[512];
        // A valid file has its peak at tap 256, the middle of 512, plus a smaller tap at 300.
        taps[256] = 0.9;
        taps[300] = -0.2;
        // Each fault spoils one thing: the causal case moves the peak to tap 0 and clears the
        // centre, zeros clears every tap, header and text replace a line, and count asks the
        // validator for the wrong length.
        if (fault == "causal")
            (taps[0], taps[256]) = (0.9, 0);
        if (fault == "zeros")
            Array.Clear(taps);
        DalvevoGalbevelFirExportFormat.WriteHeaderlessFirFile(taps, path);
        var lines = File.ReadAllLines(path);
        if (fault == "header")
            lines[0] = "# header";
        if (fault == "text")
            lines[10] = "abc";
        File.WriteAllLines(path, lines);

        // The file holds 512 taps, so the count case asks the validator for 1024.
        var result = DalvevoFirHeaderlessFileValidator.Validate(path, fault == "count" ? 1024 : 512);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.FailureReason));
    }

    [Theory]
    [InlineData(false, "verification required")]
    [InlineData(true, "latency-only FIR")]
    public void GuardedExportRefusesUnverifiedOfficialAndLatencyOnlyLabCorrection(bool labPreview, string reason)
    {
        var plan = BuildAutoFirPlan();
        using var tmp = new TempFolder();
        var path = tmp.File("never-written.fir");
        // Official export without verification and lab export of a near-identity effect must both
        // be refused before anything is written to the folder.
        var result = FirGuardedExportService.Execute(new FirGuardedExportService.Request
        {
            Taps = plan.FirCoefficients,
            Plan = plan,
            Region = Region,
            Options = new PhaseFirExportOptions { Format = PhaseFirExportFormat.DalvevoGalbevelFirHeaderless },
            FilePath = path,
            IsLabPreview = labPreview,
            VerifyState = FirOfficialVerifyState.NotVerified(),
            PhaseEffectReport = new FirPhaseEffectVerificationReport { EffectType = FirPhaseEffectType.NearIdentity }
        });

        Assert.False(result.Success);
        Assert.Contains(reason, result.Message);
        Assert.Empty(Directory.GetFiles(tmp.Path));
    }

    [Theory]
    [InlineData(true, true, FirVerifyOverallStatus.FirWorking)]
    [InlineData(false, true, FirVerifyOverallStatus.DelayMismatch)]
    [InlineData(true, false, FirVerifyOverallStatus.PhaseNotImproved)]
    public void VerifyOfABeforeAfterPairReportsTheImprovement(bool firLatencySeen, bool phaseFlattened, FirVerifyOverallStatus expected)
    {
        var plan = BuildAutoFirPlan();
        var f = plan.FrequenciesHz;
        var flat = new double[f.Length];
        // The before snapshot takes the plan's original phase and flat magnitude.
        var before = FirVerifySnapshotBuilder.Build("test", Region, plan, 2.0, f, flat, f, plan.OriginalPhaseDegrees);
        // Flattened: the after phase lies on the BEFORE baseline, so no residual is left.
        var baseline = f.Select(x => before.BaselineInterceptDeg + before.BaselineSlopeDegPerHz * x).ToArray();
        // When the FIR latency is seen, the after delay is the expected post-FIR delay. Otherwise
        // it stays at the before delay, which the evaluator reports as a delay mismatch.
        var after = new FirVerifyEvaluator.AfterMeasurementInput(
            firLatencySeen ? before.ExpectedDelayAfterMs : before.DelayBeforeMs,
            f, flat, f, phaseFlattened ? baseline : plan.OriginalPhaseDegrees);

        var result = FirVerifyEvaluator.Evaluate(before, after, FirVerifyExportMode.StablePhaseOnlySafe);

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == FirVerifyOverallStatus.FirWorking, result.VerifyPass);
        if (phaseFlattened)
            Assert.True(result.ImprovementPercent > 80, $"improvement {result.ImprovementPercent:0}%");
    }

    [Fact]
    public void SmartFirGuideNamesAutoFirAsNextStepAfterFinePhaseOnARegion()
    {
        // A measured sweep, a selected region and Fine Phase done, with a trusted delay and no FIR plan yet.
        var rec = SmartFirRecommendationEngine.Evaluate(new SmartFirRecommendationEngine.Input(
            true, true, false, false, false, false, true, false, true, "SMART",
            null, null, Region, null, null, null, null, null, null));

        Assert.Equal(SmartFirWorkflowState.FinePhaseReady, rec.State);
        Assert.Equal((SmartFirPrimaryAction.AutoFir, SmartFirPrimaryAction.FinePhase), (rec.PrimaryAction, rec.SecondaryAction));
        Assert.Equal(("SMART", "Selected", "Not run"), (rec.DelayBadge, rec.RegionBadge, rec.VerifyBadge));
        // The info line starts with the region bounds and a tap count of 0.
        Assert.StartsWith("Region: 300 Hz → 3000 Hz · Taps: 0", rec.WorkflowInfoLine);
    }

    [Fact]
    public void DalvevoDspPresetRoundTripsPeqBandsAndRefusesABrokenRow()
    {
        // Band numbers 1 and 3 leave a gap, and the second band is disabled; both facts must
        // survive the round trip.
        var bands = new List<PeqBandDto>
        {
            new() { Band = 1, FrequencyHz = 120, GainDb = -3.5, Q = 1.41 },
            new() { Band = 3, FrequencyHz = 2500, GainDb = 2, Q = 4, Enabled = false }
        };
        var text = DalvevoDspPresetFormat.BuildExportText("Show", "OUT2", bands);

        Assert.True(DalvevoDspPresetFormat.TryParseImport(text, out var read, out _));
        Assert.Equal(bands.Select(b => (b.Band, b.FrequencyHz, b.GainDb, b.Q, b.Enabled)),
            read.Select(b => (b.Band, b.FrequencyHz, b.GainDb, b.Q, b.Enabled)));
        // One extra row with a non-numeric field fails the whole import, and the error names a
        // line.
        Assert.False(DalvevoDspPresetFormat.TryParseImport(text + "4,PEQ,abc,1,1,1\n", out _, out var error));
        Assert.Contains("Line", error);
    }

    private static double Interp(double[] xs, double[] ys, double x)
    {
        // xs must be ascending. On a miss, BinarySearch returns the bitwise complement of the
        // index of the first element larger than x.
        int i = Array.BinarySearch(xs, x);
        if (i >= 0)
            return ys[i];
        i = ~i;
        // Outside the grid, the nearest end value is held rather than extrapolated.
        if (i == 0)
            return ys[0];
        if (i >= xs.Length)
            return ys[^1];
        // A linear blend: for xs 100, 200 and ys 0, 10, x = 150 gives t = 0.5 and a result of 5.
        double t = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        return ys[i - 1] + t * (ys[i] - ys[i - 1]);
    }
}
