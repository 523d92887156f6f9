using MineLix.Models;
using MineLix.Services;

namespace MineLix.Tests;

/// <summary>
/// Preferences (job 2): every change of language, theme or UI performance is written to
/// Settings.json through the view model's debounced scheduler, as SchedulePersistUserAppSettings
/// uses it.
/// </summary>
[Collection(ProcessWideStateCollection.Name)]
public class PreferencesTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public PreferencesTests() => AppSettingsStore.SetDirectoryForTests(_tmp.Path);

    public void Dispose()
    {
        AppSettingsStore.SetDirectoryForTests(null);
        _tmp.Dispose();
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(10);
    }

    [Fact]
    public async Task QuickChangesAreSavedOnceWithTheLastValue()
    {
        using var scheduler = new AppSettingsDebouncedPersistScheduler(debounceMilliseconds: 500);
        var saves = 0;
        foreach (var theme in new[] { AppThemeKind.GalbevelLight, AppThemeKind.GalbevelDark, AppThemeKind.FollowWindows })
        {
            // Each change captures the settings as they are at that moment.
            var settings = UserAppSettings.CreateDefault();
            settings.AppThemeName = theme.ToString();
            settings.UiPerformanceModeName = nameof(UiPerformanceMode.Lite);
            scheduler.Schedule(() => true, () =>
            {
                Interlocked.Increment(ref saves);
                AppSettingsStore.TrySave(settings);
            });
        }

        await WaitUntilAsync(() => Volatile.Read(ref saves) > 0);
        await Task.Delay(700);

        Assert.Equal(1, saves);
        var loaded = AppSettingsStore.LoadIfExists();
        Assert.Equal(nameof(AppThemeKind.FollowWindows), loaded!.AppThemeName);
        Assert.Equal(nameof(UiPerformanceMode.Lite), loaded.UiPerformanceModeName);
    }

    [Fact]
    public async Task SaveIsDroppedWhenCancelledByResetOrWhileSettingsAreBeingApplied()
    {
        using var scheduler = new AppSettingsDebouncedPersistScheduler(debounceMilliseconds: 500);
        var saves = 0;

        // Reset drains the pending save before it deletes the file.
        scheduler.Schedule(() => true, () => Interlocked.Increment(ref saves));
        scheduler.CancelPendingAndDrain();
        Assert.False(scheduler.HasPending);

        // Loading settings raises the same changes; the guard read at fire time drops the save.
        var applying = true;
        var asked = false;
        scheduler.Schedule(() => { asked = true; return !applying; }, () => Interlocked.Increment(ref saves));
        await WaitUntilAsync(() => asked);
        await Task.Delay(50);

        Assert.True(asked);
        Assert.Equal(0, saves);
        Assert.False(File.Exists(AppSettingsStore.SettingsFilePath));
    }

    [Theory]
    [InlineData(UiPerformanceMode.Lite, false, 22)]
    [InlineData(UiPerformanceMode.Standard, true, 20)]
    public void ModeSwitchTakesThePresetButKeepsSoftwareRendering(UiPerformanceMode mode, bool animations, int meterFps)
    {
        // As SetUiPerformanceStandard/Lite build the options from the ones in use.
        var options = new UiPerformanceOptions { ForceSoftwareRendering = true, EnableAnimations = !animations, MeterFps = 60 };
        options.ApplyModePreset(mode);

        Assert.Equal(mode, options.Mode);
        Assert.Equal(animations, options.EnableAnimations);
        Assert.Equal(meterFps, options.MeterFps);
        Assert.True(options.ForceSoftwareRendering);
    }
}
