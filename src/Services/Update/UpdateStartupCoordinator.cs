/*
 * Runs one delayed automatic update check per app session, then on the UI thread refreshes the
 * view model's update snapshot and may show the update dialog. Schedule starts the check without
 * awaiting it. The background task waits, asks the shared coordinator, and hands off to the
 * window's dispatcher, where the session policy and the busy-state gate decide whether to prompt.
 */
using System.Windows;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;
using MineLix.Views;

namespace MineLix.Services.Update;

public sealed class UpdateStartupCoordinator
{
    public static UpdateStartupCoordinator Instance { get; } = new();

    private readonly UpdateCoordinator _coordinator = UpdateCoordinator.Instance;
    private readonly object _scheduleLock = new();
    private bool _scheduled;

    internal UpdateSessionPolicy SessionPolicy { get; } = new();

    public void Schedule(Window owner, MainViewModel viewModel, UpdateSettings? settings = null)
    {
        settings ??= UpdateSettings.CreateDefault();
        // Returns before setting the scheduled flag, so a disabled call does not block a later
        // enabled one.
        if (!settings.IsEnabled)
        {
            return;
        }

        // The lock makes Schedule idempotent across threads: only the first enabled call starts a
        // check.
        lock (_scheduleLock)
        {
            if (_scheduled)
            {
                return;
            }

            _scheduled = true;
        }

        DiagnosticLog.Update(
            $"check scheduled delay={settings.CheckDelaySeconds}s channel={settings.Channel} current={settings.CurrentVersion}");
        _ = RunScheduledCheckAsync(owner, viewModel, settings);
    }

    private async Task RunScheduledCheckAsync(Window owner, MainViewModel viewModel, UpdateSettings settings)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(settings.CheckDelaySeconds)).ConfigureAwait(false);

            var result = await _coordinator.CheckAsync(UpdateCheckSource.Auto, settings).ConfigureAwait(false);

            // ConfigureAwait(false) leaves the code on a pool thread, so work on the view model
            // and window is marshalled back through the dispatcher.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                viewModel.ApplyAboutUpdateSnapshot(_coordinator.LastSnapshot, isChecking: false);

                if (!result.IsUpdateAvailable || result.Manifest is null)
                {
                    return;
                }

                if (!SessionPolicy.CanShowDialog)
                {
                    return;
                }

                // A deferred prompt is not retried, and the scheduled flag stays set, so this
                // coordinator shows no automatic dialog for the rest of the session.
                if (UpdatePromptGateHelper.ShouldDeferUpdatePrompt(
                        viewModel.IsMeasuring,
                        viewModel.IsMeasureRunGateBusy,
                        viewModel.IsBetaIoCheckBusy,
                        viewModel.IsCableTestRunning))
                {
                    DiagnosticLog.Update("update_dialog skipped because measurement running");
                    return;
                }

                ShowUpdateDialog(owner, settings, result.Manifest, viewModel);
                SessionPolicy.MarkDialogShown();
            });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Update($"auto_check failed reason={ex.Message}");
        }
    }

    private void ShowUpdateDialog(Window owner, UpdateSettings settings, MineLix.Models.Update.UpdateManifest manifest, MainViewModel viewModel)
    {
        var dialog = new UpdateAvailableWindow(
            UpdateAvailableViewModel.From(settings, manifest),
            manifest,
            settings,
            viewModel)
        {
            Owner = owner
        };

        // ShowDialog blocks until the window closes; any answer other than true counts as a
        // dismissal and blocks further dialogs.
        var accepted = dialog.ShowDialog() == true;
        if (!accepted)
        {
            SessionPolicy.MarkUserDismissed();
        }
    }
}
