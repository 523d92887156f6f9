/*
 * Runs the Auto EQ signal preflight and exposes its live and stored results to the wizard view. A
 * run checks device readiness and makes sure the input monitor and output are up. It then starts a
 * background tone feed loop and samples mic and REF meters and waveforms on a fixed tick loop.
 * Finally it evaluates both channels into a result stored on _autoEqWizardSession. The meter
 * properties read the live fields while _isAutoEqSignalPreflightBusy is set and the stored result
 * otherwise. A routing fingerprint is stored only on a passing run, and
 * InvalidateAutoEqSignalPreflightIfRoutingChanged compares against it to clear a stale result.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public string AutoEqPreflightRefMeterLabel => "REF LEVEL";

    public string AutoEqPreflightMicOkRangeLine =>
        AutoEqSignalPreflightLevelHelper.FormatOkRangeLine(isReference: false);

    public string AutoEqPreflightRefOkRangeLine =>
        AutoEqSignalPreflightLevelHelper.FormatOkRangeLine(isReference: true);

    /// <summary>
    /// The level comes from ResolvePreflightMicRmsForMeter, so the bar follows live RMS during a
    /// run and the stored result's RMS afterwards.
    /// </summary>
    public double AutoEqPreflightMicMeterNormalized =>
        AutoEqSignalPreflightLevelHelper.NormalizeLevel(ResolvePreflightMicRmsForMeter());

    public double AutoEqPreflightRefMeterNormalized =>
        AutoEqSignalPreflightLevelHelper.NormalizeLevel(ResolvePreflightRefRmsForMeter());

    public AutoEqSignalPreflightMeterState AutoEqPreflightMicMeterState =>
        ResolvePreflightMicMeterState();

    public AutoEqSignalPreflightMeterState AutoEqPreflightRefMeterState =>
        ResolvePreflightRefMeterState();

    /// <summary>
    /// RMS, peak and display context are resolved per channel on every read, so the text switches
    /// between live and stored values together with the meter.
    /// </summary>
    public string AutoEqPreflightMicMeterDetailLine =>
        AutoEqSignalPreflightLevelHelper.FormatLevelDetailLineForOperator(
            ResolvePreflightMicRmsForMeter(),
            ResolvePreflightMicPeakForMeter(),
            BuildAutoEqOperatorLevelDisplayContext(isReferenceChannel: false));

    public string AutoEqPreflightRefMeterDetailLine =>
        AutoEqSignalPreflightLevelHelper.FormatLevelDetailLineForOperator(
            ResolvePreflightRefRmsForMeter(),
            ResolvePreflightRefPeakForMeter(),
            BuildAutoEqOperatorLevelDisplayContext(isReferenceChannel: true));

    /// <summary>
    /// Tone flags come from the Resolve*ForDisplay helpers, so the line switches source together
    /// with the meters.
    /// </summary>
    public string AutoEqPreflightLiveToneLine =>
        AutoEqSignalPreflightLevelHelper.FormatToneDetectedLine(
            ResolvePreflightMicToneForDisplay(),
            ResolvePreflightRefToneForDisplay());

    public string AutoEqPreflightLiveStabilityLine =>
        AutoEqSignalPreflightLevelHelper.FormatLiveStabilityLine(
            ResolvePreflightMicStabilityForDisplay(),
            ResolvePreflightRefStabilityForDisplay());

    /// <summary>
    /// Telemetry stays visible after a run for as long as a result is stored, and it disappears
    /// once the result is cleared and no run is busy.
    /// </summary>
    public bool ShowAutoEqPreflightLiveTelemetry =>
        _isAutoEqSignalPreflightBusy || _autoEqWizardSnapshot.SignalPreflightResult != null;

    /// <summary>
    /// Frequency and duration are fixed text here; the actual run length is set by the tick loop in
    /// RunAutoEqSignalPreflightAsync, which does not read these values.
    /// </summary>
    public string AutoEqWizardSignalPreflightToneLine =>
        $"Test Tone: {1000d:0} Hz / {5d:0}s @ {AutoEqPreflightToneLevelDbFs:0} dBFS";

    /// <summary>
    /// Pill text and pill kind both derive from the same snapshot status, so they cannot disagree.
    /// </summary>
    public string AutoEqWizardSignalPreflightMicPillText =>
        AutoEqWizardDisplayHelper.FormatSignalChannelLabel(_autoEqWizardSnapshot.SignalPreflightMicStatus);

    public OperatorStatusKind AutoEqWizardSignalPreflightMicPillKind =>
        AutoEqWizardDisplayHelper.MapSignalChannelKind(_autoEqWizardSnapshot.SignalPreflightMicStatus);

    public string AutoEqWizardSignalPreflightRefPillText =>
        AutoEqWizardDisplayHelper.FormatSignalChannelLabel(_autoEqWizardSnapshot.SignalPreflightRefStatus);

    public OperatorStatusKind AutoEqWizardSignalPreflightRefPillKind =>
        AutoEqWizardDisplayHelper.MapSignalChannelKind(_autoEqWizardSnapshot.SignalPreflightRefStatus);

    /// <summary>
    /// The creation stamp is stored in UTC and shown in local time with the short general "g"
    /// format.
    /// </summary>
    public string AutoEqWizardSignalPreflightLastTestLine
    {
        get
        {
            var r = _autoEqWizardSnapshot.SignalPreflightResult;
            return r != null
                ? $"Last Test Time: {r.CreatedAtUtc.ToLocalTime():g}"
                : "Last Test Time: —";
        }
    }

    /// <summary>
    /// A missing result passes negative infinity, the same "no level" value the live fields start
    /// with after a reset.
    /// </summary>
    public string AutoEqWizardSignalPreflightMicRmsLine =>
        AutoEqWizardDisplayHelper.FormatDbFsLine("MIC RMS", _autoEqWizardSnapshot.SignalPreflightResult?.MicRmsDbFs ?? double.NegativeInfinity);

    public string AutoEqWizardSignalPreflightMicPeakLine =>
        AutoEqWizardDisplayHelper.FormatDbFsLine("MIC Peak", _autoEqWizardSnapshot.SignalPreflightResult?.MicPeakDbFs ?? double.NegativeInfinity);

    public string AutoEqWizardSignalPreflightRefRmsLine =>
        AutoEqWizardDisplayHelper.FormatDbFsLine("REF RMS", _autoEqWizardSnapshot.SignalPreflightResult?.RefRmsDbFs ?? double.NegativeInfinity);

    public string AutoEqWizardSignalPreflightRefPeakLine =>
        AutoEqWizardDisplayHelper.FormatDbFsLine("REF Peak", _autoEqWizardSnapshot.SignalPreflightResult?.RefPeakDbFs ?? double.NegativeInfinity);

    public string AutoEqWizardSignalPreflightStabilityLine
    {
        get
        {
            var r = _autoEqWizardSnapshot.SignalPreflightResult;
            return r != null
                ? AutoEqWizardDisplayHelper.FormatToneStabilityLine(r.MicToneStabilityScore, r.RefToneStabilityScore)
                : "Tone Stability: —";
        }
    }

    /// <summary>
    /// A blank or whitespace-only fingerprint is treated the same as a missing one.
    /// </summary>
    public string AutoEqWizardSignalPreflightFingerprintLine
    {
        get
        {
            var fp = _autoEqWizardSnapshot.SignalPreflightResult?.Fingerprint;
            return !string.IsNullOrWhiteSpace(fp)
                ? "Preflight Fingerprint: " + AutoEqWizardDisplayHelper.FormatFingerprintShort(fp)
                : "Preflight Fingerprint: —";
        }
    }

    /// <summary>
    /// Null when there is no result or the result carries no reason.
    /// </summary>
    public string? AutoEqWizardSignalPreflightFailLine =>
        _autoEqWizardSnapshot.SignalPreflightResult?.FailReason;

    /// <summary>
    /// The fail reason is shown only when status is Fail, so a reason on any other status
    /// stays hidden.
    /// </summary>
    public bool ShowAutoEqWizardSignalPreflightFailLine =>
        !string.IsNullOrWhiteSpace(AutoEqWizardSignalPreflightFailLine)
        && _autoEqWizardSnapshot.SignalPreflightStatus == AutoEqSignalPreflightStatus.Fail;

    /// <summary>
    /// A run needs both a mic and an output chosen and no other preflight, wizard capture or
    /// measurement in progress; both run commands use this as CanExecute.
    /// </summary>
    public bool CanAutoEqWizardRunSignalPreflight =>
        !_isAutoEqSignalPreflightBusy
        && !IsAutoEqWizardCapturing
        && !IsMeasuring
        && SelectedMic != null
        && SelectedOutput != null;

    /// <summary>
    /// Reads _autoEqWizardSession rather than the snapshot, so it reflects a clear immediately,
    /// before any refresh.
    /// </summary>
    public bool CanAutoEqWizardClearSignalPreflight =>
        !_isAutoEqSignalPreflightBusy
        && _autoEqWizardSession.SignalPreflightResult != null;

    /// <summary>
    /// For an ASIO setup, both channel indices come from the ASIO selections; otherwise the mic
    /// uses the sweep index and REF the WASAPI index. Explicit device ids win over the selected
    /// device objects, and the parsed sample rate is truncated to int.
    /// </summary>
    private AutoEqSignalPreflightRoutingContext BuildAutoEqSignalPreflightRoutingContext()
    {
        var refIdx = IsSmaartAsioMeasurementSetup ? AsioRefInputChannelIndex : WasapiRefInputChannelIndex;
        return new AutoEqSignalPreflightRoutingContext
        {
            InputDeviceId = SelectedMicDeviceId ?? SelectedMic?.DeviceId,
            OutputDeviceId = SelectedOutputDeviceId ?? SelectedOutput?.DeviceId,
            SampleRate = (int)ParseSampleRateHz(SelectedSampleRate),
            MicInputChannelIndex = IsSmaartAsioMeasurementSetup
                ? AsioMicInputChannelIndex
                : SweepMicInputChannelIndex,
            RefInputChannelIndex = refIdx,
            ReferenceSelectionIndex = SweepReferenceSelectionIndex,
            IsAsioMeasurementSetup = IsSmaartAsioMeasurementSetup,
            AsioDriverName = SelectedAsioDriverName
        };
    }

    /// <summary>
    /// Builds a fingerprint of the current routing and lets ShouldInvalidate compare it with the
    /// one stored by the last passing run; the result is cleared only when that check says so.
    /// </summary>
    internal void InvalidateAutoEqSignalPreflightIfRoutingChanged()
    {
        var current = AutoEqSignalPreflightEvaluator.BuildRoutingFingerprint(BuildAutoEqSignalPreflightRoutingContext());
        if (!AutoEqSignalPreflightEvaluator.ShouldInvalidate(_autoEqWizardSession.SignalPreflightRoutingFingerprint, current))
            return;

        ClearAutoEqSignalPreflightInternal("Routing changed — signal preflight cleared.");
    }

    /// <summary>
    /// Result and fingerprint are cleared together, so a fingerprint never outlives its result; a
    /// null or blank toast clears silently.
    /// </summary>
    private void ClearAutoEqSignalPreflightInternal(string? toast = null)
    {
        _autoEqWizardSession.SignalPreflightResult = null;
        _autoEqWizardSession.SignalPreflightRoutingFingerprint = null;
        RefreshAutoEqWizardSession();
        if (!string.IsNullOrWhiteSpace(toast))
            PushToast(toast);
    }

    /// <summary>
    /// In an ASIO setup, a valid driver selection stands in for mic selection, output selection and
    /// an active endpoint. Otherwise a missing output counts as active here, leaving OutputSelected
    /// to report it. A WASAPI engine is asked about its render endpoint, and any other engine is
    /// asked IsCaptureEndpointActive for the output index.
    /// </summary>
    private AutoEqPreflightAudioDeviceSettings BuildAutoEqPreflightAudioDeviceSettings()
    {
        var asioOk = IsSmaartAsioMeasurementSetup
                     && OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName);
        var outputEndpointActive = asioOk;
        if (!IsSmaartAsioMeasurementSetup)
        {
            outputEndpointActive = SelectedOutput == null
                                   || (_audioEngine is WasapiAudioEngine wasapi
                                       ? wasapi.IsRenderEndpointActive(SelectedOutput.Index)
                                       : _audioEngine.IsCaptureEndpointActive(SelectedOutput.Index));
        }

        return new AutoEqPreflightAudioDeviceSettings
        {
            IsAsioSetup = IsSmaartAsioMeasurementSetup,
            SelectedAsioDriverName = SelectedAsioDriverName,
            AvailableAsioDrivers = AsioDriverNames.ToArray(),
            SelectedBackendKindName = SelectedAudioBackendName,
            ActiveBackendKind = _audioBackendAdapter.Kind,
            MicSelected = asioOk || SelectedMic != null,
            OutputSelected = asioOk || SelectedOutput != null,
            OutputEndpointActive = outputEndpointActive,
            AudioEngineOutputReady = _audioEngine.IsOutputInitialized,
            AudioEngineCaptureReady = _audioEngine.IsCaptureInitialized,
            InputMonitorActive = _inputMonitorActive
        };
    }

    /// <summary>
    /// Records a failed result built from the current routing and the guard's message. The
    /// fingerprint is nulled so a failed device check never counts as validated routing.
    /// </summary>
    private void ApplyAutoEqPreflightAudioDeviceFail(
        AutoEqPreflightAudioDeviceGuardResult guard,
        bool showToast = true)
    {
        var routing = BuildAutoEqSignalPreflightRoutingContext();
        _autoEqWizardSession.SignalPreflightResult =
            AutoEqSignalPreflightEvaluator.CreateAudioDeviceUnavailableResult(routing, guard.Message);
        _autoEqWizardSession.SignalPreflightRoutingFingerprint = null;
        RefreshAutoEqWizardSession();
        if (showToast)
            PushToast("Auto EQ preflight failed: audio device not connected.");
    }

    /// <summary>
    /// Same outcome as a guard failure, but the exception is logged first and a toast is always
    /// shown.
    /// </summary>
    private void ApplyAutoEqPreflightAudioInitException(Exception ex)
    {
        DiagnosticLog.AudioException(ex, "AutoEqSignalPreflight audio init");
        var routing = BuildAutoEqSignalPreflightRoutingContext();
        _autoEqWizardSession.SignalPreflightResult =
            AutoEqSignalPreflightEvaluator.CreateAudioDeviceUnavailableResult(routing, ex.Message);
        _autoEqWizardSession.SignalPreflightRoutingFingerprint = null;
        RefreshAutoEqWizardSession();
        PushToast("Auto EQ preflight failed: audio device not connected.");
    }

    /// <summary>
    /// Returns true at once when the guard allows reusing the running engine and a playback format
    /// exists. Otherwise it starts the input monitor if needed and then initializes output. Only
    /// exceptions accepted by IsAudioInitException are caught here; others propagate to the caller.
    /// </summary>
    private async Task<bool> EnsureAutoEqPreflightAudioPipelineAsync()
    {
        var settings = BuildAutoEqPreflightAudioDeviceSettings();
        if (AutoEqPreflightAudioDeviceGuard.CanReuseActiveEngine(settings) && _audioEngine.PlaybackWaveFormat != null)
            return true;

        try
        {
            if (!_inputMonitorActive)
                await TryStartInputMonitorAsync().ConfigureAwait(true);
            // The monitor is checked again after the start attempt because
            // TryStartInputMonitorAsync may return without activating it.
            if (!_inputMonitorActive)
            {
                ApplyAutoEqPreflightAudioDeviceFail(new AutoEqPreflightAudioDeviceGuardResult
                {
                    Ready = false,
                    Message = "Input monitor not active — check mic input.",
                    FailReason = AutoEqPreflightAudioFailReason.AudioDeviceUnavailable
                }, showToast: true);
                return false;
            }

            if (_audioEngine.IsOutputInitialized && _audioEngine.PlaybackWaveFormat != null)
                return true;

            // With no output selected this returns false without storing a result or showing a
            // toast.
            if (SelectedOutput == null)
                return false;

            await InitOutputIfNeededAsync(SelectedOutput.Index).ConfigureAwait(true);
            // Success is judged only by whether a playback format exists after initialization.
            return _audioEngine.PlaybackWaveFormat != null;
        }
        catch (Exception ex) when (AutoEqPreflightAudioDeviceGuard.IsAudioInitException(ex))
        {
            ApplyAutoEqPreflightAudioInitException(ex);
            return false;
        }
    }

    [RelayCommand]
    private void AutoEqWizardTogglePreflightWiringHint()
    {
        ShowAutoEqPreflightWiringHint = !ShowAutoEqPreflightWiringHint;
    }

    /// <summary>
    /// This command and the retest command below both run the same routine under the same
    /// CanExecute rule.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoEqWizardRunSignalPreflight))]
    private async Task AutoEqWizardTest1kHzMicRefAsync()
    {
        await RunAutoEqSignalPreflightAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardRunSignalPreflight))]
    private async Task AutoEqWizardRetestSignalAsync()
    {
        await RunAutoEqSignalPreflightAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardClearSignalPreflight))]
    private void AutoEqWizardClearPreflight()
    {
        ClearAutoEqSignalPreflightInternal("Signal preflight cleared.");
    }

    /// <summary>
    /// Order matters: set busy, reset buffers, check devices, ensure the pipeline, start the feed
    /// loop, start playback, tick the meters, stop the tone, then evaluate and store. The finally
    /// block stops the tone and clears busy on every exit, including early returns and exceptions.
    /// </summary>
    private async Task RunAutoEqSignalPreflightAsync()
    {
        // Repeats the selection part of CanAutoEqWizardRunSignalPreflight so a direct call without
        // a mic or output only shows a toast.
        if (SelectedMic == null || SelectedOutput == null)
        {
            PushToast("Select mic input and output before signal preflight.");
            return;
        }

        // Busy is set first so the meter properties switch to the live fields and the run commands
        // report that they cannot execute.
        _isAutoEqSignalPreflightBusy = true;
        NotifyAutoEqSignalPreflightUiChanged();
        // Buffers and live fields are cleared before any device check, so a run that fails early
        // shows no values from an earlier run.
        ResetAutoEqPreflightCaptureBuffers();

        try
        {
            var deviceGuard = AutoEqPreflightAudioDeviceGuard.CheckReady(BuildAutoEqPreflightAudioDeviceSettings());
            if (!deviceGuard.Ready)
            {
                ApplyAutoEqPreflightAudioDeviceFail(deviceGuard, showToast: true);
                return;
            }

            var pipelineOk = await EnsureAutoEqPreflightAudioPipelineAsync().ConfigureAwait(true);
            if (!pipelineOk)
                return;

            var wf = _audioEngine.PlaybackWaveFormat;
            if (wf == null)
            {
                ApplyAutoEqPreflightAudioDeviceFail(new AutoEqPreflightAudioDeviceGuardResult
                {
                    Ready = false,
                    Message = "Output format unavailable — check output device.",
                    FailReason = AutoEqPreflightAudioFailReason.AudioDeviceUnavailable
                }, showToast: true);
                return;
            }

            // Any token source left from an earlier run is cancelled and disposed before a new one
            // replaces it.
            _autoEqPreflightCts?.Cancel();
            _autoEqPreflightCts?.Dispose();
            _autoEqPreflightCts = new CancellationTokenSource();
            var token = _autoEqPreflightCts.Token;
            _autoEqPreflightToneSampleIndex = 0;

            // The feed loop runs on the thread pool with the new token, and playback starts only
            // after a 150 ms delay. That gives the loop a head start before StartPlayback.
            _autoEqPreflightTask = Task.Run(() => AutoEqPreflightToneFeedLoopAsync(wf, token), token);
            await Task.Delay(150, token).ConfigureAwait(true);
            _audioEngine.StartPlayback();

            // Run length is MeasureProgressTickMs iterations of AutoEqLivePreviewMinIntervalMs
            // each. For example, 50 ticks of 100 ms give about 5 s plus the time each tick takes.
            // Cancelling the token ends a delay with OperationCanceledException, which the run
            // swallows.
            for (var tick = 0; tick < MeasureProgressTickMs; tick++)
            {
                await Task.Delay(AutoEqLivePreviewMinIntervalMs, token).ConfigureAwait(true);
                CaptureAutoEqPreflightMeterTick();
                CaptureAutoEqPreflightWaveformTick();
                RefreshAutoEqPreflightLiveMeters(logLive: true);
            }

            token.ThrowIfCancellationRequested();
            // The tone is stopped before counts and metrics are read; the finally block stops it
            // again, which is also reached on this path.
            StopAutoEqPreflightToneInternal();

            int micRmsSamples;
            int refRmsSamples;
            int micWave;
            int refWave;
            // The counts are read under the lock only for the diagnostic line below.
            lock (_autoEqPreflightCaptureLock)
            {
                micRmsSamples = _autoEqPreflightMicRmsSamples.Count;
                refRmsSamples = _autoEqPreflightRefRmsSamples.Count;
                micWave = _autoEqPreflightMicWaveform.Count;
                refWave = _autoEqPreflightRefWaveform.Count;
            }

            var routing = BuildAutoEqSignalPreflightRoutingContext();
            var sampleRate = routing.SampleRate;
            // Each channel's metrics combine its RMS samples, waveform, the routing sample rate
            // and the peak values gathered during the ticks.
            var micMetrics = BuildAutoEqPreflightChannelMetrics(
                _autoEqPreflightMicRmsSamples,
                _autoEqPreflightMicWaveform,
                sampleRate,
                _autoEqPreflightMicPeakDbFs,
                _autoEqPreflightMicPeakAbs);
            var refMetrics = BuildAutoEqPreflightChannelMetrics(
                _autoEqPreflightRefRmsSamples,
                _autoEqPreflightRefWaveform,
                sampleRate,
                _autoEqPreflightRefPeakDbFs,
                _autoEqPreflightRefPeakAbs);

            var result = AutoEqSignalPreflightEvaluator.Evaluate(micMetrics, refMetrics, routing);
            DiagnosticLog.Audio(AutoEqSignalPreflightLevelHelper.FormatResultLogLine(result));
            DiagnosticLog.Audio(
                $"AutoEQ_PREFLIGHT_RESULT pass={result.Pass} micRmsSamples={micRmsSamples} refRmsSamples={refRmsSamples} " +
                $"micWave={micWave} refWave={refWave} toneDetected mic={result.MicToneDetected} ref={result.RefToneDetected}");

            // The result is stored whether it passes or fails, but the fingerprint is written only
            // on a pass. On a fail, whatever fingerprint was stored before is left as it was.
            _autoEqWizardSession.SignalPreflightResult = result;
            if (result.Pass)
                _autoEqWizardSession.SignalPreflightRoutingFingerprint =
                    AutoEqSignalPreflightEvaluator.BuildRoutingFingerprint(routing);

            RefreshAutoEqWizardSession();
            // A failed result without a reason falls back to a generic message.
            PushToast(result.Pass
                ? "Signal preflight pass — MIC and REF OK."
                : result.FailReason ?? "Signal preflight failed.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException ex)
        {
            ApplyAutoEqPreflightAudioInitException(ex);
        }
        catch (Exception ex) when (AutoEqPreflightAudioDeviceGuard.IsAudioInitException(ex))
        {
            ApplyAutoEqPreflightAudioInitException(ex);
        }
        catch (Exception ex)
        {
            ApplyAutoEqPreflightAudioInitException(ex);
        }
        finally
        {
            StopAutoEqPreflightToneInternal();
            _isAutoEqSignalPreflightBusy = false;
            NotifyAutoEqSignalPreflightUiChanged();
        }
    }

    /// <summary>
    /// Capture buffers and peaks are shared with the capture tick methods, so they are reset under
    /// the same lock. Live display fields go to negative infinity, false or 0 so meters show no
    /// signal until the first refresh.
    /// </summary>
    private void ResetAutoEqPreflightCaptureBuffers()
    {
        lock (_autoEqPreflightCaptureLock)
        {
            _autoEqPreflightMicRmsSamples.Clear();
            _autoEqPreflightRefRmsSamples.Clear();
            _autoEqPreflightMicWaveform.Clear();
            _autoEqPreflightRefWaveform.Clear();
            _autoEqPreflightMicPeakDbFs = double.NegativeInfinity;
            _autoEqPreflightRefPeakDbFs = double.NegativeInfinity;
            _autoEqPreflightMicPeakAbs = 0f;
            _autoEqPreflightRefPeakAbs = 0f;
        }

        _preflightLiveMicRmsDbFs = double.NegativeInfinity;
        _preflightLiveMicPeakDbFs = double.NegativeInfinity;
        _preflightLiveRefRmsDbFs = double.NegativeInfinity;
        _preflightLiveRefPeakDbFs = double.NegativeInfinity;
        _preflightLiveMicToneDetected = false;
        _preflightLiveRefToneDetected = false;
        _preflightLiveMicStability = 0;
        _preflightLiveRefStability = 0;
    }

    /// <summary>
    /// Runs only during a preflight. It averages the finite RMS samples and snapshots peaks and
    /// buffers under the lock, then infers tone presence and stability on the copies outside the
    /// lock. Finally it notifies the meter and readiness UI.
    /// </summary>
    private void RefreshAutoEqPreflightLiveMeters(bool logLive = false)
    {
        if (!_isAutoEqSignalPreflightBusy)
            return;

        var routing = BuildAutoEqSignalPreflightRoutingContext();
        double micRms;
        double refRms;
        double micPeak;
        double refPeak;
        List<double> micRmsSamples;
        List<double> refRmsSamples;
        List<float> micWaveform;
        List<float> refWaveform;

        lock (_autoEqPreflightCaptureLock)
        {
            // Non-finite samples are dropped before averaging. For example, [-20, -inf, -22]
            // averages to -21, and no finite samples yield negative infinity.
            micRms = _autoEqPreflightMicRmsSamples.Where(double.IsFinite).DefaultIfEmpty(double.NegativeInfinity).Average();
            refRms = _autoEqPreflightRefRmsSamples.Where(double.IsFinite).DefaultIfEmpty(double.NegativeInfinity).Average();
            // When no capture sample is finite yet, the UI's smoothed dBFS value is used so the
            // meter is not blank early in a run.
            if (!double.IsFinite(micRms) && double.IsFinite(_micDbfsEmaUi))
                micRms = _micDbfsEmaUi;
            if (!double.IsFinite(refRms) && double.IsFinite(_refDbfsEmaUi))
                refRms = _refDbfsEmaUi;
            micPeak = _autoEqPreflightMicPeakDbFs;
            refPeak = _autoEqPreflightRefPeakDbFs;
            _ = _autoEqPreflightMicPeakAbs;
            _ = _autoEqPreflightRefPeakAbs;
            // Copies let the analysis below run without holding the lock while ticks keep
            // appending to the shared lists.
            micRmsSamples = [.. _autoEqPreflightMicRmsSamples];
            refRmsSamples = [.. _autoEqPreflightRefRmsSamples];
            micWaveform = [.. _autoEqPreflightMicWaveform];
            refWaveform = [.. _autoEqPreflightRefWaveform];
        }

        // Spans point into the local copies, which are not changed afterwards; an empty copy uses
        // an empty span.
        ReadOnlySpan<float> micSpan = micWaveform.Count > 0
            ? CollectionsMarshal.AsSpan(micWaveform)
            : [];
        ReadOnlySpan<float> refSpan = refWaveform.Count > 0
            ? CollectionsMarshal.AsSpan(refWaveform)
            : [];

        _preflightLiveMicRmsDbFs = micRms;
        _preflightLiveRefRmsDbFs = refRms;
        _preflightLiveMicPeakDbFs = micPeak;
        _preflightLiveRefPeakDbFs = refPeak;
        // Tone detection and stability are both checked against 1000 Hz, the same frequency shown
        // in the tone line.
        _preflightLiveMicToneDetected = AutoEqSignalPreflightLevelHelper.InferLiveToneDetected(
            micRmsSamples,
            micSpan,
            routing.SampleRate,
            1000d);
        _preflightLiveRefToneDetected = AutoEqSignalPreflightLevelHelper.InferLiveToneDetected(
            refRmsSamples,
            refSpan,
            routing.SampleRate,
            1000d);
        _preflightLiveMicStability = AutoEqSignalPreflightToneAnalyzer.ResolveStabilityScore(
            micSpan,
            routing.SampleRate,
            1000d,
            micRmsSamples);
        _preflightLiveRefStability = AutoEqSignalPreflightToneAnalyzer.ResolveStabilityScore(
            refSpan,
            routing.SampleRate,
            1000d,
            refRmsSamples);

        // Logging happens only when requested; the run's tick loop passes true on every tick.
        if (logLive)
        {
            DiagnosticLog.Audio(AutoEqSignalPreflightLevelHelper.FormatLiveLogLine(
                micRms,
                micPeak,
                refRms,
                refPeak,
                _preflightLiveMicToneDetected,
                _preflightLiveRefToneDetected));
        }

        // Readiness diagnostics are recomputed after the live fields are set, so they see this
        // tick's values before their UI is notified.
        NotifyAutoEqPreflightMeterUiChanged();
        RecomputeAutoEqReadinessDiagnostics();
        NotifyAutoEqWizardReadinessUiChanged();
    }

    /// <summary>
    /// Live value while busy, the stored result otherwise, and negative infinity when neither
    /// exists; the three resolvers below follow the same rule.
    /// </summary>
    private double ResolvePreflightMicRmsForMeter() =>
        _isAutoEqSignalPreflightBusy
            ? _preflightLiveMicRmsDbFs
            : _autoEqWizardSnapshot.SignalPreflightResult?.MicRmsDbFs ?? double.NegativeInfinity;

    private double ResolvePreflightRefRmsForMeter() =>
        _isAutoEqSignalPreflightBusy
            ? _preflightLiveRefRmsDbFs
            : _autoEqWizardSnapshot.SignalPreflightResult?.RefRmsDbFs ?? double.NegativeInfinity;

    private double ResolvePreflightMicPeakForMeter() =>
        _isAutoEqSignalPreflightBusy
            ? _preflightLiveMicPeakDbFs
            : _autoEqWizardSnapshot.SignalPreflightResult?.MicPeakDbFs ?? double.NegativeInfinity;

    private double ResolvePreflightRefPeakForMeter() =>
        _isAutoEqSignalPreflightBusy
            ? _preflightLiveRefPeakDbFs
            : _autoEqWizardSnapshot.SignalPreflightResult?.RefPeakDbFs ?? double.NegativeInfinity;
}
