/*
 * Tracks readiness of the I/O test center's MIC, OUT and REF channel probes and the quality
 * verdict of the last sweep measurement. It also handles vertical panning of the phase chart, the
 * Main MIC raw test, and live meter state read from the live mic monitor. The probe setters write
 * the state fields and raise UI notifications only when something actually changed. MIC readiness
 * combines the stored probe result with the beta I/O check status. The last-measurement quality
 * moves from Measuring to an evaluated or precomputed snapshot, or is cleared, and each step
 * reformats the compact line and refreshes the Suggest EQ gating. Timing helpers use monotonic
 * tick counts read and written through Volatile, with -1 meaning unset.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services;
using MineLix.Services.Diagnostics;
using MineLix.Services.Audio;
using MineLix.Services.Delay;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Models.AutoEq;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Copies every field of the evaluation into the MIC readiness fields and raises no change
    /// notification. As a result, the MIC branches of MarkCurrentProbeTimeout and
    /// MarkCurrentProbeFail update state without calling NotifyIoTestCenterChannelProbeUi.
    /// </summary>
    private void ApplyMicReadiness(
        IoMicReadinessHelper.Evaluation evaluation,
        IoTestCenterChannelProbeState probeState,
        string probeStatus)
    {
        _lastMicTestStatus = evaluation.LastMicTestStatus;
        _micUsableForMeasurement = evaluation.MicUsableForMeasurement;
        _micIsHardFail = evaluation.MicIsHardFail;
        // A null message is stored as empty, and ResolveIoMicReadiness maps an empty or whitespace
        // message back to null.
        _micReadinessMessageVi = evaluation.MessageVi ?? string.Empty;
        _micProbeState = probeState;
        _micProbeStatusText = probeStatus;
        // The OK flag depends only on the status string being exactly "PASS", not on the probe
        // state passed in.
        _micProbeOk = evaluation.LastMicTestStatus == "PASS";
    }

    /// <summary>
    /// Resolves MIC readiness in priority order: a stored probe result first, then the beta I/O
    /// check status, then an evaluation of the untested probe.
    /// </summary>
    internal IoMicReadinessHelper.Evaluation ResolveIoMicReadiness()
    {
        // Any recorded probe state, or any status other than the exact "NotTested" sentinel, makes
        // the stored fields authoritative. The LED value is not stored, so it is recomputed here
        // from the probe state and text.
        if (_micProbeState != IoTestCenterChannelProbeState.NotTested
            || !string.Equals(_lastMicTestStatus, "NotTested", StringComparison.Ordinal))
        {
            return new IoMicReadinessHelper.Evaluation(
                _lastMicTestStatus,
                _micUsableForMeasurement,
                _micIsHardFail,
                IoMicReadinessHelper.EvaluateProbeOutcome(_micProbeState, _micProbeStatusText).MicLed,
                string.IsNullOrWhiteSpace(_micReadinessMessageVi) ? null : _micReadinessMessageVi);
        }

        // Only reached when no probe has run and the status is still "NotTested".
        if (_betaIoCheckMicDisplayStatus != AutoEqSignalChannelStatus.NotTested)
        {
            return IoMicReadinessHelper.EvaluateChannelStatus(_betaIoCheckMicDisplayStatus);
        }

        // The probe state is NotTested here, so this yields the default untested outcome.
        return IoMicReadinessHelper.EvaluateProbeOutcome(_micProbeState, _micProbeStatusText);
    }

    /// <summary>
    /// Copies the beta check verdict into the MIC readiness fields, but only when that check has a
    /// result and no probe has run, so a real probe result always wins. The probe state stays
    /// NotTested. Because the status string changes, later ResolveIoMicReadiness calls take the
    /// stored-fields branch. _micProbeOk is left untouched and no notification is raised.
    /// </summary>
    internal void SyncMicReadinessFromBetaCheck()
    {
        if (_betaIoCheckMicDisplayStatus == AutoEqSignalChannelStatus.NotTested)
        {
            return;
        }

        if (_micProbeState != IoTestCenterChannelProbeState.NotTested)
        {
            return;
        }

        var evaluation = IoMicReadinessHelper.EvaluateChannelStatus(_betaIoCheckMicDisplayStatus);
        _lastMicTestStatus = evaluation.LastMicTestStatus;
        _micUsableForMeasurement = evaluation.MicUsableForMeasurement;
        _micIsHardFail = evaluation.MicIsHardFail;
        _micReadinessMessageVi = evaluation.MessageVi ?? string.Empty;
    }

    private void SetMicProbeState(IoTestCenterChannelProbeState state, string statusText)
    {
        var evaluation = IoMicReadinessHelper.EvaluateProbeOutcome(state, statusText);
        // Compared before ApplyMicReadiness overwrites the fields. A repeated identical state,
        // text and derived status raises no UI notification.
        var stateChanged = _micProbeState != state
            || !string.Equals(_micProbeStatusText, statusText, StringComparison.Ordinal)
            || _lastMicTestStatus != evaluation.LastMicTestStatus;
        ApplyMicReadiness(evaluation, state, statusText);
        if (stateChanged)
        {
            NotifyIoTestCenterChannelProbeUi();
        }
    }

    /// <summary>
    /// OUT probes store only the state, the text and an OK flag that is true just for the Ok state;
    /// the UI is notified only on a change.
    /// </summary>
    private void SetOutProbeState(IoTestCenterChannelProbeState state, string statusText)
    {
        var stateChanged = _outProbeState != state || !string.Equals(_outProbeStatusText, statusText, StringComparison.Ordinal);
        _outProbeState = state;
        _outProbeStatusText = statusText;
        _outProbeOk = state == IoTestCenterChannelProbeState.Ok;
        if (stateChanged)
        {
            NotifyIoTestCenterChannelProbeUi();
        }
    }

    /// <summary>
    /// Same as the OUT setter, applied to the REF probe fields.
    /// </summary>
    private void SetRefProbeState(IoTestCenterChannelProbeState state, string statusText)
    {
        var stateChanged = _refProbeState != state || !string.Equals(_refProbeStatusText, statusText, StringComparison.Ordinal);
        _refProbeState = state;
        _refProbeStatusText = statusText;
        _refProbeOk = state == IoTestCenterChannelProbeState.Ok;
        if (stateChanged)
        {
            NotifyIoTestCenterChannelProbeUi();
        }
    }

    /// <summary>
    /// Dispatches on the exact log prefix string, so an unrecognised prefix changes nothing and
    /// shows no toast. MIC readiness is evaluated from the failure text "Timeout".
    /// </summary>
    private void MarkCurrentProbeTimeout(string logPrefix)
    {
        switch (logPrefix)
        {
            case "MIC-TEST":
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Timeout"),
                    IoTestCenterChannelProbeState.Timeout,
                    "Timeout");
                PushToast("Test MIC timeout.");
                break;
            case "OUT-TEST":
                SetOutProbeState(IoTestCenterChannelProbeState.Timeout, "Timeout");
                PushToast("Test OUT timeout.");
                break;
            case "REF-TEST":
                SetRefProbeState(IoTestCenterChannelProbeState.Timeout, "Timeout");
                PushToast("Test REF timeout.");
                break;
        }
    }

    /// <summary>
    /// Same dispatch as the timeout handler, but it stores the failure message as the status text
    /// and shows no toast.
    /// </summary>
    private void MarkCurrentProbeFail(string logPrefix, string message)
    {
        switch (logPrefix)
        {
            case "MIC-TEST":
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText(message),
                    IoTestCenterChannelProbeState.Fail,
                    message);
                break;
            case "OUT-TEST":
                SetOutProbeState(IoTestCenterChannelProbeState.Fail, message);
                break;
            case "REF-TEST":
                SetRefProbeState(IoTestCenterChannelProbeState.Fail, message);
                break;
        }
    }

    /// <summary>
    /// Raises change notifications for the three busy flags and the current test name, then fires
    /// IoTestCenterStatusChanged if it has subscribers.
    /// </summary>
    private void NotifyIoTestCenterChannelProbeUi()
    {
        OnPropertyChanged(nameof(IsMicTestBusy));
        OnPropertyChanged(nameof(IsOutTestBusy));
        OnPropertyChanged(nameof(IsRefTestBusy));
        OnPropertyChanged(nameof(CurrentIoTestName));
        IoTestCenterStatusChanged?.Invoke();
    }

    /// <summary>
    /// Returns all three probes to NotTested with empty texts and false OK flags after a routing
    /// change. The beta check MIC status is not reset here, so ResolveIoMicReadiness can fall back
    /// to it afterwards.
    /// </summary>
    internal void ResetIoTestCenterChannelProbesOnRoutingChange()
    {
        _micProbeState = IoTestCenterChannelProbeState.NotTested;
        _outProbeState = IoTestCenterChannelProbeState.NotTested;
        _refProbeState = IoTestCenterChannelProbeState.NotTested;
        _micProbeStatusText = string.Empty;
        _outProbeStatusText = string.Empty;
        _refProbeStatusText = string.Empty;
        _micProbeOk = false;
        _outProbeOk = false;
        _refProbeOk = false;
        // Must be the exact "NotTested" sentinel that ResolveIoMicReadiness compares ordinally.
        _lastMicTestStatus = "NotTested";
        _micUsableForMeasurement = false;
        _micIsHardFail = false;
        _micReadinessMessageVi = string.Empty;
        RefreshIoTestCenterStatus();
    }

    internal MineLix.Models.LastMeasurementQualitySnapshot LastMeasurementQualitySnapshot => _lastMeasurementQualitySnapshot;

    internal MineLix.Models.SweepPostAnalysisQualitySnapshot? LastSweepPostAnalysisQuality =>
        _lastSweepPostAnalysisQuality;

    internal bool LastMeasurementAllowsSuggestEq => _lastMeasurementQualitySnapshot.AllowSuggestEq;

    internal bool LastMeasurementAllowsComplete => _lastMeasurementQualitySnapshot.AllowMeasurementComplete;

    /// <summary>
    /// Starts a new measurement by resetting the sweep user-error and REF path warning sessions and
    /// showing the Measuring snapshot. Suggest EQ is not re-gated here, but its blocking rule
    /// already excludes the measuring period.
    /// </summary>
    internal void MarkLastMeasurementQualityMeasuring()
    {
        ResetSweepUserErrorSession();
        ResetRefPathWarningSession();
        _lastMeasurementQualitySnapshot = MineLix.Models.LastMeasurementQualitySnapshot.Measuring;
        LastMeasurementQualityLine = LastMeasurementQualityDisplayHelper.FormatLastQualityCompactLine(_lastMeasurementQualitySnapshot);
        OnPropertyChanged(nameof(LastMeasurementQualitySnapshot));
        RefreshOperatorAutoPanelUi();
    }

    /// <summary>
    /// Drops both the last quality snapshot and the post-analysis snapshot. The compact line is set
    /// to empty rather than formatted from None.
    /// </summary>
    internal void ClearLastMeasurementQuality()
    {
        _lastMeasurementQualitySnapshot = MineLix.Models.LastMeasurementQualitySnapshot.None;
        _lastSweepPostAnalysisQuality = null;
        LastMeasurementQualityLine = string.Empty;
        RefreshSuggestEqBlockedByLastMeasurementQuality();
        OnPropertyChanged(nameof(LastMeasurementQualitySnapshot));
        OnPropertyChanged(nameof(LastSweepPostAnalysisQuality));
    }

    /// <summary>
    /// Installs a snapshot computed elsewhere and runs the same refreshes as
    /// FinalizeLastMeasurementQualityFromCapture, plus the DSP path gate and the quality advisor.
    /// </summary>
    internal void ApplyPrecomputedMeasurementQuality(MineLix.Models.LastMeasurementQualitySnapshot snapshot)
    {
        _lastMeasurementQualitySnapshot = snapshot;
        LastMeasurementQualityLine = LastMeasurementQualityDisplayHelper.FormatLastQualityCompactLine(_lastMeasurementQualitySnapshot);
        RefreshSuggestEqBlockedByLastMeasurementQuality();
        RefreshPolarityVerdictFromLastMeasurementQuality();
        OnPropertyChanged(nameof(LastMeasurementQualitySnapshot));
        SyncDspPathGateFromLastSweep();
        RefreshMeasurementQualityAdvisor();
        RefreshChartDelayDistancePanel(_lastSweepMeasurementResult);
    }

    internal void ApplyPostAnalysisQualitySnapshot(MineLix.Models.SweepPostAnalysisQualitySnapshot snapshot)
    {
        _lastSweepPostAnalysisQuality = snapshot;
        OnPropertyChanged(nameof(LastSweepPostAnalysisQuality));
        // The notification above fires first, so a null snapshot still clears bound views; only a
        // non-null snapshot is logged.
        if (snapshot == null)
        {
            return;
        }

        DiagnosticLog.Measure(
            $"[SweepA2A] overall={snapshot.OverallValidity} mag={snapshot.MagnitudeValidity} phase={snapshot.PhaseValidity} " +
            $"reason={snapshot.PrimaryFailureReason} validBins={snapshot.ValidBins}/{snapshot.EvaluatedBins} " +
            $"micDuring={snapshot.MicRmsDuringSweepDbfs:0.#} liveMic={snapshot.MicLiveRmsAfterSweepDbfs:0.#}");
    }

    /// <summary>
    /// Gathers the last sweep's result, correlation diagnostics, capture levels and band
    /// classifications into one evaluator input. The selected phase region is included only when it
    /// reports IsValid.
    /// </summary>
    internal void FinalizeLastMeasurementQualityFromCapture()
    {
        var ctx = new Services.Measurement.LastMeasurementQualityEvaluator.EvaluateInput(
            RefMeterIsInternal: RefMeterIsInternal,
            Result: _lastSweepMeasurementResult,
            Diagnostics: _lastSweepCorrelationDiagnostics,
            CaptureSnapshot: _hasLastSweepCaptureSnapshot ? BuildCaptureSnapshotForQuality() : null,
            CaptureRefBand: _lastSweepCaptureRefBand,
            CaptureMicBand: _lastSweepCaptureMicBand,
            SelectedRegion: _phaseRegionBounds is { IsValid: true } pr ? pr : null);

        _lastMeasurementQualitySnapshot = Services.Measurement.LastMeasurementQualityEvaluator.Evaluate(ctx);

        LastMeasurementQualityLine = LastMeasurementQualityDisplayHelper.FormatLastQualityCompactLine(_lastMeasurementQualitySnapshot);
        RefreshSuggestEqBlockedByLastMeasurementQuality();
        RefreshPolarityVerdictFromLastMeasurementQuality();
        OnPropertyChanged(nameof(LastMeasurementQualitySnapshot));
        RefreshChartDelayDistancePanel(_lastSweepMeasurementResult);
    }

    /// <summary>
    /// Capture linear peak/RMS from last sweep display levels (dBFS → linear for evaluator thresholds).
    /// </summary>
    private MineLix.Models.SweepCaptureLevelSnapshot? BuildCaptureSnapshotForQuality()
    {
        if (!_hasLastSweepCaptureSnapshot)
        {
            return null;
        }

        // Success is always true here, because the method has already returned null when no
        // capture was recorded.
        var snapshot = new MineLix.Models.SweepCaptureLevelSnapshot
        {
            Success = true,
            IsInternalReference = RefMeterIsInternal,
            RefPeakLinear = DbfsToLinear(LastSweepRefPeakDbfs),
            RefRmsLinear = DbfsToLinear(LastSweepRefRmsDbfs),
            MicPeakLinear = DbfsToLinear(LastSweepMicPeakDbfs),
            MicRmsLinear = DbfsToLinear(LastSweepMicRmsDbfs),
            ActiveWindowLengthSamples = LastSweepSampleCount
        };
        return snapshot;
    }

    /// <summary>
    /// Converts a dBFS text to a linear amplitude with 10^(dB/20). For example, "0" gives 1.0, "-6"
    /// gives about 0.501 and "-20" gives 0.1. A blank value, the "—" placeholder or unparseable
    /// text gives 0. Parsing uses the invariant culture, so "-6.5" is read the same on any locale.
    /// </summary>
    private static double DbfsToLinear(string dbfsText)
    {
        if (string.IsNullOrWhiteSpace(dbfsText) || dbfsText == "—")
        {
            return 0;
        }

        if (!double.TryParse(dbfsText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var db))
        {
            return 0;
        }

        return Math.Pow(10.0, db / 20.0);
    }

    /// <summary>
    /// Suggest EQ is blocked only when the last sweep is valid, no measurement is running, the
    /// snapshot disallows it, and its kind is QualityWarning or QualityRejected. Notifications fire
    /// only when the flag actually flips.
    /// </summary>
    private void RefreshSuggestEqBlockedByLastMeasurementQuality()
    {
        var blocked = LastSweepValid && !IsMeasuring && !_lastMeasurementQualitySnapshot.AllowSuggestEq
            && _lastMeasurementQualitySnapshot.Kind is MineLix.Models.LastMeasurementQualityKind.QualityWarning
                or MineLix.Models.LastMeasurementQualityKind.QualityRejected;
        if (blocked == _suggestEqBlockedByLastMeasurementQuality)
        {
            return;
        }

        _suggestEqBlockedByLastMeasurementQuality = blocked;
        OnPropertyChanged(nameof(IsInputLevelAcceptableForSuggestEq));
        SuggestEqCommand.NotifyCanExecuteChanged();
    }

    internal bool CanPhaseChartVerticalPan =>
        IsAnalysisPhaseChartRowVisible && AnalysisPhasePlot != null;

    /// <summary>
    /// Treats non-finite inputs, plots under 8 px tall and drags smaller than 0.25 px as no-ops
    /// that return false.
    /// </summary>
    internal bool TryPanPhaseChartVerticalByScreenDelta(double deltaScreenYPx, double plotHeightPx)
    {
        if (!CanPhaseChartVerticalPan
            || !double.IsFinite(deltaScreenYPx)
            || !double.IsFinite(plotHeightPx)
            || plotHeightPx < 8
            || Math.Abs(deltaScreenYPx) < 0.25)
        {
            return false;
        }

        // A single viewport field drives both the NoiseTf operator phase view and the analysis
        // phase chart.
        _noiseTfPhaseViewport = NoiseTfPhaseViewportPolicy.PanByScreenDelta(
            _noiseTfPhaseViewport,
            deltaScreenYPx,
            plotHeightPx);
        ApplyPhaseChartAxisViewAfterPan();
        NotifyNoiseTfPhaseViewportUiChanged();
        return true;
    }

    /// <summary>
    /// In NoiseTf operator mode the dedicated axis view is forced. Otherwise the phase axis is the
    /// linear axis with the known key, or the first left-positioned linear axis.
    /// </summary>
    private void ApplyPhaseChartAxisViewAfterPan()
    {
        if (IsNoiseTfOperatorMode())
        {
            ApplyNoiseTfPhaseAxisView(force: true);
            return;
        }

        if (AnalysisPhasePlot == null)
        {
            return;
        }

        var phaseAxis = AnalysisPhasePlot.Axes.OfType<OxyPlot.Axes.LinearAxis>()
            .FirstOrDefault(a => a.Key == "__galbevel_phase_axis__" || a.Position == OxyPlot.Axes.AxisPosition.Left);
        if (phaseAxis == null)
        {
            return;
        }

        AnalysisPlotFactory.ApplyLinearAxisViewRange(phaseAxis, _noiseTfPhaseViewport.MinimumDeg, _noiseTfPhaseViewport.MaximumDeg);
        // Major and minor tick steps follow the viewport span, so zoomed-in and zoomed-out views
        // keep readable grid spacing.
        NoiseTfPhaseViewportPolicy.ResolveMajorMinorStep(_noiseTfPhaseViewport.SpanDeg, out var majorStep, out var minorStep);
        phaseAxis.MajorStep = majorStep;
        phaseAxis.MinorStep = minorStep;
        // Re-pins the frequency axis range so a vertical pan cannot shift it.
        // InvalidatePlot(false) then redraws without updating the series data.
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPhasePlot, "PhaseYPan");
        AnalysisPhasePlot.InvalidatePlot(false);
    }

    /// <summary>
    /// Clip or High lights the hot lamp and NoSignal or Low dims it, while Good sets neither. The
    /// peak-clip lamp is set only for Clip. All REF lamps stay off while the REF meter is internal.
    /// </summary>
    private void SyncLiveMeterLampUi(bool refreshOperatorClean = true)
    {
        RefLiveMeterHot = !RefMeterIsInternal && RefLiveBand is LiveSignalBand.Clip or LiveSignalBand.High;
        MicLiveMeterHot = MicLiveBand is LiveSignalBand.Clip or LiveSignalBand.High;
        RefLiveMeterDim = !RefMeterIsInternal && RefLiveBand is LiveSignalBand.NoSignal or LiveSignalBand.Low;
        MicLiveMeterDim = MicLiveBand is LiveSignalBand.NoSignal or LiveSignalBand.Low;
        RefLivePeakClip = !RefMeterIsInternal && RefLiveBand == LiveSignalBand.Clip;
        MicLivePeakClip = MicLiveBand == LiveSignalBand.Clip;
        if (refreshOperatorClean)
        {
            RefreshOperatorCleanUi();
        }
    }

    internal LiveMicInputMonitorService LiveMicMonitor => _liveMicMonitor;

    public bool MainMicRawTestRunning => _mainMicRawTestRunning;

    public string RunMainMicRawTestButtonText =>
        "Run Main MIC Raw Test";

    [RelayCommand(CanExecute = nameof(CanRunMainMicRawTest))]
    private async Task RunMainMicRawTestAsync()
    {
        // A running 1 kHz check that is not sharing the input monitor would compete for capture,
        // so the test refuses to start.
        if (_isIo1kHzCheckRunning && !_inputMonitorActive)
        {
            PushToast("Hãy STOP CHECK trước khi chạy Main MIC Raw Test.");

            return;
        }

        var routing = ResolveAppliedRoutingSnapshot();
        if (routing == null)
        {
            PushToast("Main View đang dùng routing cũ — hãy Apply I/O lại.");

            return;
        }

        // The running flag and the CanExecute refresh disable the command for the run's duration.
        // The finally block restores both on success, failure or exception.
        _mainMicRawTestRunning = true;
        RunMainMicRawTestCommand.NotifyCanExecuteChanged();
        try
        {
            // The existing capture is reused only when the input monitor is active and the
            // engine's capture is already initialized.
            var reuseCapture = _inputMonitorActive && _audioEngine.IsCaptureInitialized;
            var selectedIndex = SelectedMic?.Index ?? 0;
            // ConfigureAwait(true) resumes on the captured context, so the toasts and command
            // notifications below run there.
            var result = await MainMicRawTestRunner
                .RunAsync(_audioEngine, routing, selectedIndex, reuseCapture)
                .ConfigureAwait(true);
            PushToast(result.HasSignal
                ? $"Main MIC Raw Test: SIGNAL (peak {result.MicPeakDbfs:0.0} dBFS)"
                : "Main MIC Raw Test: NO_SIGNAL — kiểm tra routing/MIC gain.");
        }
        catch (Exception ex)
        {
            DiagnosticLog.MainMicRawTest($"error={ex.Message}");
            PushToast("Main MIC Raw Test lỗi: " + ShortError(ex));
        }
        finally
        {
            _mainMicRawTestRunning = false;
            RunMainMicRawTestCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The test is blocked while it is already running, while the 1 kHz check is transitioning,
    /// during a measurement or a busy run gate, and when no MIC is selected.
    /// </summary>
    private bool CanRunMainMicRawTest() =>
        !_mainMicRawTestRunning && !_isIo1kHzCheckTransitioning && !IsMeasuring && !IsMeasureRunGateBusy && SelectedMic is not null;

    /// <summary>
    /// Logs the routing used by the feature, naming the ASIO driver in the Smaart ASIO setup and
    /// the MIC display name otherwise. It then validates the committed routing; on failure it
    /// toasts the message and returns false, and on success it clears the message.
    /// </summary>
    internal bool TryValidateMainFeatureRouting(string feature, out string messageVi)
    {
        var applied = ResolveAppliedRoutingSnapshot();
        var asioName = IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : SelectedMic?.DisplayName;
        MainAudioRoutingDiagnostics.LogFeatureRouting(feature, applied, asioName);
        if (!MainAudioRoutingDiagnostics.TryValidateCommittedRouting(
                IsSmaartAsioMeasurementSetup,
                _committedIoRoutingSnapshot,
                _isIo1kHzCheckRunning,
                out messageVi))
        {
            PushToast(messageVi);
            return false;
        }

        messageVi = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns false only when no 1 kHz check is running. A true result means the request was
    /// handled here, either by reusing the running check's capture or by showing the conflict
    /// toast.
    /// </summary>
    private bool TryAttachMainViewToExistingCaptureSession(string feature)
    {
        if (!_isIo1kHzCheckRunning)
        {
            return false;
        }

        if (_inputMonitorActive && _audioEngine.IsCaptureInitialized)
        {
            var appliedSnapshot = ResolveAppliedRoutingSnapshot();
            _liveMicMonitor.BeginSession(appliedSnapshot, $"IoCheckReuse:{feature}");
            // RTA diagnostics use apply generation 0 when there is no applied routing snapshot.
            RtaLiveDiagnostics.BeginSession(appliedSnapshot?.ApplyGeneration ?? 0);
            DiagnosticLog.Audio($"[LIVE-MIC-MONITOR] reuse IoCheck capture feature={feature}");
            if (LiveRtaMonitorRequested || _micCal94SessionActive || IsPinkRtaLiveDisplayActive())
            {
                // Live RTA is started only if its cancellation source or timer is missing or the
                // timer is stopped, so an already running RTA is not restarted.
                if (_rtaCts is null || _rtaTimer is null || !_rtaTimer.IsEnabled)
                {
                    StartLiveRta();
                }

                _startupMicRtaActive = true;
                RequestImmediateAmbientRtaTick();
                DiagnosticLog.RtaLive($"monitorStart ok captureActive=true reason=reuse_io_check feature={feature}");
            }

            RefreshOperatorSmartMeterDisplay();
            SyncAudioHardwareStatus();

            return true;
        }

        DiagnosticLog.AudioSessionConflict(feature, "IoCheckRunning");
        PushToast("Hãy STOP CHECK trước khi bật Live RTA / MIC CAL.");

        return true;
    }

    /// <summary>
    /// Feeds the buffer through the monitor and turns the peak dBFS values into linear values, for
    /// example -20 dBFS into 0.1. Anything at or below -60 dBFS becomes 0, while the RMS values
    /// stay in dBFS.
    /// </summary>
    private LiveMeterSnapshot ComputeLiveMeterSnapshotFromMonitor(
        ReadOnlySpan<float> interleaved,
        int channels,
        string source,
        bool refInternal = false)
    {
        var appliedSnapshot = ResolveAppliedRoutingSnapshot();
        var reading = _liveMicMonitor.ProcessInterleaved(interleaved, channels, appliedSnapshot, source, refInternal);
        var micLinear = reading.MicPeakDbfs > -60 ? (float)Math.Pow(10.0, reading.MicPeakDbfs / 20.0) : 0f;
        var refLinear = reading.RefPeakDbfs > -60 ? (float)Math.Pow(10.0, reading.RefPeakDbfs / 20.0) : 0f;
        return new LiveMeterSnapshot(
            refInternal,
            reading.RefRmsDbfs,
            reading.MicRmsDbfs,
            refLinear,
            micLinear);
    }

    /// <summary>
    /// Any state not listed, including unrecognised values, maps to NoSignal.
    /// </summary>
    internal static LiveSignalBand MapMonitorStateToLiveBand(LiveMicInputMonitorState state) =>
        state switch
        {
            LiveMicInputMonitorState.Clip => LiveSignalBand.Clip,
            LiveMicInputMonitorState.Hot => LiveSignalBand.High,
            LiveMicInputMonitorState.Ok => LiveSignalBand.Good,
            LiveMicInputMonitorState.Low => LiveSignalBand.Low,
            _ => LiveSignalBand.NoSignal
        };

    /// <summary>
    /// DSP-classified meters for Main operator strip; does not touch capture thread.
    /// </summary>
    internal void SyncOperatorMetersFromLiveMicMonitor()
    {
        var reading = _liveMicMonitor.CurrentReading;
        if (!reading.HasInputFrames)
        {
            return;
        }

        // A missing frame time (-1) or a last frame older than 1000 ms counts as stale, and the
        // meters keep their previous values.
        var age = GetLastCaptureFrameAgeMs();
        if (age < 0 || age > 1000)
        {
            return;
        }

        // Logging happens before the display gate, so readings are logged even when no consumer
        // shows them.
        _liveMicMonitor.LogMainMeterThrottled(reading.MicRmsDbfs, reading.RefRmsDbfs, reading.ApplyGeneration);
        if (!IsOperatorMicCaptureLiveForDisplay()
            && !IsPinkAmbientMicMonitorDesired()
            && !IsPinkRtaLiveDisplayActive()
            && !IsSidebarLiveRtaMonitorActive()
            && !IsNoiseTfPipelineActive())
        {
            return;
        }

        MicLiveBand = MapMonitorStateToLiveBand(reading.MicState);
        RefLiveBand = MapMonitorStateToLiveBand(reading.RefState);
        // The reading's RMS is stored as is. Non-finite values such as negative infinity are
        // skipped, which keeps the last finite level.
        if (double.IsFinite(reading.MicRmsDbfs))
        {
            _micDbfsEmaUi = reading.MicRmsDbfs;
        }

        if (double.IsFinite(reading.RefRmsDbfs))
        {
            _refDbfsEmaUi = reading.RefRmsDbfs;
        }
    }

    /// <summary>
    /// Capture counts as live only when the monitor is active or the engine is capturing, and the
    /// newest frame is at most 1000 ms old.
    /// </summary>
    internal bool IsOperatorMicCaptureLiveForDisplay()
    {
        if (!_inputMonitorActive && !_audioEngine.IsCapturing)
        {
            return false;
        }

        var age = GetLastCaptureFrameAgeMs();
        return age >= 0 && age <= 1000;
    }

    /// <summary>
    /// Only the Smaart ASIO setup needs the operator and ASIO check endpoint items resolved.
    /// </summary>
    private void EnsureAsioEndpointsForMicMonitor()
    {
        if (!IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        EnsureOperatorIoEndpointItemsResolved();
        ResolveAsioCheckIoEndpointItems();
    }

    /// <summary>
    /// Returns -1 when no frame has arrived. A negative clock difference is clamped to 0.
    /// </summary>
    internal long GetLastCaptureFrameAgeMs()
    {
        if (_liveMicMonitor.CurrentReading.LastFrameUtc is not { } t)
        {
            return -1;
        }

        return (long)Math.Max(0, (DateTime.UtcNow - t).TotalMilliseconds);
    }

    /// <summary>
    /// Uses -1 as the "not requested" sentinel. Environment.TickCount64 is monotonic, so wall-clock
    /// changes do not affect the elapsed time.
    /// </summary>
    internal long GetInputMonitorStartElapsedMs()
    {
        var t = Volatile.Read(ref _inputMonitorStartTicks);
        if (t < 0)
        {
            return -1;
        }

        return Math.Max(0, Environment.TickCount64 - t);
    }

    private void MarkInputMonitorStartRequested() =>
        Volatile.Write(ref _inputMonitorStartTicks, Environment.TickCount64);

    private void ClearInputMonitorStartRequested() =>
        Volatile.Write(ref _inputMonitorStartTicks, -1);

    private void MarkPinkStopCaptureHandoff() =>
        Volatile.Write(ref _pinkStopCaptureHandoffTicks, Environment.TickCount64);

    /// <summary>
    /// A handoff counts as recent for 5000 ms after it is marked, and a stored value of 0 or less
    /// is treated as never set.
    /// </summary>
    private bool IsPinkStopCaptureHandoffRecent()
    {
        var t = Volatile.Read(ref _pinkStopCaptureHandoffTicks);

        return t > 0 && Environment.TickCount64 - t <= 5000;
    }

    /// <summary>
    /// Matches when the monitor's active routing has the same apply generation. Otherwise any
    /// running engine capture is accepted.
    /// </summary>
    private bool IsCaptureMatchingAppliedRouting(IoRoutingSnapshot snap)
    {
        var active = _liveMicMonitor.ActiveRouting;
        if (active != null && active.ApplyGeneration == snap.ApplyGeneration)
        {
            return true;
        }

        return _audioEngine.IsCapturing;
    }

    /// <summary>
    /// Lets the live monitor start once the I/O refresh gate is free, or when policy allows
    /// bypassing an in-flight refresh. Otherwise it waits up to 500 ms and, on timeout, proceeds
    /// only if a valid applied routing snapshot exists.
    /// </summary>
    private async Task<bool> AwaitIoRefreshGateForLiveMonitorAsync()
    {
        if (_operatorIoRefreshGate.CurrentCount > 0)
        {
            return true;
        }

        var snap = ResolveAppliedRoutingSnapshot();
        if (LiveMonitorIoRefreshGatePolicy.ShouldBypassIoRefreshGate(ioRefreshInFlight: true, snap))
        {
            LogIoRefreshBypass(snap);
            return true;
        }

        DiagnosticLog.IoRefreshGate("wait_begin");
        DiagnosticLog.Audio("TryStartInputMonitorAsync: await io refresh gate (live monitor brief wait)");
        if (await _operatorIoRefreshGate.WaitAsync(500).ConfigureAwait(true))
        {
            // The gate is released right after it is acquired, because this wait only confirms the
            // refresh has finished; holding it would block the next refresh.
            _operatorIoRefreshGate.Release();
            DiagnosticLog.IoRefreshGate("wait_end");
            return true;
        }

        snap = ResolveAppliedRoutingSnapshot();
        if (LiveMonitorIoRefreshGatePolicy.IsValidAppliedSnapshot(snap))
        {
            DiagnosticLog.IoRefreshGate("timeout");
            LogIoRefreshBypass(snap);
            return true;
        }

        DiagnosticLog.IoRefreshGate("timeout");
        DiagnosticLog.InputMonitor("start_fail reason=io_refresh_wait_timeout");
        DiagnosticLog.Audio("TryStartInputMonitorAsync: skip (io refresh wait timeout, no applied snapshot)");

        return false;
    }
}
