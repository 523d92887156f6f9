/*
 * Runs application startup behind the splash window. Attach hides and disables the main window,
 * and Begin starts the minimum-time and safety timers and launches the critical path without
 * awaiting it. The critical path loads the view model, either probes audio devices or takes the
 * offline package route, restores the session and marks the workspace ready. Every path that sets
 * a gate calls TryTransition, which raises ReadyToTransition once both gates in the shared
 * SplashStartupCoordinator are set. TransitionToMainAsync then fades the splash out, closes it and
 * fades the main window in. Attach must come first, because the critical path returns at once when
 * no main window is set.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;
using MineLix.Views;

namespace MineLix.Services.Ui;

/// <summary>Drives branded splash, main window prepare, and fade-in transition.</summary>
public sealed class StartupCoordinator
{
    /// <summary>
    /// Only the gate flags are used here. TryTransition checks CanTransition after each mark
    /// instead of listening to the gate object's own event.
    /// </summary>
    private readonly SplashStartupCoordinator _splashGates = new();
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private SplashWindow? _splash;
    private MainWindow? _main;
    /// <summary>
    /// Set once in TryTransition, so ReadyToTransition is raised at most once, whichever path
    /// completes the second gate.
    /// </summary>
    private bool _transitionStarted;
    private bool _criticalPathTimedOut;
    private DispatcherTimer? _minimumTimer;
    private DispatcherTimer? _safetyTimer;

    public event Action? ReadyToTransition;

    public bool Ready { get; private set; }

    public bool CriticalPathTimedOut => _criticalPathTimedOut;

    public void Attach(SplashWindow splash, MainWindow main)
    {
        _splash = splash;
        _main = main;
        // The main window stays disabled and fully transparent until TransitionToMainAsync fades
        // it in and re-enables it, so it takes no input during startup.
        main.IsEnabled = false;
        main.Opacity = 0;
    }

    public void Begin()
    {
        StartupLayoutDiagnosticHelper.LogBuildInfo();
        ReportStage("load_settings", "Đang khởi động...");

        _minimumTimer = new DispatcherTimer
        {
            Interval = SplashStartupHelper.MinimumSplashDuration
        };
        _minimumTimer.Tick += (_, _) =>
        {
            // A DispatcherTimer repeats at every interval, so it is stopped on its first tick and
            // the gate is marked only once.
            _minimumTimer.Stop();
            _splashGates.MarkMinimumSplashTimeElapsed();
            DiagnosticLog.Startup($"minimum_splash elapsedMs={_elapsed.ElapsedMilliseconds}");
            ZenveTecDiag.FlushPendingFileLines();
            // If the workspace is not ready yet, this call has no effect, and the critical path's
            // own TryTransition starts the transition later.
            TryTransition();
        };
        _minimumTimer.Start();

        _safetyTimer = new DispatcherTimer
        {
            Interval = SplashStartupHelper.SafetySplashTimeout
        };
        _safetyTimer.Tick += (_, _) =>
        {
            // This tick only happens if no transition stopped the timer within 45 s. It forces
            // both gates so a stalled critical path cannot keep the splash up, and Ready may still
            // be false at this point. If the critical path finishes afterwards, its mark and
            // TryTransition return early.
            StopStartupTimers();
            DiagnosticLog.Startup($"safety_timeout elapsedMs={_elapsed.ElapsedMilliseconds}");
            ZenveTecDiag.FlushPendingFileLines();
            _splashGates.MarkMinimumSplashTimeElapsed();
            _splashGates.MarkMainWorkspaceReady();
            TryTransition();
        };
        _safetyTimer.Start();

        // Not awaited. RunCriticalPathAsync catches its own exceptions and turns them into a
        // forced transition.
        _ = RunCriticalPathAsync();
    }

    private async Task RunCriticalPathAsync()
    {
        if (_main == null)
            return;

        try
        {
            ReportStage("load_ui_layout", "Đang tải giao diện...");
            // ConfigureAwait(true) resumes on the captured context, so the view-model and splash
            // calls after each await run back where the method started.
            var vm = await _main.EnsureViewModelForStartupAsync().ConfigureAwait(true);

            vm.BeginStartupGate();

            // Take clears the stored path, so this is its only read. A non-blank value means a
            // measurement package was passed in, and the app boots offline.
            var cliMeasure = StartupMeasurementPackageContext.TakePendingPackagePath();
            var offlineBoot = !string.IsNullOrWhiteSpace(cliMeasure);

            if (!offlineBoot)
            {
                ReportStage("audio_device_probe", "Đang tải thiết bị âm thanh...");
                // Waits up to 15 s. A timeout only sets CriticalPathTimedOut and shows a warning,
                // and startup continues.
                if (!await vm.WaitForStartupDeviceEnumerationAsync(SplashStartupHelper.CriticalPathTimeout)
                        .ConfigureAwait(true))
                {
                    _criticalPathTimedOut = true;
                    DiagnosticLog.Startup("timeout stage=audio_device_probe");
                    vm.ApplyStartupSlowDeviceWarning();
                }
            }
            else
            {
                ReportStage("offline_package", "Đang mở tệp đo Galbevel...");
                DiagnosticLog.Startup("offline_boot skip_audio_device_probe=true");
            }

            ReportStage("restore_session", "Đang khôi phục cấu hình...");
            if (offlineBoot)
            {
                vm.ClearMeasurementDisplayForStartup();
            }
            else
            {
                // Preset order: a command-line preset (consumed here) is loaded with its
                // measurement data. Without one, the last user preset is tried, and only if that
                // fails is the working session restored with an empty chart.
                var cliPreset = StartupPresetContext.TakePendingPresetPath();
                var explicitPresetLoaded = false;
                if (!string.IsNullOrWhiteSpace(cliPreset))
                    explicitPresetLoaded = vm.TryRestoreUserPresetFromPath(
                        cliPreset, loadMeasurementData: true, skipUnsavedPrompt: false, suppressErrorDialog: true);
                else if (!vm.TryRestoreLastUserPresetFromDisk())
                {
                    vm.RestoreWorkingSessionFromDisk();
                    vm.ClearMeasurementDisplayForStartup();
                }

                // Only a command-line preset that loaded counts as explicit, so a restored last
                // user preset is logged as config only.
                if (explicitPresetLoaded)
                    DiagnosticLog.SessionRestore("startup explicit preset — full measurement restore");
                else
                    DiagnosticLog.SessionRestore("startup clean chart — config only");
            }

            ReportStage("restore_work", "Đang khôi phục phiên làm việc...");
            // CompleteStartupGate closes the gate opened by BeginStartupGate before the offline
            // package is opened.
            vm.CompleteStartupGate();

            if (offlineBoot)
                await vm.OpenGalbevelMeasurementFileFromPathAsync(cliMeasure!, isStartupOpen: true)
                    .ConfigureAwait(true);

            ReportStage("ready", "Sẵn sàng");
            Ready = true;
            DiagnosticLog.Startup($"ready=true elapsedMs={_elapsed.ElapsedMilliseconds} offlineBoot={offlineBoot}");
            ZenveTecDiag.FlushPendingFileLines();
            // Ready is set only on this path. The transition still waits for the minimum timer if
            // 5 s have not yet passed.
            _splashGates.MarkMainWorkspaceReady();
            TryTransition();
        }
        catch (Exception ex)
        {
            // Any failure forces both gates, so the splash closes and the main window appears
            // while Ready stays false.
            DiagnosticLog.Startup($"critical_path_fail error={ex.Message}");
            ZenveTecDiag.FlushPendingFileLines();
            StopStartupTimers();
            _splashGates.MarkMinimumSplashTimeElapsed();
            _splashGates.MarkMainWorkspaceReady();
            TryTransition();
        }
    }

    private void TryTransition()
    {
        if (_transitionStarted || !_splashGates.CanTransition)
            return;

        _transitionStarted = true;
        // Stopping the timers here keeps the safety timer from firing after the transition has
        // begun.
        StopStartupTimers();
        ReadyToTransition?.Invoke();
    }

    private void StopStartupTimers()
    {
        try
        {
            _minimumTimer?.Stop();
            _safetyTimer?.Stop();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Logs the stage with the elapsed milliseconds, flushes pending file lines and shows the text
    /// on the splash. After CloseSplash the splash is null, and only the log is written.
    /// </summary>
    private void ReportStage(string stageId, string progressText)
    {
        DiagnosticLog.Startup($"stage={stageId} ms={_elapsed.ElapsedMilliseconds}");
        ZenveTecDiag.FlushPendingFileLines();
        _splash?.SetProgressText(progressText);
    }

    /// <summary>
    /// Order matters: the splash fades out and closes first, then the main window is shown in the
    /// taskbar and faded in, its opacity is pinned at 1, and it is enabled and activated before the
    /// view model is notified.
    /// </summary>
    public async Task TransitionToMainAsync()
    {
        if (_main == null)
            return;

        try
        {
            if (_splash != null)
                await _splash.FadeOutAsync(SplashStartupHelper.SplashFadeOutDuration).ConfigureAwait(true);

            CloseSplash();

            _main.ShowInTaskbar = true;
            _main.ShowActivated = true;
            await FadeInWindowAsync(_main, SplashStartupHelper.MainFadeInDuration).ConfigureAwait(true);
            // The base value under the held animation: Lite mode removes opacity animations from
            // the window, which would otherwise drop it back to the 0 it started with.
            _main.Opacity = 1;

            _main.IsEnabled = true;
            _main.Activate();

            if (_main.DataContext is MainViewModel vm)
            {
                vm.NotifyApplicationReadyAfterFadeIn();
                // Logged once the window is laid out and visible, so the measured width is real.
                StartupLayoutDiagnosticHelper.LogRightPanelLayout(_main, vm);
            }

            DiagnosticLog.Startup($"fade_in_complete elapsedMs={_elapsed.ElapsedMilliseconds}");
            ZenveTecDiag.FlushPendingFileLines();
        }
        catch (Exception ex)
        {
            // Fallback when any step throws. The window is made fully opaque and enabled without
            // animation, so a failed fade does not leave it hidden or disabled.
            DiagnosticLog.Startup($"fade_in_fail error={ex.Message}");
            ZenveTecDiag.FlushPendingFileLines();
            CloseSplash();
            _main.Opacity = 1;
            _main.IsEnabled = true;
            _main.ShowInTaskbar = true;
            _main.ShowActivated = true;
            if (_main.DataContext is MainViewModel vm)
                vm.NotifyApplicationReadyAfterFadeIn();
            else
                _main.Activate();
        }
    }

    /// <summary>
    /// Wraps a 0-to-1 opacity animation in a task that completes on the animation's Completed
    /// event. HoldEnd keeps opacity at 1 while the animation stays applied.
    /// </summary>
    private static Task FadeInWindowAsync(Window window, TimeSpan duration)
    {
        var tcs = new TaskCompletionSource<bool>();
        var anim = new DoubleAnimation(0, 1, duration)
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        anim.Completed += (_, _) => tcs.TrySetResult(true);
        window.BeginAnimation(UIElement.OpacityProperty, anim);
        return tcs.Task;
    }

    private void CloseSplash()
    {
        if (_splash == null)
            return;

        try
        {
            _splash.Close();
        }
        catch
        {
            /* ignore */
        }
        // Cleared even when Close throws, so later ReportStage and CloseSplash calls skip the
        // splash.
        _splash = null;
    }
}
