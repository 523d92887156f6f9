using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>
/// Start (job 1) as App.OnStartup and StartupCoordinator run it: the settings read before any
/// window, the file passed on the command line, and the two gates that end the splash.
/// </summary>
[Collection(ProcessWideStateCollection.Name)]
public class StartTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _dir;

    public StartTests()
    {
        _dir = _tmp.File("settings"); // not made yet: the start makes it
        AppSettingsStore.SetDirectoryForTests(_dir);
    }

    public void Dispose()
    {
        AppSettingsStore.SetDirectoryForTests(null);
        StartupMeasurementPackageContext.TakePendingPackagePath();
        StartupPresetContext.TakePendingPresetPath();
        _tmp.Dispose();
    }

    [Fact]
    public void StartTakesDefaultsThenSavedPreferencesAndLeavesTheSplashOnlyWhenBothGatesAreOpen()
    {
        // No settings file: the folder is made, nothing is loaded, and the language and theme
        // App.OnStartup prepares are the defaults.
        AppSettingsStore.Initialize();
        var startupSettings = AppSettingsStore.LoadIfExists();
        Assert.True(Directory.Exists(_dir));
        Assert.Null(startupSettings);
        Assert.Equal(AppLanguageKind.Vietnamese, LocalizationManager.ParseLanguageName(startupSettings?.AppLanguageName));
        Assert.Equal(AppThemeKind.GalbevelDark, GalbevelThemeManager.ParseThemeName(startupSettings?.AppThemeName!));
        // The engine the view model builds follows the stored backend: WASAPI on a first start.
        Assert.Equal(AudioBackendKind.Wasapi, AudioBackendFactory.ParseOrDefault(AppSettingsStore.Current.AudioBackendName));

        // Preferences saved in this session are what the next start reads.
        var settings = UserAppSettings.CreateDefault();
        settings.AppThemeName = nameof(AppThemeKind.GalbevelLight);
        settings.AppLanguageName = LocalizationManager.FormatLanguageStorageName(AppLanguageKind.English);
        settings.UiForceSoftwareRendering = true;
        settings.UiChartFps = 30;
        settings.LastUserPresetFilePath = @"C:\presets\hall.titanaeq";
        Assert.True(AppSettingsStore.TrySave(settings));
        var loaded = AppSettingsStore.LoadIfExists();
        Assert.NotNull(loaded);
        Assert.Equal(AppThemeKind.GalbevelLight, GalbevelThemeManager.ParseThemeName(loaded!.AppThemeName));
        Assert.Equal(AppLanguageKind.English, LocalizationManager.ParseLanguageName(loaded.AppLanguageName));
        Assert.True(loaded.UiForceSoftwareRendering);
        Assert.Equal(30, loaded.UiChartFps);
        Assert.Equal(@"C:\presets\hall.titanaeq", AppSettingsStore.Current.LastUserPresetFilePath);
        Assert.StartsWith(_dir, AppSettingsStore.SettingsFilePath);

        var gates = new SplashStartupCoordinator();
        var raised = 0;
        gates.ReadyToTransition += () => raised++;
        gates.MarkMainWorkspaceReady();
        Assert.Equal(0, raised);
        gates.MarkMinimumSplashTimeElapsed();
        gates.MarkMinimumSplashTimeElapsed();
        gates.MarkMainWorkspaceReady();
        Assert.Equal(1, raised);
        Assert.True(gates.CanTransition);
    }

    [Fact]
    public void DoubleClickedFileIsLeftPendingOnceAndAMissingOneIsIgnored()
    {
        Directory.CreateDirectory(_dir);
        var package = Path.Combine(_dir, "hall.TITANMEASURE");
        var preset = Path.Combine(_dir, "hall.titanaeq");
        File.WriteAllText(package, "x");
        File.WriteAllText(preset, "x");

        var args = new[] { "--verbose", Path.Combine(_dir, "gone.titanmeasure"), $"\"{package}\"", preset };
        var packagePath = StartupMeasurementPackageContext.TryParseFromArgs(args);
        Assert.Equal(package, packagePath);
        StartupMeasurementPackageContext.SetPendingPackagePath(packagePath!);
        Assert.Equal(package, StartupMeasurementPackageContext.TakePendingPackagePath());
        Assert.Null(StartupMeasurementPackageContext.TakePendingPackagePath());

        Assert.Equal(preset, StartupPresetContext.TryParseFromArgs(args));
        Assert.Null(StartupPresetContext.TryParseFromArgs(new[] { Path.Combine(_dir, "gone.titanaeq") }));
    }
}
