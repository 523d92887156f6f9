/*
 * Polls measurement progress every 50 ms, pushes it to the UI thread, and finalizes a sweep when
 * the target is met or a time limit passes. It also tears down live-RTA state once a sweep
 * completes and switches from offline analysis back to live capture. Finally, it runs an ASIO raw
 * input meter test. The progress loop reads the shared _measureWallClock stopwatch and hands UI
 * work to the WPF dispatcher. The switch back to live capture is guarded by
 * _offlineLiveModeSwitchLock, so only one switch runs at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Loops until the token is cancelled or one finalize call is made. The pinkInfinite mode never
    /// finalizes by itself and only stops on cancellation.
    /// </summary>
    private async Task RunMeasureProgressHostAsync(
        bool pinkInfinite,
        double targetSeconds,
        long watchdogMs,
        CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // With no stopwatch, elapsed time reads as zero, so wall-clock limits cannot fire.
                var elapsedSeconds = _measureWallClock?.Elapsed.TotalSeconds ?? 0d;
                var autoEqWizardCapture = IsAutoEqWizardCapturing;
                // Timed progress scales linearly and is capped at AutoEqPreflightRampMs. For
                // example, with targetSeconds 10 and 5 s elapsed it gives half that cap. If
                // targetSeconds is 0.05 or less, it creeps up 2.4 per tick from the current
                // MeasurementProgress.
                var progress = pinkInfinite
                    ? 0d
                    : autoEqWizardCapture
                        ? _autoEqNoiseMeasurementService.GetProgressPercent()
                        : targetSeconds > 0.05
                            ? Math.Min(AutoEqPreflightRampMs, AutoEqPreflightRampMs * elapsedSeconds / targetSeconds)
                            : Math.Min(AutoEqPreflightRampMs, MeasurementProgress + 2.4);

                // The dispatcher call is not awaited, so ticks keep their 50 ms pace even when the
                // UI is busy. It uses the progress and capture flag captured on this tick.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    ApplyMeasureProgressOnUi(progress);
                    if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) &&
                        IsPinkNoiseSignalType(SelectedSignalType) &&
                        !autoEqWizardCapture)
                    {
                        UpdatePinkRtaCaptureStatusLine();
                    }
                }, DispatcherPriority.Background);

                if (pinkInfinite)
                {
                    continue;
                }

                // In AutoEQ wizard capture, the noise service decides when to finish, not the
                // computed progress. Finalize gets false when the accepted target is met, and true
                // when the wall-clock maximum is reached.
                if (autoEqWizardCapture)
                {
                    var acceptedSeconds = _autoEqNoiseMeasurementService.TrustedSeconds;
                    var requiredSeconds = _autoEqNoiseMeasurementService.TargetAverageSeconds;
                    var maxWallSeconds = _autoEqNoiseMeasurementService.MaxWallClockSeconds;
                    if (_autoEqNoiseMeasurementService.IsAcceptedTargetMet)
                    {
                        await TriggerSweepFinalizeFromProgressAsync(false, token).ConfigureAwait(false);
                        break;
                    }

                    // The 1e-06 tolerance lets an elapsed time equal to the maximum count as
                    // reached, despite floating-point rounding.
                    if (elapsedSeconds + 1e-06 >= maxWallSeconds)
                    {
                        ZenveTecDiag.Log(
                            $"[AutoEQ] max_wall_finalize accepted={acceptedSeconds:0.##} required={requiredSeconds:0.##} wall={elapsedSeconds:0.##}");
                        await TriggerSweepFinalizeFromProgressAsync(true, token).ConfigureAwait(false);
                        break;
                    }

                    continue;
                }

                // Galbevel triple sweep mode is excluded from both progress finalization and the
                // watchdog, so another path must end it.
                if (progress >= 99.99 && !IsGalbevelTripleSweepMode)
                {
                    await TriggerSweepFinalizeFromProgressAsync(false, token).ConfigureAwait(false);
                    break;
                }

                if (!IsGalbevelTripleSweepMode &&
                    _measureWallClock != null &&
                    _measureWallClock.ElapsedMilliseconds >= watchdogMs)
                {
                    await TriggerSweepFinalizeFromProgressAsync(true, token).ConfigureAwait(false);
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any non-cancellation exception ends the loop after logging, with no finalize call.
            ZenveTecDiag.Log(string.Concat("[Progress] host warning: ", ex.Message));
        }
    }

    /// <summary>
    /// Every live-RTA request flag is cleared before mic consumers are re-synced. This lets the
    /// sync and the input monitor release see no remaining RTA consumer.
    /// </summary>
    private void ApplySweepCompleteUiState(string reason)
    {
        _resumeMonitorAfterMeasure = false;
        LiveRtaMonitorRequested = false;
        _liveRtaMonitorRequestedBeforeMeasure = false;
        _startupMicRtaActive = false;
        AmbientRtaLiveEnabled = false;
        StopLiveRta(true);
        ClearLiveRtaBarCanvasOverlay();
        // Keeps measured data frozen until the next measurement starts.
        _freezeMeasuredUntilNextMeasure = true;
        Interlocked.Increment(ref _rtaUiDispatchGeneration);
        SyncMicCaptureConsumersFromState("sweep_complete");
        ReleaseInputMonitorIfNoConsumers(string.Concat("sweep_complete:", reason));
        RestoreSweepResultChartView();
        // The status text changes only for a valid sweep, so an invalid sweep leaves the previous
        // message in place.
        if (LastSweepValid)
        {
            StatusMessage = "Sweep — measured response";
        }

        DiagnosticLog.Measure(
            $"[SWEEP] complete stopCapture={!_audioEngine.IsCapturing} keepLiveRta=false reason={reason}");
        LogModeSeparationDiagnostics("sweep_complete");
        NotifyModeSeparationUiChanged();
    }

    private void ApplyAnalysisStageOnUi(string stage)
    {
        AnalysisStageDisplay = stage;
        LogAnalysisStage(stage);
        RefreshSafeShellIoDisplay();
    }

    /// <summary>
    /// Does nothing when the application has no main window yet. Window-level effects apply only
    /// when that window is a MainWindow.
    /// </summary>
    private void ApplyUiPerformanceToMainWindow(Application app)
    {
        if (app.MainWindow is null)
        {
            return;
        }

        UiPerformanceAttachedProperties.SetPerformanceOptions(app.MainWindow, UiPerformance);
        UiPerformanceAttachedProperties.ApplyToSubtree(app.MainWindow, UiPerformance);
        if (app.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ApplyWindowPerformanceEffects(UiPerformance);
        }
    }

    /// <summary>
    /// Returns from offline analysis to live capture.
    /// </summary>
    private async Task ReturnToLiveMeasurementAsync(bool clearMeasurements = true)
    {
        // A zero timeout makes this a try-acquire: a concurrent switch is logged and skipped, not
        // queued. The finally block is reached only after a successful acquire.
        if (!await _offlineLiveModeSwitchLock.WaitAsync(0).ConfigureAwait(true))
        {
            DiagnosticLog.Export("[GalbevelMeasure] return_to_live skipped reason=busy");
            return;
        }

        // Captured before the offline session is cleared below, since both clearing decisions
        // depend on it.
        var wasOffline = IsOfflineMeasurementSession;
        try
        {
            StatusMessage = "Đang trở về chế độ đo trực tiếp...";
            DiagnosticLog.Export($"[GalbevelMeasure] return_to_live begin wasOffline={wasOffline} clear={clearMeasurements}");
            try
            {
                // Cancels any pending offline file open and swallows errors from cancel or
                // dispose, so the switch cannot fail here.
                _offlineOpenCts?.Cancel();
                _offlineOpenCts?.Dispose();
            }
            catch
            {
            }

            _offlineOpenCts = null;
            if (clearMeasurements || wasOffline)
            {
                ClearAllMeasurementSnapshots();
                ClearLiveChartSeriesForOfflineTransition();
            }

            _offlineMeasurementSession = null;
            _offlineMeasurementFilePath = null;
            NotifyOfflineMeasurementUiChanged();
            NotifyLiveActionsBlockedByOfflineChanged();
            if (wasOffline || clearMeasurements)
            {
                ApplyLiveSessionResetAfterOfflineExit();
            }

            // UI notifications are sent again after the engine is ready, so bindings reflect the
            // final capture state.
            await EnsureLiveAudioEngineReadyAsync().ConfigureAwait(true);
            NotifyOfflineMeasurementUiChanged();
            NotifyLiveActionsBlockedByOfflineChanged();
            NotifyResetSessionAvailability();
            SyncMeasurementFlowState();
            // Even when the device is not ready, the offline session is already gone; only the
            // message differs.
            var ready = CanMeasure();
            StatusMessage = ready
                ? Loc.T("GalbevelMeasure_ReturnToLive")
                : "Đã thoát phân tích ngoại tuyến nhưng thiết bị âm thanh chưa sẵn sàng.";
            PushToast(StatusMessage);
            DiagnosticLog.Export(
                $"[GalbevelMeasure] return_to_live done ready={ready} capturing={_audioEngine.IsCapturing} " +
                $"monitor={_inputMonitorActive} mic='{SelectedMic?.DisplayName ?? "—"}'");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Export(string.Concat("[GalbevelMeasure] return_to_live fail=", ex.Message));
            // On failure the offline session is still dropped, so the UI does not stay stuck in
            // offline mode.
            _offlineMeasurementSession = null;
            _offlineMeasurementFilePath = null;
            NotifyOfflineMeasurementUiChanged();
            NotifyLiveActionsBlockedByOfflineChanged();
            StatusMessage = "Đã thoát phân tích ngoại tuyến nhưng thiết bị âm thanh chưa sẵn sàng.";
            PushToast(StatusMessage);
        }
        finally
        {
            _offlineLiveModeSwitchLock.Release();
        }
    }

    /// <summary>
    /// Requires the active engine to be an AsioDuplexAudioEngine and throws
    /// InvalidOperationException otherwise.
    /// </summary>
    public async Task<AsioInputRawMeterTestResult> RunAsioInputRawMeterTestAsync(CancellationToken cancellationToken)
    {
        if (_audioEngine is not AsioDuplexAudioEngine asioEngine)
        {
            throw new InvalidOperationException("ASIO engine required.");
        }

        // The driver name falls back from the selected driver to the engine's active driver, then
        // the mic display name, then "ASIO".
        var driverName = SelectedAsioDriverName ?? asioEngine.ActiveDriverName ?? SelectedMic?.DisplayName ?? "ASIO";
        // List indexes are only a fallback: a driver index parsed from the mic's device ID wins,
        // then one parsed from the output's.
        var driverIndex = SelectedMic?.Index ?? SelectedOutput?.Index ?? 0;
        if (AsioEndpointIds.TryParseDriverIndex(SelectedMic?.DeviceId, out var micDriverIndex))
        {
            driverIndex = micDriverIndex;
        }
        else if (AsioEndpointIds.TryParseDriverIndex(SelectedOutput?.DeviceId, out var outputDriverIndex))
        {
            driverIndex = outputDriverIndex;
        }

        return await AsioInputRawMeterTestRunner
            .RunAsync(
                asioEngine,
                driverName,
                driverIndex,
                (int)ParseSampleRateHz(SelectedSampleRate),
                5000,
                cancellationToken)
            .ConfigureAwait(true);
    }
}
