using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>
/// Cable test session plumbing: the I/O gate, audio handoff, capture buffer, result commit,
/// overlay and the panel notifications.
/// </summary>
public partial class MainViewModel
{
    /// <summary>Longest wait for the cable-test I/O gate before a start is refused.</summary>
    private const int CableTestIoGateWaitMs = 1500;

    /// <summary>Cap of the cable capture buffer (floats); the oldest samples are dropped beyond it.</summary>
    private const int MaxCableCaptureFloats = 4_800_000;

    private bool _cableTestIoGateHeld;

    /// <summary>True while the loopback calibration sweep owns the audio I/O.</summary>
    public bool IsCableLoopbackCalibrationRunning { get; private set; }

    #region Panel status lines

    private static string CableLineStatusText<T>(T? status, Func<T, string> text) where T : struct, Enum =>
        status is { } s ? text(s) : "—";

    private static OperatorStatusKind CableLineStatusKind<T>(T? status, Func<T, OperatorStatusKind> kind) where T : struct, Enum =>
        status is { } s ? kind(s) : OperatorStatusKind.Unknown;

    /// <summary>
    /// Ambient RTA counts as streaming while it is enabled and the mic capture is listening.
    /// </summary>
    private bool AmbientRtaLiveStreamingForCableTestGate() => AmbientRtaLiveEnabled && IsRtaListening;

    #endregion

    #region Calibration panel

    /// <summary>
    /// Passive cable modes calibrate their own loopback; every other mode uses the Xlr123
    /// calibration as its interface baseline.
    /// </summary>
    private static CableTestMode ResolveCableTestCalibrationMode(CableTestMode mode) =>
        CableTestDelayCalibrationHelper.IsPassiveCableMode(mode) ? mode : CableTestMode.Xlr123;

    private string CableTestSessionBackend => SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();

    private int CableTestSessionSampleRate =>
        _audioEngine.CaptureWaveFormat?.SampleRate ?? (int)ParseSampleRateHz(SelectedSampleRate);

    public bool HasCableTestInterfaceCalibration =>
        GetCableTestCalibration(ResolveCableTestCalibrationMode(SelectedCableTestMode)) is not null;

    public string CableTestCalibrationStatusLine
    {
        get
        {
            var mode = SelectedCableTestMode;
            var cal = GetCableTestCalibration(ResolveCableTestCalibrationMode(mode));
            return CableTestDspBaselineWorkflowHelper.UsesInterfaceBaselineOnly(mode)
                ? CableTestCalibrationStore.FormatPanelBaselineStatus(
                    cal, CableTestSessionBackend, SelectedOutputDeviceId, SelectedMicDeviceId, CableTestSessionSampleRate)
                : CableTestCalibrationStore.FormatPanelRefStatus(
                    cal, mode, CableTestSessionBackend, SelectedOutputDeviceId, SelectedMicDeviceId, CableTestSessionSampleRate);
        }
    }

    public string CableTestCalibrateButtonText =>
        CableTestDspBaselineWorkflowHelper.UsesInterfaceBaselineOnly(SelectedCableTestMode)
            ? CableTestDspBaselineWorkflowHelper.CalibrateButtonText
            : "Calibrate Loopback";

    /// <summary>While the OUT→IN test has not passed, the tooltip explains the gate instead.</summary>
    public string CableTestCalibrateButtonToolTip =>
        !CableLoopbackDiagnosticPassed
            ? CableLoopbackCalibrationGateNote
            : CableTestDspBaselineWorkflowHelper.UsesInterfaceBaselineOnly(SelectedCableTestMode)
                ? CableTestDspBaselineWorkflowHelper.CalibrateConfirmMessage
                : "Nối OUT → IN bằng dây đang test, đo độ trễ soundcard để trừ khỏi độ trễ dây.";

    public bool ShowCableTestDspBaselineGuide =>
        IsCableTestModeExternalDspSelected && !HasCableTestInterfaceCalibration;

    public string CableTestDspBaselineGuideText => CableTestDspBaselineWorkflowHelper.BaselineGuideText;

    public string CableLoopbackCalibrationGateNote =>
        CableLoopbackDiagnosticPassed
            ? string.Empty
            : "Chạy OUT→IN Test và xác nhận tone 1 kHz sạch trước khi Calibrate loopback.";

    /// <summary>
    /// Calibration shares the audio I/O with the sweep and the OUT→IN test. The OUT→IN pass itself
    /// is checked inside the command, so the user gets a hint instead of a dead button.
    /// </summary>
    private bool CanRunCableLoopbackCalibration() => CanRunCableLoopbackDiagnostic();

    private void ApplyCableTestCalibrationFromSettings(UserAppSettings settings)
    {
        _cableTestCalibrationsByMode.Clear();
        foreach (var pair in CableTestCalibrationStore.LoadFromSettings(settings))
            _cableTestCalibrationsByMode[pair.Key] = pair.Value;
        DiagnosticLog.CableTest($"calibration_loaded modes={_cableTestCalibrationsByMode.Count}");
    }

    #endregion

    #region Gates and notifications

    private CableTestPreflightHelper.Input BuildCableTestPreflightInput() =>
        new CableTestPreflightHelper.Input(
            IsCableTestRunning,
            IsMeasuring,
            IsSweepFinalizeInFlight,
            CableTestPreflightHelper.IsMeasureSessionBusy(IsMeasuring, IsSweepFinalizeInFlight, IsSweepAnalysisRunning),
            IsMeasureRunGateBusy,
            IsAudioBackendPendingRestart,
            _audioEngine.IsCaptureInitialized && _audioEngine.IsOutputInitialized,
            SelectedMic != null,
            SelectedOutput != null,
            IsPinkRtaLiveDisplayActive(),
            _inputMonitorActive,
            AmbientRtaLiveEnabled);

    private void NotifyCableTestStartGateChanged()
    {
        StartCableSweepTestCommand.NotifyCanExecuteChanged();
        StopCableSweepTestCommand.NotifyCanExecuteChanged();
        RunCableLoopbackDiagnosticCommand.NotifyCanExecuteChanged();
        RunCableLoopbackCalibrationCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsCableStartEnabled));
        OnPropertyChanged(nameof(CableStartDisabledTooltip));
    }

    /// <summary>The main Measure button and the I/O meters pause while a cable test runs.</summary>
    private void NotifyCableTestMeasureGateChanged()
    {
        MeasureCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsIoConfigMeterPaused));
        NotifyCableTestStartGateChanged();
    }

    private void NotifyCableTestUiChanged()
    {
        foreach (var name in CableTestPanelPropertyNames)
            OnPropertyChanged(name);
        NotifyCableTestStartGateChanged();
    }

    private void NotifyCableTestOverlayChanged()
    {
        foreach (var name in CableTestOverlayPropertyNames)
            OnPropertyChanged(name);
    }

    private static readonly string[] CableTestPanelPropertyNames =
    {
        nameof(ShowCableTestPanel), nameof(CableTestNoteText), nameof(ShowCableTestNoteLine),
        nameof(CableOverallResultText), nameof(CableOverallResultKind), nameof(CableOverallResultLabel),
        nameof(CableSignalStatusText), nameof(CableSignalStatusKind), nameof(CableSignalResultLabel),
        nameof(CableLevelStatusText), nameof(CableLevelStatusKind), nameof(CableLevelResultLabel),
        nameof(CablePhaseStatusText), nameof(CablePhaseStatusKind), nameof(ShowCablePhaseResultLine),
        nameof(CableNoiseStatusText), nameof(CableNoiseStatusKind), nameof(ShowCableNoiseResultLine),
        nameof(CableBandwidthStatusText), nameof(CableBandwidthStatusKind), nameof(CableBandwidthResultLabel),
        nameof(CableShortStatusText), nameof(CableShortStatusKind), nameof(ShowCableShortResultLine),
        nameof(CableShortResultLabel), nameof(IsCableTestModeXlrSelected), nameof(IsCableTestModeSignal2WireSelected),
        nameof(IsCableTestModeSpeaker12Selected), nameof(IsCableTestModeExternalDspSelected),
        nameof(CableTestStartButtonText), nameof(LastCableTestResult), nameof(CableTestCalibrationStatusLine),
        nameof(HasCableTestInterfaceCalibration), nameof(CableTestCalibrateButtonText),
        nameof(CableTestCalibrateButtonToolTip), nameof(ShowCableTestDspBaselineGuide),
    };

    private static readonly string[] CableTestOverlayPropertyNames =
    {
        nameof(ShowCableTestOverlay), nameof(IsCableTestOverlayVisible), nameof(CableTestOverlayResult),
        nameof(CableTestOverlayMode), nameof(CableTestOverlayVerdictIcon), nameof(CableTestOverlayModeLine),
        nameof(CableTestOverlayTitle), nameof(CableTestOverlayResultLine), nameof(CableTestOverlayPrimaryDelayLabel),
        nameof(CableTestOverlayPrimaryDelayValue), nameof(CableTestOverlayRawInterfaceDelayLine),
        nameof(CableTestOverlayInterfaceOffsetStatusLine), nameof(CableTestOverlayDspMethodLine),
        nameof(ShowCableTestOverlayDspMethodLine), nameof(CableTestOverlayDspConfidenceLine),
        nameof(ShowCableTestOverlayDspConfidenceLine), nameof(CableTestOverlayDspIncrementalLine),
        nameof(ShowCableTestOverlayDspIncrementalLine), nameof(CableTestOverlayDspCorrelationLine),
        nameof(ShowCableTestOverlayDspCorrelationLine), nameof(ShowCableTestOverlayDspTechnicalSection),
        nameof(CableTestOverlayDelayExplainNote), nameof(ShowCableTestOverlayDelayExplainNote),
        nameof(CableTestOverlayNetDelayLine), nameof(CableTestOverlayCalibrationNoteLine),
        nameof(ShowCableTestOverlayCalibrationBreakdown), nameof(ShowCableTestOverlayCalibrationNote),
        nameof(CableTestOverlayDelayDetailLine), nameof(CableTestOverlaySamplesLine),
        nameof(CableTestOverlaySampleRateLine), nameof(CableTestOverlayNoiseLine), nameof(CableTestOverlayNoiseDetailLine),
        nameof(CableTestOverlayLevelLine), nameof(CableTestOverlayLevelDetailLine), nameof(CableTestOverlayPhaseLine),
        nameof(ShowCableTestOverlayPhaseLine), nameof(CableTestOverlayBandwidthLine), nameof(CableTestOverlayResponseLine),
        nameof(ShowCableTestOverlayResponseLine), nameof(CableTestOverlayResponseBandsLine), nameof(CableTestOverlaySnrLine),
        nameof(CableTestOverlayRippleLine), nameof(CableTestOverlayHfRippleLine), nameof(CableTestOverlaySnrMetricsLine),
        nameof(CableTestOverlayPhaseReliabilityLine), nameof(ShowCableTestOverlayPhaseReliabilityLine),
        nameof(CableTestOverlayShortLine), nameof(ShowCableTestOverlayShortLine),
    };

    #endregion

    #region I/O gate and audio handoff

    /// <summary>
    /// Takes the one-slot cable I/O gate, waiting briefly for a previous run to let go. A refusal
    /// is logged and shown as a toast.
    /// </summary>
    private async Task<bool> TryAcquireCableTestIoGateAsync()
    {
        if (_cableTestIoGateHeld)
            return true;

        if (!await _cableTestIoGate.WaitAsync(CableTestIoGateWaitMs).ConfigureAwait(true))
        {
            DiagnosticLog.CableTest("io_gate_busy");
            PushToast("Cable test audio is busy — wait a moment.");
            return false;
        }

        _cableTestIoGateHeld = true;
        return true;
    }

    /// <summary>
    /// Lets go of the cable I/O gate; the monitor pause that the audio handoff raised is lifted
    /// with it, so the live monitor may start again.
    /// </summary>
    private void ReleaseCableTestIoGateIfHeld()
    {
        if (!_cableTestIoGateHeld)
            return;
        _cableTestIoGateHeld = false;
        Volatile.Write(ref _monitorPauseRequested, 0);
        try
        {
            _cableTestIoGate.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Pauses the live monitor and opens the selected devices the way a measurement does. The
    /// monitor stays paused until RestoreAfterCableTestSession. Cancellation propagates.
    /// </summary>
    private async Task<bool> PrepareAudioHandoffForCableTestAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedMic is null || SelectedOutput is null)
        {
            DiagnosticLog.CableTest("handoff_failed reason=no_device");
            return false;
        }

        try
        {
            var handoff = await AcquireMonitorHandoffForMeasureAsync(cancellationToken).ConfigureAwait(true);
            if (handoff != MonitorHandoffResult.Success)
            {
                DiagnosticLog.CableTest($"handoff_failed reason={handoff}");
                return false;
            }

            await EnsureMeasureIoReadyAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticLog.CableTest($"handoff_failed reason=io_init error={ex.Message}");
            return false;
        }
        finally
        {
            ReleaseMeasureHandoffGateIfHeld();
        }

        var ready = _audioEngine.PlaybackWaveFormat is not null && _audioEngine.CaptureWaveFormat is not null;
        DiagnosticLog.CableTest($"handoff_done ready={ready}");
        return ready;
    }

    /// <summary>
    /// Stops every other consumer of the devices before the start gate is checked again: cal
    /// tone, live RTA monitor, startup mic RTA and the pink playback loop.
    /// </summary>
    private void QuietConflictingAudioForCableTestStart()
    {
        StopCalToneInternal();
        if (LiveRtaMonitorRequested)
            StopLiveRtaMonitorInternal("cable_test_start");
        StopStartupMicRtaMonitor("cable_test_start");
        StopPinkPlaybackLoop();
        DiagnosticLog.CableTest("quiet_conflicting_audio");
    }

    #endregion

    #region Capture buffer

    private void ClearCableTestTempBuffers()
    {
        lock (_cableTestCaptureLock)
            _cableTestCaptureBuffer.Clear();
    }

    /// <summary>The caller must hold _cableTestCaptureLock.</summary>
    private float[] CopyCableBufferToArray_NoLock() => _cableTestCaptureBuffer.ToArray();

    /// <summary>
    /// Attaches the cable capture listener and starts capture when it is not running yet. Samples
    /// recorded while the device was starting are dropped.
    /// </summary>
    private async Task<bool> StartCableTestCaptureAsync(CancellationToken cancellationToken = default)
    {
        ClearCableTestTempBuffers();
        _cableTestCaptureActive = true;
        _audioEngine.CaptureDataAvailable -= OnCaptureForCableTest;
        _audioEngine.CaptureDataAvailable += OnCaptureForCableTest;

        try
        {
            if (!_audioEngine.IsCapturing)
            {
                await _audioEngine.StartCaptureWithRetryAsync(cancellationToken).ConfigureAwait(true);
                _cableTestStartedCapture = true;
            }
        }
        catch (OperationCanceledException)
        {
            StopCableTestCaptureListener();
            throw;
        }
        catch (Exception ex)
        {
            StopCableTestCaptureListener();
            DiagnosticLog.CableTest($"capture_start_failed error={ex.Message}");
            return false;
        }

        ClearCableTestTempBuffers();
        DiagnosticLog.CableTest($"capture_started startedByCableTest={_cableTestStartedCapture}");
        return true;
    }

    private void StopCableTestCaptureListener()
    {
        // The flag is cleared first so callbacks already in flight stop appending.
        _cableTestCaptureActive = false;
        try
        {
            _audioEngine.CaptureDataAvailable -= OnCaptureForCableTest;
        }
        catch
        {
            // ignore
        }
    }

    private void OnCaptureForCableTest(object? sender, AudioBufferEventArgs e)
    {
        if (!_cableTestCaptureActive || e.BytesRecorded < 1)
            return;

        float[]? rented = null;
        ReadOnlySpan<float> span;
        if (e.InterleavedFloat != null && e.FloatSampleCount > 0)
        {
            span = e.InterleavedFloat.AsSpan(0, e.FloatSampleCount);
        }
        else
        {
            if (!TryConvertCaptureBlockToFloat(e, out rented, out var count) || count <= 0 || rented is null)
                return;
            span = rented.AsSpan(0, count);
        }

        try
        {
            lock (_cableTestCaptureLock)
                AppendCaptureBlockCapped_NoLock(_cableTestCaptureBuffer, span, MaxCableCaptureFloats);
        }
        finally
        {
            if (rented != null)
                ArrayPool<float>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Ends a cable session: meters and listener stop, the playback (and a capture this session
    /// started) stop, the running flag clears and the I/O gate is released. With
    /// restoreMainCaptureEngine the live monitor is resumed when it ran before the session; with
    /// selectSweepMicAfter the mic meter is put back on the sweep mic channel.
    /// </summary>
    private void RestoreAfterCableTestSession(bool restoreMainCaptureEngine = true, bool selectSweepMicAfter = false)
    {
        StopCableTestLiveMeters();
        StopCableTestCaptureListener();
        if (_cableTestStartedPlayback)
        {
            try { _audioEngine.ClearPlaybackQueue(); } catch { }
            TryStopPlaybackSafe();
            _cableTestStartedPlayback = false;
        }

        if (_cableTestStartedCapture)
        {
            TryStopCaptureSafe();
            _cableTestStartedCapture = false;
        }

        IsCableTestRunning = false;
        ReleaseCableTestIoGateIfHeld();

        if (restoreMainCaptureEngine && _cableTestHadInputMonitor)
            TryStartInputMonitorIfDesired(requireGate: true);

        if (selectSweepMicAfter)
        {
            _micDbfsEmaUi = double.NaN;
            RefreshWasapiOperatorChannelUi();
        }

        RefreshCableTestSignalMeters();
        NotifyCableTestUiChanged();
        NotifyCableTestMeasureGateChanged();
        RefreshOperatorCleanChartStatus();
        DiagnosticLog.CableTest(
            $"session_restored restoreMonitor={restoreMainCaptureEngine && _cableTestHadInputMonitor} selectSweepMic={selectSweepMicAfter}");
    }

    #endregion

    #region Run status, result and overlay

    private void SetCableTestRunningStatus()
    {
        StatusMessage = $"Cable test — {CableTestDisplayHelper.ModeLabel(SelectedCableTestMode)} — đang đo…";
        RefreshOperatorCleanChartStatus();
    }

    private void ApplyCableTestPreflightBlocked(CableTestPreflightHelper.Result preflight)
    {
        StatusMessage = preflight.Message;
        PushToast(preflight.Message);
        NotifyCableTestUiChanged();
    }

    /// <summary>
    /// The result gets its delay presentation (calibration, net delay) before it is kept as the
    /// last result and as the result of its mode, drawn on the chart and shown in the overlay.
    /// </summary>
    private void CommitCableTestResult(CableSweepTestResult result)
    {
        var enriched = EnrichCableTestResultDelay(result);
        _lastCableTestResult = enriched;
        StoreCableTestResultForMode(enriched);
        ApplyCableTestResultMeters(enriched);
        ApplyCableTestChartOverlay(enriched);
        ShowCableTestOverlay = CableTestStartGateHelper.IsOverlayVerdictEligible(enriched.Result);
        StatusMessage = string.IsNullOrWhiteSpace(enriched.SummaryMessage)
            ? CableTestDisplayHelper.FormatDoneChartStatusLine(enriched)
            : enriched.SummaryMessage;
        DiagnosticLog.CableTest($"commit result={enriched.Result} mode={enriched.Mode} overlay={ShowCableTestOverlay}");
        NotifyCableTestUiChanged();
        NotifyCableTestOverlayChanged();
        NotifyCableTestSnapshotCaptureChanged();
        RefreshOperatorCleanChartStatus();
    }

    /// <summary>A failure is committed as a Fail result of the selected mode carrying the message.</summary>
    private void ApplyCableTestFailure(string message, bool showOverlay)
    {
        var failed = CableSweepTestService.EmptyFail(SelectedCableTestMode, message) with { ResponseIsReal = false };
        _lastCableTestResult = failed;
        StoreCableTestResultForMode(failed);
        ShowCableTestOverlay = showOverlay;
        StatusMessage = "Cable test: " + message;
        DiagnosticLog.CableTest($"failure message=\"{message}\" overlay={showOverlay}");
        NotifyCableTestUiChanged();
        NotifyCableTestOverlayChanged();
        RefreshOperatorCleanChartStatus();
    }

    private void ApplyCableTestNoCaptureFailure(int capturedSamples)
    {
        DiagnosticLog.CableTest($"no_capture samples={capturedSamples} min={MinCableCaptureInterleavedSamples}");
        ApplyCableTestFailure("No input captured — check the IN routing and cable.", true);
    }

    private void ApplyCableTestTimeout() =>
        ApplyCableTestFailure("Cable test timed out.", true);

    private void ApplyCableTestCancelled()
    {
        ShowCableTestOverlay = false;
        StatusMessage = "Cable test cancelled.";
        DiagnosticLog.CableTest("cancelled");
        NotifyCableTestUiChanged();
        NotifyCableTestOverlayChanged();
    }

    /// <summary>
    /// Hides the result overlay. With commitResult the shown result is kept as its mode's result;
    /// with restoreSweepBand the cable curve leaves the chart and the main sweep traces return.
    /// </summary>
    private void HideCableTestOverlay(bool commitResult = false, bool restoreSweepBand = false)
    {
        if (commitResult && _lastCableTestResult is not null)
            StoreCableTestResultForMode(_lastCableTestResult);

        ShowCableTestOverlay = false;
        if (restoreSweepBand)
            ClearCableTestChartOverlay();

        NotifyCableTestOverlayChanged();
        NotifyCableTestUiChanged();
    }

    private void CloseCableTestOverlay()
    {
        DiagnosticLog.CableTest("ui_overlay_closed");
        HideCableTestOverlay(commitResult: true);
    }

    /// <summary>
    /// Session reset: a running test is cancelled and every result, the overlay and the chart
    /// curve are dropped. Calibrations are settings and stay.
    /// </summary>
    private void ClearCableTestSessionForReset()
    {
        _cableTestCts?.Cancel();
        _lastCableTestResult = null;
        _cableTestResultsByMode.Clear();
        ShowCableTestOverlay = false;
        ClearCableTestChartOverlay();
        RefreshCableTestSignalMeters();
        NotifyCableTestUiChanged();
        NotifyCableTestOverlayChanged();
        NotifyCableTestSnapshotCaptureChanged();
    }

    #endregion
}
