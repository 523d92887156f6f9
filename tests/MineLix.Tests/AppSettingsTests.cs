/*
 * Checks how AppSettingsStore reads, repairs, saves and deletes the settings file, using a
 * temporary-folder redirect and the process-wide collection. It also round-trips language names
 * through their stored form. A damaged file reads as null from LoadIfExists while Current still
 * yields defaults. Out-of-range values are swapped for defaults at load time rather than causing
 * the file to be rejected.
 */
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>Preferences (job 2): damaged, out-of-range and reset settings files, and the stored language names.</summary>
[Collection(ProcessWideStateCollection.Name)]
public class AppSettingsTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public AppSettingsTests() => AppSettingsStore.SetDirectoryForTests(_tmp.Path);

    public void Dispose()
    {
        AppSettingsStore.SetDirectoryForTests(null);
        _tmp.Dispose();
    }

    /// <summary>
    /// Truncated JSON and a null CableTestCalibrationsByMode map are both treated as a damaged
    /// file, not as a partly valid one.
    /// </summary>
    [Theory]
    [InlineData("{ \"AppThemeName\": ")]
    [InlineData("{ \"CableTestCalibrationsByMode\": null }")]
    public void DamagedSettingsFileReadsAsMissingAndCurrentFallsBackToDefaults(string content)
    {
        File.WriteAllText(AppSettingsStore.SettingsFilePath, content);

        Assert.Null(AppSettingsStore.LoadIfExists());
        Assert.Equal("GalbevelDark", AppSettingsStore.Current.AppThemeName);

        // The next save replaces the damaged file with a readable one.
        Assert.True(AppSettingsStore.TrySave(AppSettingsStore.Current));
        Assert.NotNull(AppSettingsStore.LoadIfExists());
    }

    [Fact]
    public void OutOfRangeSavedValuesAreReplacedByDefaultsOnLoad()
    {
        // Each value here is out of range or empty: 500 fps comes back as 20, 96000 Hz as 48000,
        // and the empty theme as GalbevelDark, while schema 2 is read as 4.
        File.WriteAllText(AppSettingsStore.SettingsFilePath,
            "{ \"SchemaVersion\": 2, \"UiChartFps\": 500, \"PreferredSampleRateHz\": 96000, \"AppThemeName\": \"\" }");

        var loaded = AppSettingsStore.LoadIfExists();

        Assert.NotNull(loaded);
        Assert.Equal(20, loaded!.UiChartFps);
        Assert.Equal(48000, loaded.PreferredSampleRateHz);
        Assert.Equal("GalbevelDark", loaded.AppThemeName);
        Assert.Equal(4, loaded.SchemaVersion);
    }

    [Fact]
    public void BandSplMonitorsAndPresetPathSurviveSaveAndLoad()
    {
        var settings = UserAppSettings.CreateDefault();
        settings.BandSplPresetName = "Vocal";
        settings.BandSplPeakHoldEnabled = false;
        settings.BandSplWarnThresholdDb = 85.0;
        // The monitor never sets CalibrationOffsetDb, and the loaded value is expected to be NaN.
        settings.MultiSplMonitors = [new SplMonitorDefinition { DisplayName = "FOH", InputChannelIndex = 3 }];
        settings.LastUserPresetFilePath = "hall.json";
        Assert.True(AppSettingsStore.TrySave(settings));

        var loaded = AppSettingsStore.LoadIfExists();

        Assert.NotNull(loaded);
        Assert.Equal("Vocal", loaded!.BandSplPresetName);
        Assert.False(loaded.BandSplPeakHoldEnabled);
        Assert.Equal(85.0, loaded.BandSplWarnThresholdDb);
        var monitor = Assert.Single(loaded.MultiSplMonitors);
        Assert.Equal(3, monitor.InputChannelIndex);
        Assert.True(double.IsNaN(monitor.CalibrationOffsetDb));
        Assert.Equal("hall.json", loaded.LastUserPresetFilePath);
    }

    [Fact]
    public void ResetDeletesTheFileAndCurrentReturnsToDefaults()
    {
        var settings = UserAppSettings.CreateDefault();
        settings.AppThemeName = nameof(AppThemeKind.FollowWindows);
        Assert.True(AppSettingsStore.TrySave(settings));

        // Deleting the file also has to drop the saved FollowWindows theme from Current, which is
        // checked against the default below.
        AppSettingsStore.DeleteSettingsFile();

        Assert.False(File.Exists(AppSettingsStore.SettingsFilePath));
        Assert.Null(AppSettingsStore.LoadIfExists());
        Assert.Equal("GalbevelDark", AppSettingsStore.Current.AppThemeName);
    }

    /// <summary>
    /// Each language, including FollowWindows, must parse back from its stored name to the same
    /// enum value.
    /// </summary>
    [Theory]
    [InlineData(AppLanguageKind.Vietnamese)]
    [InlineData(AppLanguageKind.English)]
    [InlineData(AppLanguageKind.FollowWindows)]
    public void LanguageStorageNameRoundTrips(AppLanguageKind language) =>
        Assert.Equal(language, LocalizationManager.ParseLanguageName(LocalizationManager.FormatLanguageStorageName(language)));
}
