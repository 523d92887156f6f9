/*
 * Drives the cable-test features of the main view model: loopback calibration, the delay baseline
 * taken from it, the response chart overlay, and the OUT/IN signal meters. Calibration checks a
 * confirmation, the preflight and the OUT→IN diagnostic, takes the shared cable I/O gate, plays a
 * sweep while capturing, and analyzes the captured mic channel for a raw delay. It stores the
 * result per mode in _cableTestCalibrationsByMode and schedules a settings save. Chart methods
 * switch the main measured series off while cable curves exist and restore it once none remain,
 * tracked by _cableTestMainChartSeriesSuppressed. Meters come from one of four sources: a 50 ms
 * live timer during a run, a mirror of the main meters, the stored result for the selected mode,
 * or idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public sealed partial class MainViewModel
{
    internal void CaptureCableTestCalibrationToSettings(UserAppSettings settings)
    {
        // Copies the in-memory per-mode calibrations into the settings object so they can be
        // persisted.
        CableTestCalibrationStore.WriteToSettings(settings, _cableTestCalibrationsByMode);
    }

    /// <summary>
    /// Returns null when no calibration has been stored for the mode.
    /// </summary>
    private CableTestInterfaceCalibration? GetCableTestCalibration(CableTestMode mode)
        => _cableTestCalibrationsByMode.TryGetValue(mode, out var cal) ? cal : null;

    /// <summary>
    /// Uses the Xlr123 calibration as the interface baseline. It returns null when none exists or
    /// when it was taken with a different backend, output, mic or rate, as judged by the store.
    /// </summary>
    internal double? ResolveCableTestInterfaceBaselineMs(int sampleRateHz)
    {
        var cal = GetCableTestCalibration(CableTestMode.Xlr123);
        if (cal == null)
            return null;

        // If no backend name is selected, the adapter kind's name stands in, so the session is
        // compared in the same way as when calibrations are saved.
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        if (!CableTestCalibrationStore.MatchesSessionForBaselineMs(
                cal, CableTestMode.Xlr123, backend, SelectedOutputDeviceId, SelectedMicDeviceId, sampleRateHz))
        {
            // The mismatch reason is only computed for the log; a null reason is logged as
            // "unknown".
            var reason = CableTestCalibrationStore.DescribeSessionMismatch(
                cal, CableTestMode.Xlr123, backend, SelectedOutputDeviceId, SelectedMicDeviceId, sampleRateHz);
            DiagnosticLog.CableTest(
                $"dsp_baseline_mismatch reason={reason ?? "unknown"} calSr={cal.SampleRate} nowSr={sampleRateHz}");
            return null;
        }

        // Reached only after the store accepted the session. If the rates still differ, the stored
        // millisecond offset is reused as-is and the reuse is logged rather than rejected.
        if (cal.SampleRate != sampleRateHz)
        {
            DiagnosticLog.CableTest(
                $"dsp_baseline_sr_reuse calSr={cal.SampleRate} nowSr={sampleRateHz} " +
                $"baselineMs={cal.InterfaceDelayOffsetMs:F2}");
        }

        return cal.InterfaceDelayOffsetMs;
    }

    /// <summary>
    /// The CanExecute check runs again inside the method, because state may change between the
    /// button being enabled and the command running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunCableLoopbackCalibration))]
    private async Task RunCableLoopbackCalibrationAsync()
    {
        if (!CanRunCableLoopbackCalibration())
            return;

        var mode = SelectedCableTestMode;
        DiagnosticLog.CableTest($"calibration_start mode={mode}");

        // For modes that only use an interface baseline, the user must confirm with Yes that OUT
        // is wired straight to IN. Any other answer aborts before any audio starts.
        if (CableTestDspBaselineWorkflowHelper.UsesInterfaceBaselineOnly(mode))
        {
            CableTestDspBaselineWorkflowHelper.LogCalibrationWarning(directLoopbackRequired: true);
            if (MessageBox.Show(
                    "Chỉ nối OUT trực tiếp vào IN2. Không đi qua DSP. (Tuỳ chọn — để trừ latency soundcard.)",
                    "Interface baseline calibration",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;
        }

        // The checks run in order: preflight first, then the OUT→IN diagnostic flag. Each failure
        // shows a toast and returns before the running flag is set, so the finally block below
        // never runs for them.
        var preflight = CableTestPreflightHelper.Evaluate(BuildCableTestPreflightInput());
        if (!preflight.Ok)
        {
            PushToast(preflight.Message);
            return;
        }

        if (!CableLoopbackDiagnosticPassed)
        {
            PushToast("Chạy OUT→IN Test và xác nhận tone 1 kHz sạch trước khi Calibrate loopback.");
            return;
        }

        // Setting this flag switches the sidebar meters to the cable OUT/IN meters and changes the
        // calibration UI state.
        IsCableLoopbackCalibrationRunning = true;
        NotifyCableTestCalibrationUiChanged();

        try
        {
            // If the gate is not acquired or the handoff fails, these returns still pass through
            // finally. That clears the running flag, and the gate is released only if it is
            // actually held.
            if (!await TryAcquireCableTestIoGateAsync().ConfigureAwait(true))
                return;

            if (!await PrepareAudioHandoffForCableTestAsync().ConfigureAwait(true))
                return;

            // Returns NaN when capture fails to start or too few samples were captured. That case,
            // like any other non-finite delay, ends here with a toast and nothing is stored.
            var offsetMs = await MeasureDirectLoopbackDelayMsAsync().ConfigureAwait(true);
            if (!double.IsFinite(offsetMs))
            {
                PushToast("Loopback calibration failed — no valid delay.");
                return;
            }

            // Falls back to 48000 Hz when the engine reports no capture format. The saved
            // calibration records this rate, which later baseline lookups compare against.
            var captureSr = _audioEngine.CaptureWaveFormat?.SampleRate ?? 48000;
            // Passive cable modes save under their own mode. Every other mode, such as a DSP path,
            // saves under Xlr123, because that slot is the shared interface baseline.
            var calibrationMode = CableTestDelayCalibrationHelper.IsPassiveCableMode(mode)
                ? mode
                : CableTestMode.Xlr123;

            var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
            var cal = CableTestCalibrationStore.CreateFromPlan(
                calibrationMode,
                offsetMs,
                captureSr,
                backend,
                SelectedOutputDeviceId,
                SelectedMicDeviceId);
            // Overwrites any earlier calibration for the same mode. The save is only scheduled
            // here, so persistence happens later.
            _cableTestCalibrationsByMode[calibrationMode] = cal;
            SchedulePersistUserAppSettings();

            DiagnosticLog.CableTest(
                $"calibration_saved mode={calibrationMode} requestedMode={mode} offsetMs={offsetMs:F4} sr={captureSr} backend={cal.Backend}");

            // The toast text depends on whether the calibration was stored under the requested
            // mode or redirected to the interface baseline.
            PushToast(calibrationMode == mode
                ? $"{CableTestDisplayHelper.ModeRefLabel(mode)} loopback saved — {CableTestDisplayHelper.FormatElectricalDelay(offsetMs)} interface offset."
                : $"Interface baseline saved — {CableTestDisplayHelper.FormatElectricalDelay(offsetMs)} (direct OUT→IN for DSP delay).");

            if (calibrationMode == CableTestMode.Xlr123)
                CableTestDspBaselineWorkflowHelper.LogBaselineLoaded(offsetMs);

            // A result already on screen is enriched again so that its displayed delay reflects
            // the new calibration without a re-run.
            if (_lastCableTestResult != null)
            {
                _lastCableTestResult = EnrichCableTestResultDelay(_lastCableTestResult);
                NotifyCableTestUiChanged();
                NotifyCableTestOverlayChanged();
                RefreshOperatorCleanChartStatus();
            }
        }
        catch (Exception ex)
        {
            PushToast($"Loopback calibration failed: {ShortError(ex)}");
            DiagnosticLog.CableTest($"calibration_error {ex.Message}");
        }
        finally
        {
            IsCableLoopbackCalibrationRunning = false;
            NotifyCableTestCalibrationUiChanged();
            ReleaseCableTestIoGateIfHeld();
        }
    }

    /// <summary>
    /// Measures the raw loopback delay using the Xlr123 plan whatever mode is selected. It prepares
    /// the sweep, starts capture then playback, waits, extracts the mic channel, restores the audio
    /// engine and runs the analysis off the UI thread.
    /// </summary>
    private async Task<double> MeasureDirectLoopbackDelayMsAsync()
    {
        var plan = CableSweepTestService.ResolvePlan(CableTestMode.Xlr123);
        const CableTestMode measureMode = CableTestMode.Xlr123;

        // Both formats must exist before any state changes. Throwing here is caught by the
        // calibration command and shown as a toast.
        var wf = _audioEngine.PlaybackWaveFormat ?? throw new InvalidOperationException("No playback format.");
        var capWf = _audioEngine.CaptureWaveFormat ?? throw new InvalidOperationException("No capture format.");

        var playback = PrepareCableTestSweepPlayback(plan);
        var samples = playback.PlaybackInterleaved;
        var referenceMono = playback.ReferenceMono;

        // Resets the shared session flags before starting. The restore step reads them to decide
        // whether capture, playback and the input monitor need undoing.
        ClearCableTestTempBuffers();
        _cableTestHadInputMonitor = _inputMonitorActive;
        _cableTestStartedCapture = false;
        _cableTestStartedPlayback = false;

        // Capture starts before playback is queued so that the beginning of the sweep is recorded.
        if (!await StartCableTestCaptureAsync().ConfigureAwait(true))
            return double.NaN;

        var playBytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(
            samples,
            wf,
            out _);
        _audioEngine.EnqueuePlayback(playBytes);
        await TryStartPlaybackForMeasureAsync().ConfigureAwait(true);
        _cableTestStartedPlayback = true;

        // Waits the whole sweep plus 0.65 s. For a 3 s plan that is 3.65 s, so capture continues
        // briefly after playback ends.
        await Task.Delay(TimeSpan.FromSeconds(plan.DurationSeconds + 0.65)).ConfigureAwait(true);

        float[] all;
        // The capture buffer is filled by the audio path, so it is copied under the same lock that
        // writers use.
        lock (_cableTestCaptureLock)
            all = CopyCableBufferToArray_NoLock();

        // A reported channel count below 1 is treated as mono so the channel extraction and the
        // size check never divide by zero.
        var cap = capWf.Channels;
        if (cap < 1)
            cap = 1;
        var micCh = playback.MicCaptureChannelIndex;
        var capturedMono = InterleavedAudioDownmix.ExtractChannel(all, cap, micCh);

        // The engine is restored before the size check and the analysis, so an early NaN return
        // still leaves the main capture running again.
        RestoreAfterCableTestSession(restoreMainCaptureEngine: true);

        // The minimum is given in interleaved samples and is divided by the channel count. With 2
        // channels, the mono capture needs half that many samples.
        if (capturedMono.Length < MinCableCaptureInterleavedSamples / cap)
            return double.NaN;

        var result = await Task.Run(() => CableSweepTestService.Analyze(
            measureMode,
            referenceMono,
            capturedMono,
            capWf.SampleRate,
            plan)).ConfigureAwait(true);

        // Only the raw delay is returned; no calibration offset is applied to it here.
        return result.RawDelayMs;
    }

    /// <summary>
    /// Rebuilds the result's delay presentation. ExternalDsp gets no per-mode calibration but, like
    /// every mode, still receives the Xlr123 baseline as the last argument.
    /// </summary>
    private CableSweepTestResult EnrichCableTestResultDelay(CableSweepTestResult result)
    {
        var cal = result.Mode == CableTestMode.ExternalDsp ? null : GetCableTestCalibration(result.Mode);
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        return CableTestDelayCalibrationHelper.EnrichDelayPresentation(
            result,
            cal,
            backend,
            SelectedOutputDeviceId,
            SelectedMicDeviceId,
            GetCableTestCalibration(CableTestMode.Xlr123));
    }

    /// <summary>
    /// Raises change notifications for every calibration-related binding. It is called when the
    /// flag is set and again in finally, so the UI never stays in the running state.
    /// </summary>
    private void NotifyCableTestCalibrationUiChanged()
    {
        OnPropertyChanged(nameof(HasCableTestInterfaceCalibration));
        OnPropertyChanged(nameof(CableTestCalibrationStatusLine));
        OnPropertyChanged(nameof(CableTestCalibrateButtonText));
        OnPropertyChanged(nameof(CableTestCalibrateButtonToolTip));
        OnPropertyChanged(nameof(ShowCableTestDspBaselineGuide));
        OnPropertyChanged(nameof(CableTestDspBaselineGuideText));
        OnPropertyChanged(nameof(IsCableLoopbackCalibrationRunning));
        OnPropertyChanged(nameof(CableLoopbackCalibrationGateNote));
        OnPropertyChanged(nameof(CableTestCalibrateButtonToolTip));
        // Refreshes the cable commands' CanExecute (calibration, OUT→IN test, Start and Stop share
        // the cable I/O) along with the bound text and flags.
        NotifyCableTestStartGateChanged();
        NotifyOperatorSidebarCableMeterBindings();
    }

    /// <summary>
    /// Does nothing when the result has no magnitude points, so an empty result leaves the current
    /// chart unchanged.
    /// </summary>
    private void ApplyCableTestChartOverlay(CableSweepTestResult result)
    {
        if (result.ResponseFrequencyHz == null || result.ResponseFrequencyHz.Length == 0
            || result.ResponseMagnitudeDb == null || result.ResponseMagnitudeDb.Length == 0)
            return;

        // The main measured series is hidden first, then the cable curves are drawn, and snapshot
        // overlays are reapplied last.
        SuppressMainChartForCableTest();
        CableTestChartOverlayHelper.Apply(
            AnalysisPlot,
            AnalysisPhasePlot,
            result.ResponseFrequencyHz,
            result.ResponseMagnitudeDb,
            phaseFreqHz: result.ResponseFrequencyHz,
            phaseDegrees: result.ResponsePhaseDeg is { Length: > 0 } ? result.ResponsePhaseDeg : null,
            showRawDebug: CableTestShowRawDebugResponse,
            rawMagnitudeFreqHz: result.RawResponseFrequencyHz,
            rawMagnitudeDb: result.RawResponseMagnitudeDb,
            rawPhaseFreqHz: result.RawResponseFrequencyHz,
            rawPhaseDegrees: result.RawResponsePhaseDeg is { Length: > 0 } ? result.RawResponsePhaseDeg : null);
        DiagnosticLog.CableTest(
            $"chart_uses_result_response points={result.ResponseFrequencyHz.Length} rawDebug={CableTestShowRawDebugResponse}");
        DiagnosticLog.CableTest($"chart_view mode={result.Mode}");
        ReapplyAllMeasurementSnapshotOverlays();
    }

    /// <summary>
    /// Removes only the live cable curves; saved measurement snapshots stay on the chart.
    /// </summary>
    internal void ClearCableTestLiveChartOverlay()
    {
        CableTestChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
        DiagnosticLog.CableTest("chart_live_overlay_cleared snapshots_kept=true");
    }

    private void ClearCableTestChartOverlay()
    {
        ClearCableTestLiveChartOverlay();
        TryRestoreMainChartAfterCableTest();
    }

    internal void SuppressMainChartForCableTest()
    {
        CableTestChartDisplayHelper.SuppressMainMeasurementSeries(AnalysisPlot, AnalysisPhasePlot);
        _cableTestMainChartSeriesSuppressed = true;
        DiagnosticLog.CableTest("chart_suppress_main_measured=true");
    }

    /// <summary>
    /// Restores the main measured series only if this code hid it. It stays hidden while any cable
    /// comparison content exists, and the flag then stays set so a later call can restore it.
    /// </summary>
    internal void TryRestoreMainChartAfterCableTest()
    {
        if (!_cableTestMainChartSeriesSuppressed)
            return;
        if (HasCableCompareChartContent())
            return;
        // The magnitude series is only redrawn when a valid sweep exists; the phase display is
        // refreshed in either case.
        if (AnalysisPlot != null && LastSweepValid)
            ApplySweepMagnitudeSeriesToChart(adjustDbAxis: false);
        RefreshSweepPhaseDisplay();
        _cableTestMainChartSeriesSuppressed = false;
        DiagnosticLog.CableTest("chart_restore_main_measured=true");
    }

    /// <summary>
    /// Cable content counts as present if the last result or the selected mode's stored result has
    /// response points, or any snapshot's mode starts with "Cable ·" (ordinal match).
    /// </summary>
    private bool HasCableCompareChartContent()
    {
        var result = _lastCableTestResult;
        if (result?.ResponseFrequencyHz is { Length: > 0 })
            return true;

        result = GetCableTestResultForSelectedMode();
        if (result?.ResponseFrequencyHz is { Length: > 0 })
            return true;

        return MeasurementSnapshots.Any(x =>
            x.Payload.MeasurementMode.StartsWith("Cable ·", StringComparison.Ordinal));
    }

    /// <summary>
    /// When a snapshot replaces the live overlay, the main series stays hidden and snapshots are
    /// redrawn, so the chart keeps showing the cable curves.
    /// </summary>
    internal void FinalizeCableTestSnapshotCapture()
    {
        ClearCableTestLiveChartOverlay();
        SuppressMainChartForCableTest();
        ReapplyAllMeasurementSnapshotOverlays();
        DiagnosticLog.CableTest("snapshot_live_overlay_handoff wysiwyg=true");
    }

    public bool CableTestShowRawDebugResponse
    {
        get => _cableTestShowRawDebugResponse;
        set
        {
            // Changing the raw-debug option redraws the overlay from the last result right away.
            if (SetProperty(ref _cableTestShowRawDebugResponse, value))
            {
                OnPropertyChanged(nameof(CableTestResponseDisplayNote));
                if (_lastCableTestResult != null)
                    ApplyCableTestChartOverlay(_lastCableTestResult);
            }
        }
    }

    public bool CableTestResponseSmoothEnabled
    {
        get => _cableTestResponseSmoothEnabled;
        set
        {
            // Changing smoothing here only updates the note text; the chart is not redrawn by this
            // setter.
            if (SetProperty(ref _cableTestResponseSmoothEnabled, value))
                OnPropertyChanged(nameof(CableTestResponseDisplayNote));
        }
    }

    public string CableTestResponseDisplayNote
    {
        get
        {
            // With raw debug on, the note ignores the smoothing option.
            if (!CableTestShowRawDebugResponse)
                return CableTestResponseSmoothEnabled
                    ? "Response: Transfer + 1/6 Oct smooth"
                    : "Response: Transfer (Wiener deconv)";
            return "Response: Transfer + Raw Debug overlay";
        }
    }

    public double CableOutMeterNormalized { get; private set; }

    public double CableInMeterNormalized { get; private set; }

    public OperatorSmartMeterVisualKind CableOutSmartMeterVisualKind { get; private set; }

    public OperatorSmartMeterVisualKind CableInSmartMeterVisualKind { get; private set; }

    public bool CableOutLivePeakClip { get; private set; }

    public bool CableInLivePeakClip { get; private set; }

    /// <summary>
    /// While a cable test or calibration runs, every sidebar meter binding below switches from the
    /// main REF/MIC meters to the cable OUT/IN meters.
    /// </summary>
    public bool OperatorSidebarUsesCableTestMeters
        => IsCableTestRunning || IsCableLoopbackCalibrationRunning;

    public string OperatorSidebarRefMeterLabel
        => OperatorSidebarUsesCableTestMeters ? "OUT" : "REF";

    public string OperatorSidebarMicMeterLabel
        => OperatorSidebarUsesCableTestMeters ? "IN" : "MIC";

    public double OperatorSidebarRefMeterNormalized
        => OperatorSidebarUsesCableTestMeters ? CableOutMeterNormalized : RefMeterNormalized;

    public double OperatorSidebarMicMeterNormalized
        => OperatorSidebarUsesCableTestMeters ? CableInMeterNormalized : MicMeterNormalized;

    /// <summary>
    /// In cable mode the dB text is blank. Otherwise an internal reference shows "INT" instead of a
    /// level.
    /// </summary>
    public string OperatorSidebarRefDbText
        => OperatorSidebarUsesCableTestMeters ? string.Empty :
            (RefMeterIsInternal ? "INT" : RefLevelDbText);

    public string OperatorSidebarMicDbText
        => OperatorSidebarUsesCableTestMeters ? string.Empty : MicLevelDbText;

    public bool OperatorSidebarRefMeterClip
        => OperatorSidebarUsesCableTestMeters ? CableOutLivePeakClip : RefLivePeakClip;

    public bool OperatorSidebarMicMeterClip
        => OperatorSidebarUsesCableTestMeters ? CableInLivePeakClip : MicLivePeakClip;

    /// <summary>
    /// Dimming applies only to the main meters; the cable meters are never dimmed.
    /// </summary>
    public bool OperatorSidebarRefMeterDim
        => !OperatorSidebarUsesCableTestMeters && RefLiveMeterDim;

    public bool OperatorSidebarMicMeterDim
        => !OperatorSidebarUsesCableTestMeters && MicLiveMeterDim;

    private CableSweepTestResult? GetCableTestResultForSelectedMode()
        => _cableTestResultsByMode.TryGetValue(SelectedCableTestMode, out var r) ? r : null;

    /// <summary>
    /// Keeps one result per mode, and a newer result for the same mode replaces the older one.
    /// </summary>
    private void StoreCableTestResultForMode(CableSweepTestResult result)
    {
        _cableTestResultsByMode[result.Mode] = result;
    }

    /// <summary>
    /// Any earlier timer is stopped first, so repeated starts never leave two timers raising ticks.
    /// The channel count is clamped to at least 1.
    /// </summary>
    internal void StartCableTestLiveMeters(CableTestMode mode, double planLevelDbFs, int captureChannels, int micChannel)
    {
        StopCableTestLiveMeters();
        _cableTestLiveStartUtc = DateTime.UtcNow;
        _cableTestLivePlanLevelDbFs = planLevelDbFs;
        _cableTestLiveCaptureChannels = Math.Max(1, captureChannels);
        _cableTestLiveMicChannel = micChannel;
        _cableTestLiveLogCounter = 0;
        ApplyCableTestTestingMeters();
        DiagnosticLog.CableTest($"live_meters start mode={mode}");

        // A DispatcherTimer ticks on the UI thread, so the meter properties can be set directly.
        // At 50 ms the meters update 20 times a second.
        _cableTestLiveMeterTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _cableTestLiveMeterTimer.Tick += CableTestLiveMeterTimer_Tick;
        _cableTestLiveMeterTimer.Start();
    }

    /// <summary>
    /// Safe to call when no timer exists. The handler is detached so a stopped timer no longer
    /// refers back to this view model.
    /// </summary>
    internal void StopCableTestLiveMeters()
    {
        if (_cableTestLiveMeterTimer == null)
            return;
        _cableTestLiveMeterTimer.Stop();
        _cableTestLiveMeterTimer.Tick -= CableTestLiveMeterTimer_Tick;
        _cableTestLiveMeterTimer = null;
    }

    private void CableTestLiveMeterTimer_Tick(object? sender, EventArgs e)
    {
        PumpCableTestLiveMeters();
    }

    private void PumpCableTestLiveMeters()
    {
        // The timer keeps ticking after a run ends, but these ticks do nothing until another run
        // starts.
        if (!IsCableTestRunning)
            return;

        var elapsedMs = (DateTime.UtcNow - _cableTestLiveStartUtc).TotalMilliseconds;
        float[] all;
        lock (_cableTestCaptureLock)
            all = CopyCableBufferToArray_NoLock();

        // A missing reference signal is passed as an empty array. Whether playback has started is
        // passed in so the evaluation can take it into account.
        var snap = CableTestLiveMeterHelper.Evaluate(
            _cableTestReferenceMono ?? Array.Empty<float>(),
            all,
            _cableTestLiveCaptureChannels,
            _cableTestLiveMicChannel,
            elapsedMs,
            _cableTestLivePlanLevelDbFs,
            _cableTestStartedPlayback);

        ApplyLiveMeterSnapshot(snap);
        // Logs on every tenth tick, which is about every 500 ms at the 50 ms interval.
        if (++_cableTestLiveLogCounter % 10 == 0)
        {
            CableTestLiveMeterHelper.LogLiveMeter(snap.OutStatus, snap.InStatus, snap);
        }
    }

    private void ApplyLiveMeterSnapshot(CableTestLiveMeterHelper.Snapshot snap)
    {
        var outDisplay = CableTestSignalMeterHelper.ToSmartMeterDisplay(snap.OutStatus);
        var inDisplay = CableTestSignalMeterHelper.ToSmartMeterDisplay(snap.InStatus);

        CableOutMeterNormalized = CableTestSignalMeterHelper.NormalizeMeter(snap.OutRmsDbFs);
        CableInMeterNormalized = CableTestSignalMeterHelper.NormalizeMeter(snap.InRmsDbFs);
        // While a channel is still testing and has no finite RMS yet, the meter is held at a fixed
        // 0.15 instead of the normalized value.
        if (snap.OutStatus == CableTestSignalChannelStatus.Testing && !double.IsFinite(snap.OutRmsDbFs))
            CableOutMeterNormalized = 0.15;
        if (snap.InStatus == CableTestSignalChannelStatus.Testing && !double.IsFinite(snap.InRmsDbFs))
            CableInMeterNormalized = 0.15;

        CableOutSmartStatusText = outDisplay.StatusText;
        CableInSmartStatusText = inDisplay.StatusText;
        CableOutSmartMeterVisualKind = outDisplay.VisualKind;
        CableInSmartMeterVisualKind = inDisplay.VisualKind;
        CableOutLivePeakClip = snap.OutStatus == CableTestSignalChannelStatus.Clipping;
        CableInLivePeakClip = snap.InStatus == CableTestSignalChannelStatus.Clipping;
        NotifyCableTestSignalMeterChanged();
    }

    /// <summary>
    /// Chooses the meter source in priority order. A running test keeps its live meters; otherwise
    /// the main meters are mirrored when that applies, then the selected mode's stored result is
    /// shown, and idle meters are the last choice.
    /// </summary>
    private void RefreshCableTestSignalMeters()
    {
        if (IsCableTestRunning)
            return;

        if (ShouldMirrorMainMetersToCableTest())
        {
            EnsureInputMonitorForCableTestPreflightIfNeeded();
            MirrorMainMetersToCableTestIfNeeded();
            return;
        }

        var result = GetCableTestResultForSelectedMode();
        if (result == null)
        {
            ApplyCableTestIdleMeters();
            return;
        }

        ApplyCableTestResultMeters(result);
    }

    /// <summary>
    /// Sets both meters to the testing state at a fixed 0.15 and clears clipping, so the meters are
    /// not blank before the first tick.
    /// </summary>
    private void ApplyCableTestTestingMeters()
    {
        var display = CableTestSignalMeterHelper.ToSmartMeterDisplay(CableTestSignalChannelStatus.Testing);
        CableOutMeterNormalized = 0.15;
        CableInMeterNormalized = 0.15;
        CableOutSmartStatusText = display.StatusText;
        CableInSmartStatusText = display.StatusText;
        CableOutSmartMeterVisualKind = display.VisualKind;
        CableInSmartMeterVisualKind = display.VisualKind;
        CableOutLivePeakClip = false;
        CableInLivePeakClip = false;
        NotifyCableTestSignalMeterChanged();
    }

    private void ApplyCableTestIdleMeters()
    {
        CableOutMeterNormalized = 0;
        CableInMeterNormalized = 0;
        CableOutSmartStatusText = "Idle";
        CableInSmartStatusText = "Idle";
        CableOutSmartMeterVisualKind = OperatorSmartMeterVisualKind.Idle;
        CableInSmartMeterVisualKind = OperatorSmartMeterVisualKind.Idle;
        CableOutLivePeakClip = false;
        CableInLivePeakClip = false;
        NotifyCableTestSignalMeterChanged();
    }

    /// <summary>
    /// Shows the levels and statuses saved with a finished result, so switching modes shows that
    /// mode's last outcome.
    /// </summary>
    private void ApplyCableTestResultMeters(CableSweepTestResult result)
    {
        var outDisplay = CableTestSignalMeterHelper.ToSmartMeterDisplay(result.OutSignalStatus);
        var inDisplay = CableTestSignalMeterHelper.ToSmartMeterDisplay(result.InSignalStatus);

        CableOutMeterNormalized = CableTestSignalMeterHelper.NormalizeMeter(result.OutRmsDbFs);
        CableInMeterNormalized = CableTestSignalMeterHelper.NormalizeMeter(result.InRmsDbFs);
        CableOutSmartStatusText = outDisplay.StatusText;
        CableInSmartStatusText = inDisplay.StatusText;
        CableOutSmartMeterVisualKind = outDisplay.VisualKind;
        CableInSmartMeterVisualKind = inDisplay.VisualKind;
        CableOutLivePeakClip = result.OutSignalStatus == CableTestSignalChannelStatus.Clipping;
        CableInLivePeakClip = result.InSignalStatus == CableTestSignalChannelStatus.Clipping;
        NotifyCableTestSignalMeterChanged();
    }

    internal bool ShouldMirrorMainMetersToCableTest()
        => CableTestPreflightMeterHelper.ShouldMirrorMainMeters(
            ShowCableTestPanel,
            IsOperatorMode,
            IsCableTestRunning,
            IsCableLoopbackCalibrationRunning);

    /// <summary>
    /// Schedules the input monitor only while mirroring applies, the monitor is off, no measurement
    /// runs and a mic is selected.
    /// </summary>
    internal void EnsureInputMonitorForCableTestPreflightIfNeeded()
    {
        if (!ShouldMirrorMainMetersToCableTest()
            || _inputMonitorActive
            || IsMeasuring
            || SelectedMic == null)
        {
            return;
        }

        ScheduleTryStartInputMonitorAsync();
    }

    internal void MirrorMainMetersToCableTestIfNeeded()
    {
        if (!ShouldMirrorMainMetersToCableTest())
            return;

        var refDisplay = OperatorAutoPanelUiHelper.ResolveRefSmartMeterDisplay(
            RefMeterIsInternal,
            RefLiveBand,
            IsLiveMeterIdleAfterSweep,
            OperatorRoutingStatusKind);
        var micDisplay = OperatorAutoPanelUiHelper.ResolveMicSmartMeterDisplay(
            MicLiveBand,
            IsLiveMeterIdleAfterSweep);

        // An internal reference has no measured level, so the OUT meter shows a fixed 0.14 in that
        // case.
        CableOutMeterNormalized = RefMeterIsInternal ? 0.14 : RefMeterNormalized;
        CableInMeterNormalized = MicMeterNormalized;
        CableOutSmartStatusText = refDisplay.StatusText;
        CableInSmartStatusText = micDisplay.StatusText;
        CableOutSmartMeterVisualKind = refDisplay.VisualKind;
        CableInSmartMeterVisualKind = micDisplay.VisualKind;
        CableOutLivePeakClip = RefLivePeakClip;
        CableInLivePeakClip = MicLivePeakClip;
        NotifyCableTestSignalMeterChanged();
    }

    /// <summary>
    /// The sidebar bindings are notified too, because they read these same cable meter properties
    /// while a test or calibration runs.
    /// </summary>
    private void NotifyCableTestSignalMeterChanged()
    {
        OnPropertyChanged(nameof(CableOutMeterNormalized));
        OnPropertyChanged(nameof(CableInMeterNormalized));
        OnPropertyChanged(nameof(CableOutSmartStatusText));
        OnPropertyChanged(nameof(CableInSmartStatusText));
        OnPropertyChanged(nameof(CableOutSmartMeterVisualKind));
        OnPropertyChanged(nameof(CableInSmartMeterVisualKind));
        OnPropertyChanged(nameof(CableOutLivePeakClip));
        OnPropertyChanged(nameof(CableInLivePeakClip));
        NotifyOperatorSidebarCableMeterBindings();
    }
}
