/*
 * Exercises four persistence paths: preset session files written and read with
 * GalbevelSessionJson, the working session and snapshot strip saved by WorkingSessionStore, and
 * workspace templates serialized with WorkspaceTemplateJson. The constructor points
 * AppSettingsStore at a fresh temporary folder, and Dispose resets it to null before deleting the
 * folder. The working-session tests expect their files to land in that folder, so the redirect
 * must happen before any store call. The collection attribute groups the class with other tests
 * that touch the same process-wide settings directory, so xUnit does not run them in parallel.
 */
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Orchestration;

namespace MineLix.Tests;

/// <summary>Session presets, the working session and workspace templates (job 20).</summary>
[Collection(ProcessWideStateCollection.Name)]
public class AppSessionTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public AppSessionTests() => AppSettingsStore.SetDirectoryForTests(_tmp.Path);

    public void Dispose()
    {
        AppSettingsStore.SetDirectoryForTests(null);
        _tmp.Dispose();
    }

    /// <summary>
    /// One shared document used by the preset and working-session tests; fractional values such as
    /// 4.25 and 2.25 let the round trips check that doubles come back exact.
    /// </summary>
    private static GalbevelSessionDocument Document() =>
        new()
        {
            SessionName = "Main hall · v2",
            CreatedAt = "2026-12-01T10:00:00.0000000Z",
            TargetPreset = "Flat",
            PreferCutPeaks = false,
            CurrentWizardStep = 3,
            LastSweepValid = true,
            LastSweepDelayMs = 4.25,
            Measured = new SessionPlotSnapshot { FrequenciesHz = [100, 1000, 10000], MagnitudeDb = [-1.5, 0, 2.25] },
        };

    [Fact]
    public async Task PresetSavedAndOpenedBackKeepsTheSession()
    {
        var path = _tmp.File("hall.titanaeq");
        var saved = Document();
        saved.SchemaVersion = 5; // the schema SaveSessionAsync writes

        await GalbevelSessionJson.WriteAsync(path, saved);

        Assert.True(GalbevelSessionJson.IsPresetFilePath(path));
        Assert.True(GalbevelSessionJson.TryRead(path, out var doc, out var error), error);
        Assert.Equal("Main hall · v2", doc!.SessionName);
        Assert.Equal(3, doc.CurrentWizardStep);
        Assert.False(doc.PreferCutPeaks);
        Assert.Equal(4.25, doc.LastSweepDelayMs);
        Assert.Equal(new[] { -1.5, 0, 2.25 }, doc.Measured!.MagnitudeDb);
        // The write is expected to leave no sibling .tmp file behind once it finishes.
        Assert.False(File.Exists(path + ".tmp"));
    }

    /// <summary>
    /// Rows cover a schema newer than the one written (6 against 5), a schema of 0, truncated JSON
    /// and whitespace only. Each must fail with a non-empty error and a null document rather than
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("{ \"SchemaVersion\": 6, \"SessionName\": \"future\" }")]
    [InlineData("{ \"SchemaVersion\": 0 }")]
    [InlineData("{ \"SessionName\": ")]
    [InlineData("   ")]
    public void PresetFromAnUnknownSchemaOrBrokenJsonIsRefused(string json)
    {
        Assert.False(GalbevelSessionJson.TryDeserialize(json, out var doc, out var error));
        Assert.Null(doc);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void WorkingSessionSavedBesideTheSettingsIsRestored()
    {
        var wrapper = new WorkingSessionDocument
        {
            SavedAtUtc = DateTime.UtcNow,
            IsRoutingComplete = true,
            RoutingFingerprint = "wasapi|in=Mic|out=Speakers|ref=1",
            Session = Document(),
            UiLayout = new WorkingUiLayoutSnapshot { SelectedInspectorTabIndex = 2, IsEqControlPanelExpanded = true },
        };

        Assert.True(WorkingSessionStore.TrySaveSession(wrapper, out var error), error);
        // The session file must sit under the redirected settings folder, which shows the store
        // follows AppSettingsStore's directory.
        Assert.StartsWith(_tmp.Path, WorkingSessionStore.SessionFilePath);
        Assert.True(WorkingSessionStore.TryLoadSession(out var loaded));
        Assert.Equal("Main hall · v2", loaded!.Session!.SessionName);
        Assert.Equal(wrapper.RoutingFingerprint, loaded.RoutingFingerprint);
        Assert.Equal(2, loaded.UiLayout!.SelectedInspectorTabIndex);
    }

    [Fact]
    public void SnapshotStripIsStoredAndReadBack()
    {
        var id = Guid.NewGuid();
        // SelectedSnapshotId points at the one snapshot's Id, so the round trip checks the
        // selection link as well as the snapshot data.
        var doc = new WorkingSnapshotsDocument
        {
            SavedAtUtc = DateTime.UtcNow,
            SelectedSnapshotId = id,
            Snapshots =
            {
                new WorkingMeasurementSnapshotDto
                {
                    Id = id,
                    Name = "Sub + top",
                    ColorArgb = 0xFF3DA5FF,
                    DelayMs = 12.5,
                    MagnitudeFrequenciesHz = [40, 80, 160],
                    MagnitudeDb = [-6, -1, 0.5],
                    PhaseFrequenciesHz = [40, 80, 160],
                    PhaseDegrees = [170, 90, -20],
                },
            },
        };

        Assert.True(WorkingSessionStore.TrySaveSnapshots(doc, out var error), error);
        Assert.True(WorkingSessionStore.TryLoadSnapshots(out var loaded));

        var snap = Assert.Single(loaded!.Snapshots);
        Assert.Equal(id, loaded.SelectedSnapshotId);
        Assert.Equal("Sub + top", snap.Name);
        Assert.Equal(0xFF3DA5FF, snap.ColorArgb);
        Assert.Equal(new[] { -6, -1, 0.5 }, snap.MagnitudeDb);
        Assert.Equal(new[] { 170.0, 90, -20 }, snap.PhaseDegrees!);
    }

    [Fact]
    public void DamagedOrMissingWorkingSessionIsNotRestored()
    {
        // The constructor gave an empty folder, so no session file exists yet; the second half
        // writes truncated JSON to the same path.
        Assert.False(WorkingSessionStore.TryLoadSession(out var none));
        Assert.Null(none);

        File.WriteAllText(WorkingSessionStore.SessionFilePath, "{ broken");
        Assert.False(WorkingSessionStore.TryLoadSession(out var damaged));
        Assert.Null(damaged);
    }

    [Fact]
    public void WorkspaceTemplateRoundTripsAndNewerTemplatesAreRefused()
    {
        var template = new WorkspaceTemplateDocument
        {
            TemplateName = "Quick sweep",
            SelectedSignalType = "Sweep",
            SweepReferenceSelectionIndex = 1,
            ChartExportWidth = 2560,
            ChartExportIncludeBranding = false,
        };

        Assert.True(WorkspaceTemplateJson.TryParse(WorkspaceTemplateJson.Serialize(template), out var back, out var error), error);
        Assert.Equal("Quick sweep", back!.TemplateName);
        Assert.Equal(1, back.SweepReferenceSelectionIndex);
        Assert.Equal(2560, back.ChartExportWidth);
        Assert.False(back.ChartExportIncludeBranding);

        // Only SchemaVersion is set here, and a template claiming schema 2 must be refused with a
        // null result.
        Assert.False(WorkspaceTemplateJson.TryParse("{ \"SchemaVersion\": 2 }", out var newer, out _));
        Assert.Null(newer);
    }
}
