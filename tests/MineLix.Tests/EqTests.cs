/*
 * Tests the EQ services against synthetic responses and files written under a temporary storage
 * root. The constructor points StorageRoot at a fresh temp folder, and Dispose resets it before
 * deleting the folder, so preset libraries and stores write there. The collection attribute keeps
 * these tests from running in parallel with other tests in that collection. SolveBump drives the
 * Auto EQ solver with three identical step snapshots, a flat drawn target and a gate with every
 * flag set, and its plan feeds the PEQ export and export-gate tests. Room EQ, target curve import,
 * preset stores and the vocal target follow the same pattern: build data, call the service, check
 * the result.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Models.RoomEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Analysis.RoomEq;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>Auto EQ wizard (job 14), room EQ (job 15), manual EQ, presets and target curves (job 16).</summary>
[Collection(ProcessWideStateCollection.Name)]
public class EqTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    /// <summary>
    /// xUnit constructs the class anew for each test, so every test gets its own root.
    /// </summary>
    public EqTests() => StorageRoot.SetRootForTests(_tmp.Path);

    public void Dispose()
    {
        StorageRoot.SetRootForTests(null);
        _tmp.Dispose();
    }

    /// <summary>A flat 0 dB response with a bell of bumpDb centred on centerHz (about 1/2 octave wide).</summary>
    private static double[] Bump(double[] f, double centerHz, double bumpDb) =>
        f.Select(x => bumpDb * Math.Exp(-Math.Pow(Math.Log2(x / centerHz) / 0.35, 2))).ToArray();

    /// <summary>
    /// The smoothed and raw magnitudes are the same array, and the fingerprint is just the step
    /// name.
    /// </summary>
    private static AutoEqMeasurementSnapshot Snapshot(AutoEqWizardStep step, double[] f, double[] db) => new()
    {
        Step = step,
        FrequencyHz = f,
        MagnitudeDb = db,
        SmoothedMagnitudeDb = db,
        Smoothing = "1/6 oct",
        Fingerprint = step.ToString(),
    };

    private static (AutoEqPlan Plan, AutoEqTargetCurve Target) SolveBump()
    {
        var grid = TestSignals.LogGrid(20, 20000, 200);
        // Bump computes bumpDb·exp(−(log2(f/fc)/0.35)²). That is 6 dB at 1 kHz and about 0.8 dB
        // half an octave away, since (0.5/0.35)² ≈ 2.04 and e^−2.04 ≈ 0.13.
        var measured = Bump(grid, 1000, 6.0);
        var store = new AutoEqSessionSnapshotStore();
        // Center, Left and Right all receive the same bumped response.
        foreach (var step in new[] { AutoEqWizardStep.Center, AutoEqWizardStep.Left, AutoEqWizardStep.Right })
            store.SaveStepSnapshot(Snapshot(step, grid, measured));

        var targets = new AutoEqTargetCurveManager();
        // Three 0 dB anchors make a flat target, and SetDrawnTarget must accept them before
        // CurrentTarget is read.
        Assert.True(targets.SetDrawnTarget("Flat", new[] { (20.0, 0.0), (1000.0, 0.0), (20000.0, 0.0) }));
        var target = targets.CurrentTarget!;
        // Every flag set here is true, and both fingerprints come from the same store and target
        // that the solver receives.
        var gate = new AutoEqSolverGateInput
        {
            AutoEqReady = true,
            HasAllValidSnapshots = true,
            TargetReady = true,
            MicCalibrationReady = true,
            MicCalibrationSatisfied = true,
            FirVerifiedOrBypassed = true,
            SessionFingerprint = store.BuildSessionFingerprint(new AutoEqSessionFingerprintInputs { Smoothing = "1/6 oct" }),
            TargetFingerprint = target.Fingerprint,
        };
        return (new AutoEqSolverService().BuildPlan(store, target, new AutoEqSolverOptions(), gate), target);
    }

    /// <summary>
    /// The context echoes the plan's own session fingerprint and the target's fingerprint as the
    /// current ones.
    /// </summary>
    private static AutoEqPeqExportContext ExportContext(AutoEqPlan plan, AutoEqTargetCurve target) => new()
    {
        Plan = plan,
        CurrentSessionFingerprint = plan.SessionFingerprint,
        CurrentTargetFingerprint = target.Fingerprint,
        TargetName = target.Name,
    };

    [Fact]
    public void AutoEqSolverCutsA6DbBumpAndExportsThePeqList()
    {
        var (plan, target) = SolveBump();

        Assert.Contains(plan.SolverStatus, new[] { AutoEqSolverStatus.Built, AutoEqSolverStatus.BuiltWithWarnings });
        Assert.Contains(plan.Filters, f => f.GainDb < -1 && f.FrequencyHz is > 700 and < 1400);
        // This is the first predicted bin at or above 1 kHz, the centre of the bump.
        var i = Array.FindIndex(plan.PredictedFrequencyHz, f => f >= 1000);
        // At that bin, the corrected curve must lie more than 2 dB closer to the target than the
        // uncorrected one.
        Assert.True(Math.Abs(plan.PredictedAfterDb[i] - plan.TargetDb[i]) < Math.Abs(plan.PredictedBeforeDb[i] - plan.TargetDb[i]) - 2);

        var folder = _tmp.File("export");
        // The fixed UTC time produces the 20240501_120000 stamp that the file name check expects.
        var result = new AutoEqPeqExportService().TryExportPack(ExportContext(plan, target), folder, "Hall A", new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        Assert.True(result.Success, result.BlockReason);
        Assert.EndsWith("Hall A_autoeq_20240501_120000.peq.json", result.JsonPath);
        var csv = File.ReadAllLines(result.CsvPath!);
        Assert.Equal("Index,Type,FrequencyHz,GainDb,Q", csv[0]);
        // Rows after the header must equal the number of enabled filters.
        Assert.Equal(plan.Filters.Count(f => f.Enabled), csv.Length - 1);
        Assert.True(File.Exists(result.TxtPath));
        Assert.False(string.IsNullOrEmpty(result.ExportFingerprint));
    }

    [Theory]
    [InlineData("invalidated")]
    [InlineData("session")]
    [InlineData("target")]
    [InlineData("failed")]
    public void PeqExportIsBlockedForAnOutdatedOrFailedPlan(string fault)
    {
        var (plan, target) = SolveBump();
        // Each case spoils one thing: the invalidated flag, a different session fingerprint, a
        // different target fingerprint, or a plan marked Failed.
        var context = fault switch
        {
            "invalidated" => new AutoEqPeqExportContext { Plan = plan, PlanInvalidated = true, CurrentSessionFingerprint = plan.SessionFingerprint, CurrentTargetFingerprint = target.Fingerprint },
            "session" => new AutoEqPeqExportContext { Plan = plan, CurrentSessionFingerprint = "other", CurrentTargetFingerprint = target.Fingerprint },
            "target" => new AutoEqPeqExportContext { Plan = plan, CurrentSessionFingerprint = plan.SessionFingerprint, CurrentTargetFingerprint = "other" },
            _ => ExportContext(plan with { SolverStatus = AutoEqSolverStatus.Failed }, target),
        };

        Assert.False(AutoEqPeqExportGate.TryValidate(context, out var reason, out _));
        Assert.NotNull(reason);
        // The export service must refuse on its own as well, leaving no .peq.* file in the folder.
        var result = new AutoEqPeqExportService().TryExportPack(context, _tmp.Path, "s", DateTime.UtcNow);
        Assert.False(result.Success);
        Assert.Empty(Directory.GetFiles(_tmp.Path, "*.peq.*"));
    }

    [Fact]
    public void RetakeDropsLaterSnapshotsAndInvalidatesThePlan()
    {
        var grid = TestSignals.LogGrid(20, 20000, 50);
        var session = AutoEqWizardStateMachine.CreateSession();
        var machine = new AutoEqWizardStateMachine();
        // Every step is completed with a zero response, so the store holds all snapshots before
        // the retake.
        foreach (var step in Enum.GetValues<AutoEqWizardStep>())
            machine.CompleteMeasurePass(session, step, step.ToString(), "ok", Snapshot(step, grid, new double[grid.Length]));
        var inputs = new AutoEqSessionFingerprintInputs { Smoothing = "1/6 oct" };
        var before = session.SnapshotStore.BuildSessionFingerprint(inputs);
        // A Built plan is set so the retake has a plan to invalidate.
        session.CurrentPlan = new AutoEqPlan { SolverStatus = AutoEqSolverStatus.Built };

        machine.Retake(session, AutoEqWizardStep.Left);

        Assert.True(session.SnapshotStore.HasStepSnapshot(AutoEqWizardStep.Center));
        Assert.False(session.SnapshotStore.HasStepSnapshot(AutoEqWizardStep.Left));
        Assert.False(session.SnapshotStore.HasStepSnapshot(AutoEqWizardStep.Right));
        Assert.Equal(AutoEqSolverStatus.Invalidated, session.CurrentPlan!.SolverStatus);
        Assert.NotEqual(before, session.SnapshotStore.BuildSessionFingerprint(inputs));
    }

    [Theory]
    [InlineData(true, "Missing ASIO", true, true, true, AutoEqPreflightAudioFailReason.AudioDeviceUnavailable)]
    [InlineData(false, null, false, true, true, AutoEqPreflightAudioFailReason.DeviceOrRouteMissing)]
    [InlineData(false, null, true, true, false, AutoEqPreflightAudioFailReason.AudioDeviceUnavailable)]
    [InlineData(true, "focusrite usb asio", true, true, true, AutoEqPreflightAudioFailReason.None)]
    public void PreflightDeviceGuardNamesWhatIsMissing(
        bool asio, string? driver, bool mic, bool output, bool endpointActive, AutoEqPreflightAudioFailReason expected)
    {
        // The rows test, in turn: a driver name absent from the list, no mic selected, an inactive
        // output endpoint, and a name that differs from the listed driver only in letter case,
        // which still counts as ready. The null-forgiving driver! lets the null row through.
        var result = AutoEqPreflightAudioDeviceGuard.CheckReady(new AutoEqPreflightAudioDeviceSettings
        {
            IsAsioSetup = asio,
            SelectedAsioDriverName = driver!,
            AvailableAsioDrivers = new[] { "Focusrite USB ASIO" },
            ActiveBackendKind = asio ? AudioBackendKind.AsioExperimental : AudioBackendKind.Wasapi,
            MicSelected = mic,
            OutputSelected = output,
            OutputEndpointActive = endpointActive,
        });
        Assert.Equal(expected, result.FailReason);
        // Ready must be true exactly when the fail reason is None.
        Assert.Equal(expected == AutoEqPreflightAudioFailReason.None, result.Ready);
    }

    [Theory]
    [InlineData(-30.0, -20.0, false, 64, true)]
    [InlineData(-60.0, -50.0, false, 64, false)]
    [InlineData(-30.0, -1.0, false, 64, false)]
    [InlineData(-30.0, -20.0, true, 64, false)]
    [InlineData(-30.0, -20.0, false, 8, false)]
    public void PinkNoiseFrameGateChecksLevelClipAndSpectrum(double rms, double peak, bool clip, int finiteBins, bool accepted)
    {
        // The first finiteBins of 64 bins hold −40 dB and the rest are NaN. The rows reject, in
        // turn, a quiet −60 dB RMS, a −1 dB peak, the clip flag, and a spectrum with only 8 of 64
        // finite bins.
        var spectrum = Enumerable.Range(0, 64).Select(i => i < finiteBins ? -40.0 : double.NaN).ToArray();
        Assert.Equal(accepted, AutoEqPinkNoiseLevelGate.CanAcceptFrame(rms, peak, clip, spectrum));
    }

    /// <summary>
    /// The smoothed response equals the measured one, the average runs 10 s, and mic level and
    /// trust can be set for the gate test.
    /// </summary>
    private static RoomEqMeasurement RoomAverage(double[] grid, double[] db, RoomEqMicLevelStatus level = RoomEqMicLevelStatus.Good, bool trusted = true) => new()
    {
        Name = "Room",
        FrequenciesHz = grid,
        MeasuredDb = db,
        SmoothedDb = db,
        AverageSeconds = 10,
        MicLevelStatus = level,
        IsTrustedForEq = trusted,
    };

    [Fact]
    public void RoomEqFitsACutOnARoomModeAndExportsDspCsv()
    {
        var grid = TestSignals.LogGrid(20, 20000, 160);
        // A 6 dB bump at 200 Hz is set against a flat preset target on the same 160-point grid.
        var room = RoomAverage(grid, Bump(grid, 200, 6.0));
        var target = RoomEqTargetCurveBuilder.FromPreset(new TargetCurveService(), TargetCurvePreset.Flat, "Flat", grid);

        var plan = new RoomEqPlanBuilder().Build(room, target);

        // The plan must cut somewhere between 140 and 280 Hz and bring the predicted response at
        // 200 Hz within 3 dB of flat.
        Assert.Contains(plan.Bands, b => b.GainDb < -1 && b.FrequencyHz is > 140 and < 280);
        var i = Array.FindIndex(grid, f => f >= 200);
        Assert.True(Math.Abs(plan.PredictedDb[i]) < 3.0);
        Assert.Null(RoomEqExportGate.GetExportBlockedReason(room, target, plan, micTrusted: true));
        // The CSV is split into lines: the second line names the preset, and each band appears as
        // one ",true,PEQ," row.
        var csv = RoomEqExportFormatter.Format(RoomEqExportFormat.GalbevelDspPeqCsv, plan.Bands, target.Name).Split('\n');
        Assert.Contains("# Preset: Flat", csv[1]);
        Assert.Equal(plan.Bands.Count, csv.Count(l => l.Contains(",true,PEQ,")));
    }

    [Fact]
    public void RoomEqKeepsABroadCorrectionBesideAFlatRegion()
    {
        var grid = TestSignals.LogGrid(20, 20000, 160);
        // A 4 dB plateau runs from 300 Hz to 3 kHz over a zero target.
        var measured = grid.Select(f => f is >= 300 and <= 3000 ? 4.0 : 0.0).ToArray();

        var correction = RoomEqCorrectionLimiter.BuildCorrectionDb(grid, measured, new double[grid.Length], new RoomEqPlanOptions());

        // At 1 kHz, deep inside the plateau, the correction is the full −4 dB to six decimals, so
        // the limiter does not shrink a wide, even correction.
        Assert.Equal(-4.0, correction[Array.FindIndex(grid, f => f >= 1000)], 6);
    }

    [Theory]
    [InlineData("no_room_average")]
    [InlineData("mic_not_trusted")]
    [InlineData("mic_level")]
    [InlineData("no_target")]
    [InlineData("no_eq_plan")]
    public void RoomEqExportGateGivesTheFirstBlockingReason(string expected)
    {
        var grid = TestSignals.LogGrid(20, 20000, 160);
        var target = RoomEqTargetCurveBuilder.FromPreset(new TargetCurveService(), TargetCurvePreset.Flat, "Flat", grid);
        // Each case breaks exactly one input: a Clip mic level, an untrusted average, a null room,
        // a null target, or an empty plan. The gate must return that case's reason.
        var room = RoomAverage(grid, Bump(grid, 200, 6.0),
            expected == "mic_level" ? RoomEqMicLevelStatus.Clip : RoomEqMicLevelStatus.Good,
            trusted: expected != "mic_not_trusted");
        var plan = expected == "no_eq_plan" ? new RoomEqPlan() : new RoomEqPlanBuilder().Build(room, target);

        Assert.Equal(expected, RoomEqExportGate.GetExportBlockedReason(
            expected == "no_room_average" ? null : room,
            expected == "no_target" ? null : target,
            plan,
            micTrusted: true));
    }

    [Fact]
    public void TargetCurveImportsFromTextAndReportsAMalformedLine()
    {
        var good = _tmp.File("house.txt");
        // The anchors use space, comma and tab separators. The "Frequency,Gain" line is not
        // counted, since three points load, and the "# name:" line sets the curve name.
        File.WriteAllText(good, "# name: My House\nFrequency,Gain\n20 3\n1000,0\n20000\t-4\n");
        var service = new CustomTargetCurveService();

        Assert.True(service.TryLoadFromFile(good, out var curve, out var error, out var diag), error);
        Assert.Equal("My House", curve!.Name);
        Assert.Equal(3, diag!.PointCount);
        Assert.Equal(20000, diag.MaxHz);
        // √(20·1000) ≈ 141 Hz is halfway between 20 Hz and 1 kHz on a log axis, and 1.5 dB is
        // halfway between 3 and 0, so interpolation is linear in log frequency.
        Assert.Equal(1.5, service.InterpolateOntoMeasuredGrid(new[] { Math.Sqrt(20 * 1000) }, curve)[0], 6);

        var bad = _tmp.File("bad.csv");
        // The third line, "500 abc", has a non-numeric gain, and the error must start with that
        // line number.
        File.WriteAllText(bad, "20,0\n1000,0\n500 abc\n20000,0\n");
        Assert.False(service.TryLoadFromFile(bad, out _, out error));
        Assert.StartsWith("Line 3:", error);

        // The manager wraps the same service. A failed load leaves it Invalid, and a good load
        // afterwards marks the target Imported.
        var manager = new AutoEqTargetCurveManager(service);
        Assert.False(manager.LoadTarget(bad));
        Assert.Equal(AutoEqTargetCurveStatus.Invalid, manager.Status);
        Assert.True(manager.LoadTarget(good));
        Assert.Equal(AutoEqTargetCurveSourceType.Imported, manager.CurrentTarget!.SourceType);
    }

    [Fact]
    public void TargetCurveSavedAsJsonLoadsBackSortedAndRejectsTooFewPoints()
    {
        var service = new CustomTargetCurveService();
        var path = _tmp.File("t.json");
        // The anchors are given out of order, and loading returns them sorted by frequency.
        Assert.True(service.TrySaveToFile(path, "Tilt", new[] { (8000.0, -2.0), (50.0, 1.0), (1000.0, 0.0) }, out _));
        Assert.True(service.TryLoadFromFile(path, out var curve, out _));
        Assert.Equal(new[] { 50.0, 1000.0, 8000.0 }, curve!.Anchors.Select(a => a.freq));

        // A single anchor is refused on save, and truncated JSON is refused on load.
        Assert.False(service.TrySaveToFile(path, "One", new[] { (1000.0, 0.0) }, out var error));
        Assert.NotNull(error);
        File.WriteAllText(path, "{ not json");
        Assert.False(service.TryLoadFromFile(path, out _, out _));
    }

    [Fact]
    public void TargetPresetLibrarySeedsBuiltInsAndListsReferenceFirst()
    {
        var library = new TargetPresetLibraryService();
        // Built-ins are seeded into the temp storage root set by the constructor.
        library.EnsureDirectoryAndSeedBuiltIns();
        var external = _tmp.File("elsewhere.json");

        // The external path is listed as exactly one entry beside the library's files. The
        // internal reference comes first, and three other built-ins are present.
        var items = library.ListPresets(external);

        Assert.True(items[0].IsInternalReference);
        Assert.Equal(3, items.Count(i => i.IsBuiltIn && !i.IsInternalReference));
        Assert.Single(items, i => i.FilePath == external);
        // The seeded House Curve file must parse as a target curve.
        Assert.True(new CustomTargetCurveService().TryLoadFromFile(items.First(i => i.DisplayName == "House Curve").FilePath, out _, out _));
    }

    [Fact]
    public void ManualAndGalbevelEqPresetsSaveAndLoadBack()
    {
        var manual = new ManualEqPresetFileService();
        var path = _tmp.File("m.json");
        // The second band leaves Q unset and is disabled, so the round trip must keep its Enabled
        // false.
        var doc = new ManualEqPresetDocument
        {
            Name = "Vocal",
            Bands = { new ManualEqBandDto { Freq = 250, GainDb = -3, Q = 2 }, new ManualEqBandDto { Freq = 4000, GainDb = 1.5, Enabled = false } },
        };
        Assert.True(manual.TrySave(path, doc, out _));
        Assert.True(manual.TryLoad(path, out var loaded, out _));
        Assert.Equal("Vocal", loaded!.Name);
        Assert.Equal(new[] { 250.0, 4000.0 }, loaded.Bands.Select(b => b.Freq));
        Assert.False(loaded.Bands[1].Enabled);
        // "[1,2" is truncated JSON.
        File.WriteAllText(path, "[1,2");
        Assert.False(manual.TryLoad(path, out _, out var error));
        Assert.NotNull(error);

        var store = new GalbevelEqPresetStore();
        GalbevelEqPresetStore.EnsureDirectoryExists();
        // ToSafeFileStem turns "Bass/Boost" into a usable file stem, since a slash is a path
        // separator.
        var presetPath = Path.Combine(GalbevelEqPresetStore.PresetsDirectory, GalbevelEqPresetStore.ToSafeFileStem("Bass/Boost") + ".json");
        var preset = new GalbevelEqPresetDocument { Name = "Bass/Boost", Bands = { new PeqBandDto { FrequencyHz = 60, GainDb = 2, Q = 1 } } };
        Assert.True(store.TrySave(preset, presetPath, out _));
        // The presets folder under the temp root holds only this file.
        Assert.Equal(new[] { presetPath }, store.GetPresetFiles());
        Assert.True(store.TryLoad(presetPath, out var back, out _));
        Assert.Equal(60, back!.Bands[0].FrequencyHz);
        Assert.True(store.DeletePreset(presetPath, out _));
        Assert.Empty(store.GetPresetFiles());
    }

    [Fact]
    public void VocalCustomTargetIsInterpolatedOnTheMeasuredGrid()
    {
        var grid = new[] { 50.0, 100.0, 1000.0, 10000.0 };
        var anchors = new[] { (1000.0, 2.0), (100.0, -2.0) };
        var built = VocalTargetCurveBuilder.BuildOnMeasuredGrid(grid, VocalTargetProfile.CustomPoints, anchors, new TargetCurveService());
        // The anchors at 100 and 1000 Hz are given out of order. 50 Hz, below the first anchor, is
        // held at −2 dB, and 10 kHz, above the last, is held at +2 dB.
        Assert.Equal(new[] { -2.0, -2.0, 2.0, 2.0 }, built.MagnitudeDb);
    }
}
