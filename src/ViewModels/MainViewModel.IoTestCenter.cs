/*
 * Handles the I/O configuration screen for measurement. It applies device, driver, channel and
 * sample-rate choices, switches between the ASIO and standard WASAPI setups, and works out the I/O
 * test center readiness that the main badges and the measure gate read. Channel edits go through
 * NotifyIoConfigRoutingChanged, which drops the committed routing snapshot and the applied flag
 * and then refreshes the displays, readiness and persisted settings. ApplyIoConfigRoutingCommit
 * instead stores a new snapshot with a generation number and marks routing applied. Channel
 * setters and routing notifications are ignored while the 1 kHz check is running or transitioning.
 * RefreshIoTestCenterStatus validates the channel lists and stores the evaluation that the badge
 * properties read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Views;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Selecting an ASIO driver forces the ASIO setup kind. A blank name is ignored. The full ASIO
    /// setup is re-applied only when the setup was not ASIO before or the driver name differs
    /// case-insensitively, so choosing "x" while "X" is already active in ASIO mode changes nothing
    /// but readiness and persistence.
    /// </summary>
    public void ApplyIoConfigAsioDriver(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
        {
            return;
        }

        // This is read before the setup kind may be switched below, so that moving from WASAPI to
        // ASIO still runs the full apply even when the driver name is unchanged.
        var wasSmaartAsio = IsSmaartAsioMeasurementSetup;
        var changed = !string.Equals(SelectedAsioDriverName, driverName, StringComparison.OrdinalIgnoreCase);
        SelectedAsioDriverName = driverName;
        if (!IsSmaartAsioMeasurementSetup)
        {
            SelectedMeasurementSetupKind = MeasurementSetupKind.SmaartAsioTf;
        }

        if (!wasSmaartAsio || changed)
        {
            ApplySmaartAsioMeasurementSetup(showToast: false);
        }

        TouchMeasurementReadinessOnIoChange();
        SchedulePersistUserAppSettings();
    }

    /// <summary>
    /// WASAPI device choices do nothing in ASIO mode. Otherwise the setup is forced to standard
    /// WASAPI before the device id is stored, and a forced device refresh follows so the channel
    /// lists match the new device.
    /// </summary>
    public void ApplyIoConfigWaveInput(string deviceId)
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        if (SelectedMeasurementSetupKind != MeasurementSetupKind.StandardWasapi)
        {
            SelectedMeasurementSetupKind = MeasurementSetupKind.StandardWasapi;
        }

        SelectedMicDeviceId = deviceId;
        TouchMeasurementReadinessOnIoChange();
        SchedulePersistUserAppSettings();
        RequestRefreshAudioDevicesForced();
    }

    public void ApplyIoConfigWaveOutput(string deviceId)
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        if (SelectedMeasurementSetupKind != MeasurementSetupKind.StandardWasapi)
        {
            SelectedMeasurementSetupKind = MeasurementSetupKind.StandardWasapi;
        }

        SelectedOutputDeviceId = deviceId;
        TouchMeasurementReadinessOnIoChange();
        SchedulePersistUserAppSettings();
        RequestRefreshAudioDevicesForced();
    }

    /// <summary>
    /// Each channel setter below writes either the ASIO field or the WASAPI/sweep field, depending
    /// on the active setup. The other setup keeps its own value, so switching setups restores that
    /// setup's earlier choice. Edits during the 1 kHz check are dropped silently.
    /// </summary>
    public void ApplyIoConfigInputMicChannel(int channelIndex)
    {
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            return;
        }

        if (IsSmaartAsioMeasurementSetup)
        {
            AsioMicInputChannelIndex = channelIndex;
        }
        else
        {
            SweepMicInputChannelIndex = channelIndex;
        }

        NotifyIoConfigRoutingChanged();
    }

    public void ApplyIoConfigInputRefChannel(int channelIndex)
    {
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            return;
        }

        if (IsSmaartAsioMeasurementSetup)
        {
            AsioRefInputChannelIndex = channelIndex;
        }
        else
        {
            WasapiRefInputChannelIndex = channelIndex;
        }

        NotifyIoConfigRoutingChanged();
    }

    /// <summary>
    /// Internal reference applies only in standard WASAPI. It sets source index 0 and a reference
    /// output channel of -1, meaning no output channel carries the reference.
    /// </summary>
    public void ApplyIoConfigInternalRef()
    {
        if (!IsStandardWasapiMeasurementSetup)
        {
            return;
        }

        OperatorWasapiReferenceSourceIndex = 0;
        WasapiReferenceOutputChannelIndex = -1;
        NotifyIoConfigRoutingChanged();
    }

    /// <summary>
    /// External reference sets source index 1. It assigns a default reference output of channel 1
    /// (the second output) only when none is set and the device has at least two outputs. A stereo
    /// output with -1 therefore becomes 1, while a mono output stays at -1.
    /// </summary>
    public void ApplyIoConfigExternalRef()
    {
        if (!IsStandardWasapiMeasurementSetup)
        {
            return;
        }

        OperatorWasapiReferenceSourceIndex = 1;
        if (WasapiReferenceOutputChannelIndex < 0 && _wasapiOutputChannelCount >= 2)
        {
            WasapiReferenceOutputChannelIndex = 1;
        }

        NotifyIoConfigRoutingChanged();
    }

    /// <summary>
    /// Enabling loopback forces the internal reference source. Disabling it leaves the source
    /// unchanged but still runs the routing notification.
    /// </summary>
    public void ApplyIoConfigGalbevelLoopback(bool enabled)
    {
        if (!IsStandardWasapiMeasurementSetup)
        {
            return;
        }

        if (enabled)
        {
            OperatorWasapiReferenceSourceIndex = 0;
        }

        NotifyIoConfigRoutingChanged();
    }

    public void ApplyIoConfigOutputExcitationChannel(int channelIndex)
    {
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            return;
        }

        if (IsSmaartAsioMeasurementSetup)
        {
            AsioExcitationOutputChannelIndex = channelIndex;
        }
        else
        {
            WasapiOutputChannelIndex = channelIndex;
        }

        NotifyIoConfigRoutingChanged();
    }

    public void ApplyIoConfigOutputRefChannel(int channelIndex)
    {
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            return;
        }

        if (IsSmaartAsioMeasurementSetup)
        {
            AsioReferenceOutputChannelIndex = channelIndex;
        }
        else
        {
            WasapiReferenceOutputChannelIndex = channelIndex;
        }

        NotifyIoConfigRoutingChanged();
    }

    public void ApplyIoConfigStandardWasapi()
    {
        if (IsStandardWasapiMeasurementSetup)
        {
            return;
        }

        ApplyStandardWasapiMeasurementSetup(showToast: false);
    }

    /// <summary>
    /// The commit first stops the continuous 1 kHz check. The generation comes from the snapshot
    /// when it is positive, otherwise it is the previous value plus one: with a previous value of
    /// 4, a snapshot carrying 0 becomes 5 and a snapshot carrying 9 stays 9. Unlike
    /// NotifyIoConfigRoutingChanged, this marks routing applied and keeps the snapshot.
    /// </summary>
    public void ApplyIoConfigRoutingCommit(IoRoutingSnapshot snapshot)
    {
        StopIo1kHzContinuousCheckOnRoutingChange();
        _ioRoutingApplyGeneration = snapshot.ApplyGeneration > 0
            ? snapshot.ApplyGeneration
            : _ioRoutingApplyGeneration + 1;
        _committedIoRoutingSnapshot = snapshot with { ApplyGeneration = _ioRoutingApplyGeneration };
        _ioTestCenterRoutingApplied = true;
        IoConfigChannelRoutingHelper.LogCommittedRoutingSnapshot(_committedIoRoutingSnapshot);
        ResetIoTestCenterChannelProbesOnRoutingChange();
        RefreshIoRoutingAfterHostChange();

        // The input monitor restarts only when something has explicitly asked for live monitoring.
        if (HasExplicitLiveMonitorConsumer())
        {
            ScheduleTryStartInputMonitorAsync();
        }
    }

    /// <summary>
    /// Any routing edit clears the applied flag and the committed snapshot, so readiness stays
    /// false until routing is committed again.
    /// </summary>
    public void NotifyIoConfigRoutingChanged()
    {
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            return;
        }

        InvalidateIoTestCenterOnRoutingChange();
        RefreshIoRoutingAfterHostChange();
    }

    /// <summary>
    /// Displays, logging, readiness and persistence are updated before the commands re-query
    /// CanExecute. The status event is raised last so that listeners see the finished state.
    /// </summary>
    private void RefreshIoRoutingAfterHostChange()
    {
        InvalidateBetaIoCheckIfRoutingChanged();
        RefreshIoRoutingDisplay();
        RefreshWasapiOperatorChannelUi();
        RefreshOperatorCompactIoDisplay();
        LogIoConfigRoutingSnapshot();
        TouchMeasurementReadinessOnIoChange();
        SchedulePersistUserAppSettings();
        RunBetaIoCheckCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
        IoTestCenterStatusChanged?.Invoke();
    }

    private void LogIoConfigRoutingSnapshot()
    {
        DiagnosticLog.CheckIoRouting(OperatorIoRoutingHelper.FormatCheckIoRoutingLog(
            IoConfigChannelRoutingHelper.BuildRoutingSnapshotFromSink(this)));
    }

    /// <summary>
    /// A new array of localized strings is built on each read, so the options follow the current
    /// language. ParseDisplay turns a chosen string back into a preference.
    /// </summary>
    public IReadOnlyList<string> IoSampleRateOptions =>
        new[]
        {
            Loc.T("IoSampleRate_48000Recommended"),
            Loc.T("IoSampleRate_44100"),
            Loc.T("IoSampleRate_Auto")
        };

    public string IoConfigActualSampleRateLine =>
        IoSampleRatePolicy.BuildActualStatusLine(ActualSampleRate, CurrentSampleRatePreference);

    public bool ShowIoConfigSampleRateFallbackWarning =>
        IoSampleRatePolicy.ShouldShowSmaartSyncFallbackWarning(CurrentSampleRatePreference, ActualSampleRate);

    public string IoConfigSampleRateFallbackWarningLine => Loc.T("IoSampleRate_FallbackWarning");

    internal IoSampleRatePreference CurrentSampleRatePreference =>
        IoSampleRatePolicy.ParseDisplay(SelectedSampleRate);

    internal int ResolvePreferredSampleRateHzForInit() =>
        IoSampleRatePolicy.ResolveInitRequestHz(SelectedSampleRate);

    internal bool UsesAsioDuplexSingleInit => IsSmaartAsioMeasurementSetup;

    internal async Task InitOutputIfNeededAsync(int outputIndex, CancellationToken cancellationToken = default)
    {
        if (UsesAsioDuplexSingleInit)
        {
            return;
        }

        await _audioEngine.InitOutputAsync(outputIndex, cancellationToken).ConfigureAwait(true);
    }

    public string SelectedSampleRateDisplay => SelectedSampleRate;

    public int? ResolveIoBufferSizeSamples() =>
        IoBufferPolicy.ResolvePreferredSamplesForInit(SelectedBuffer);

    /// <summary>
    /// Uses the rate the device actually opened at. When that is not yet known (zero or less), it
    /// falls back to the rate parsed from the selected option.
    /// </summary>
    internal double EffectiveSampleRateForProcessing()
    {
        if (ActualSampleRate <= 0)
        {
            return ParseSampleRateHz(SelectedSampleRate);
        }

        return ActualSampleRate;
    }

    /// <summary>
    /// Any display text is normalized to the localized option for its parsed preference. Nothing is
    /// assigned when the value already matches, so the SelectedSampleRate setter does not fire
    /// again.
    /// </summary>
    public void ApplyIoConfigSampleRateSelection(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
        {
            return;
        }

        var pref = IoSampleRatePolicy.ParseDisplay(display);
        var localized = FormatLocalizedSampleRateOption(pref);
        if (string.Equals(SelectedSampleRate, localized, StringComparison.Ordinal))
        {
            return;
        }

        SelectedSampleRate = localized;
    }

    internal static string FormatLocalizedSampleRateOption(IoSampleRatePreference preference) =>
        preference switch
        {
            IoSampleRatePreference.Rate44100 => Loc.T("IoSampleRate_44100"),
            IoSampleRatePreference.Rate48000 => Loc.T("IoSampleRate_48000Recommended"),
            _ => Loc.T("IoSampleRate_Auto")
        };

    /// <summary>
    /// Rebuilds the option list, then re-selects the localized text for the preference parsed from
    /// the current selection, so the choice survives the rebuild.
    /// </summary>
    internal void RefreshSampleRateComboOptions()
    {
        SampleRates.Clear();
        foreach (var option in IoSampleRateOptions)
        {
            SampleRates.Add(option);
        }

        SelectedSampleRate = FormatLocalizedSampleRateOption(CurrentSampleRatePreference);
    }

    /// <summary>
    /// A sample-rate change invalidates committed routing and the beta I/O check, and tells the
    /// user through a toast to apply routing and check I/O again.
    /// </summary>
    private void InvalidateIoReadyOnSampleRateChanged()
    {
        IoSampleRatePolicy.LogChangeInvalidatedReady();
        DiagnosticLog.CheckIoRouting("[IO-READY-SNAPSHOT] invalidated reason=sample_rate_changed");
        InvalidateIoTestCenterOnRoutingChange();
        ResetBetaIoCheckState(
            "Đổi sample rate — Apply Routing và Check I/O lại.");
        PushToast(
            "Đổi sample rate — bấm Apply Routing và Check I/O lại. " +
            "Calibrate lại loopback/delay nếu cần.");
    }

    /// <summary>
    /// Runs after audio init with the engine's actual rate. It reports a fallback from a preferred
    /// 48 kHz to 44.1 kHz, and otherwise any mismatch between preference and actual rate. The
    /// computed properties are raised by hand because nothing else notifies them when the actual
    /// rate changes.
    /// </summary>
    internal void NotifySampleRateAfterAudioInit(string source)
    {
        SyncCapturePathDiagnosticsFromEngine();
        var actual = ActualSampleRate;
        var pref = CurrentSampleRatePreference;
        var requested = ResolvePreferredSampleRateHzForInit();
        var fallback48 = IoSampleRatePolicy.DidFallbackFromPreferred48(pref, requested, actual);
        IoSampleRatePolicy.LogSessionOpened(pref, requested, actual, source, fallback48,
            fallback48 ? "device_open_failed_48k" : null);
        if (fallback48)
        {
            PushToast("Thiết bị không mở được 48 kHz, đã chuyển sang 44.1 kHz.");
        }

        if (actual > 0 && IoSampleRatePolicy.ShouldNotifyActualRateMismatch(pref, actual))
        {
            // When 48 kHz was forced, the mismatch toast uses the fixed advice message instead of
            // the generic actual-rate line.
            if (TryGetForced48OpenFailureMessage(out var forced48Message))
            {
                PushToast(forced48Message);
            }
            else
            {
                PushToast($"Sample rate thực tế: {actual} Hz");
            }
        }

        OnPropertyChanged(nameof(IoConfigActualSampleRateLine));
        OnPropertyChanged(nameof(ShowIoConfigSampleRateFallbackWarning));
        OnPropertyChanged(nameof(IoConfigSampleRateFallbackWarningLine));
        RefreshAdvancedIoStatusLines();
        IoTestCenterStatusChanged?.Invoke();
        DiagnosticLog.SampleRate($"notify source={source} actual={actual}");
    }

    /// <summary>
    /// This returns true whenever the preference is 48 kHz, whatever the actual rate is. Only the
    /// mismatch branch above calls it, which limits it to failure cases.
    /// </summary>
    internal bool TryGetForced48OpenFailureMessage(out string messageVi)
    {
        messageVi = string.Empty;
        if (CurrentSampleRatePreference != IoSampleRatePreference.Rate48000)
        {
            return false;
        }

        messageVi =
            "Thiết bị không mở được 48 kHz. Hãy mở ASIO Control Panel hoặc chọn 44.1 kHz.";
        return true;
    }

    /// <summary>
    /// Blocks an action only when 48 kHz is preferred and the device is known to run at another
    /// rate. An actual rate of 44100 blocks; an actual rate of 0 (not yet opened) does not.
    /// </summary>
    internal bool TryBlockActionForForced48SampleRate(out string messageVi)
    {
        messageVi = string.Empty;
        if (CurrentSampleRatePreference != IoSampleRatePreference.Rate48000)
        {
            return false;
        }

        if (ActualSampleRate > 0 && ActualSampleRate != 48_000)
        {
            messageVi =
                "Thiết bị không mở được 48 kHz. Hãy mở ASIO Control Panel hoặc chọn 44.1 kHz.";
            return true;
        }

        return false;
    }

    internal void LogSampleRatePolicyStartup()
    {
        IoSampleRatePolicy.LogPreferredPolicyOnce();
    }

    public IoRoutingSnapshot? CommittedIoRoutingSnapshot => _committedIoRoutingSnapshot;

    public event Action? IoTestCenterStatusChanged;
    public event Action? IoConfigLiveMetersChanged;

    /// <summary>
    /// Before the first evaluation there is no result, so this reports not ready and the main
    /// warning shows.
    /// </summary>
    public bool IoTestCenterReadyToMeasure =>
        _ioTestCenterEvaluation?.ReadyToMeasure ?? false;

    public string MainIoReadinessLine =>
        _ioTestCenterEvaluation?.MainStatusLine ?? "I/O chưa sẵn sàng — mở I/O Config để Test.";

    public bool ShowMainIoReadinessWarning => !IoTestCenterReadyToMeasure;

    public string MainIoBadgeMicText =>
        FormatMainBadge("MIC", _ioTestCenterEvaluation?.MicLed ?? "—");

    public string MainIoBadgeOutText =>
        FormatMainBadge("OUT", _ioTestCenterEvaluation?.OutLed ?? "—");

    public string MainIoBadgeRefText =>
        FormatMainBadge("REF", _ioTestCenterEvaluation?.RefLed ?? "—");

    public string MainIoBadgeReadyText =>
        FormatMainBadge("READY", _ioTestCenterEvaluation?.ReadyLed ?? "NO");

    /// <summary>
    /// A change re-evaluates the status, because it affects readiness, and schedules persistence.
    /// Setting the same value does nothing.
    /// </summary>
    public bool IoTestCenterRequireBaselineBeforeMeasure
    {
        get => _ioTestCenterRequireBaselineBeforeMeasure;
        set
        {
            if (_ioTestCenterRequireBaselineBeforeMeasure == value)
            {
                return;
            }

            _ioTestCenterRequireBaselineBeforeMeasure = value;
            RefreshIoTestCenterStatus();
            SchedulePersistUserAppSettings();
        }
    }

    /// <summary>
    /// Sets the applied flag without storing a snapshot or bumping the generation, then
    /// re-evaluates.
    /// </summary>
    public void MarkIoTestCenterRoutingApplied()
    {
        _ioTestCenterRoutingApplied = true;
        RefreshIoTestCenterStatus();
    }

    /// <summary>
    /// Stores the snapshot as given and logs it. It sets no generation and no applied flag, and it
    /// does not refresh the status.
    /// </summary>
    public void CommitIoRoutingSnapshot(IoRoutingSnapshot snapshot)
    {
        _committedIoRoutingSnapshot = snapshot;
        IoConfigChannelRoutingHelper.LogCommittedRoutingSnapshot(snapshot);
    }

    public bool IsIoTestCenterRoutingApplied => _ioTestCenterRoutingApplied;

    public async Task RunCheckIoFromTestCenterAsync()
    {
        await RunValidateReadyCheckAsync().ConfigureAwait(true);
    }

    public async Task RunTestOutFromTestCenterAsync()
    {
        await RunOutputOnlyTestAsync().ConfigureAwait(true);
    }

    public async Task RunTestMicFromTestCenterAsync()
    {
        await RunMicOnlyTestAsync().ConfigureAwait(true);
    }

    public async Task RunTestRefFromTestCenterAsync()
    {
        await RunRefOnlyTestAsync().ConfigureAwait(true);
    }

    public async Task RunOutInTestFromTestCenterAsync()
    {
        await RunCableLoopbackDiagnosticAsync().ConfigureAwait(true);
    }

    public async Task RunCalibrateBaselineFromTestCenterAsync()
    {
        await RunCableLoopbackCalibrationAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Clipboard failures are caught, logged with their message, and reported to the user instead
    /// of being thrown.
    /// </summary>
    public void CopyIoTestCenterLog()
    {
        try
        {
            System.Windows.Clipboard.SetText(ZenveTecDiag.GetDump());
            PushToast("Đã copy I/O log vào clipboard.");
        }
        catch (Exception ex)
        {
            DiagnosticLog.IoTestCenter($"copy_log_failed {ex.Message}");
            PushToast("Không copy được I/O log.");
        }
    }

    /// <summary>
    /// Callers that already hold validation results can pass them in to avoid recomputing. Missing
    /// ones are built from the current channel lists. The committed snapshot is checked first so
    /// that validation and the snapshot agree.
    /// </summary>
    internal void RefreshIoTestCenterStatus(
        IoConfigRoutingValidation? inputValidation = null,
        IoConfigRoutingValidation? outputValidation = null)
    {
        EnsureCommittedIoRoutingSnapshotIsCurrent();
        var valIn = inputValidation
            ?? IoConfigChannelRoutingHelper.ValidateInputRouting(BuildIoConfigChannelListForValidation(isInput: true), this);
        var valOut = outputValidation
            ?? IoConfigChannelRoutingHelper.ValidateOutputRouting(BuildIoConfigChannelListForValidation(isInput: false), this);
        var snapshot = BuildIoTestCenterSnapshot(valIn, valOut);
        _ioTestCenterEvaluation = IoTestCenterStatusHelper.Evaluate(snapshot);
        IoTestCenterStatusHelper.LogStatus(snapshot, _ioTestCenterEvaluation);
        NotifyIoTestCenterUiChanged();
        IoTestCenterStatusChanged?.Invoke();
    }

    internal void InvalidateIoTestCenterOnRoutingChange()
    {
        _ioTestCenterRoutingApplied = false;
        _committedIoRoutingSnapshot = null;
        ResetIoTestCenterChannelProbesOnRoutingChange();
        RefreshIoTestCenterStatus();
    }

    /// <summary>
    /// The gate always passes when the main screen shows its own I/O test controls. Otherwise it
    /// re-evaluates, and if routing is not ready it rebuilds the validations to produce the block
    /// reason, shows it as a modal error, logs it, and returns false.
    /// </summary>
    private bool TryIoTestCenterMeasureGate(string contextLabel, out string blockMessage)
    {
        blockMessage = string.Empty;
        if (!CleanOperatorUiPolicy.HideIoTestControlsOnMain)
        {
            return true;
        }

        RefreshIoTestCenterStatus();

        if (IoTestCenterReadyToMeasure)
        {
            return true;
        }

        var valIn = IoConfigChannelRoutingHelper.ValidateInputRouting(BuildIoConfigChannelListForValidation(isInput: true), this);
        var valOut = IoConfigChannelRoutingHelper.ValidateOutputRouting(BuildIoConfigChannelListForValidation(isInput: false), this);
        var gateSnapshot = BuildIoTestCenterSnapshot(valIn, valOut);
        blockMessage = IoReadinessGateHelper.BuildMeasureBlockMessage(gateSnapshot);
        var checkMessage = "Chưa sẵn sàng đo: " + blockMessage;
        ShowUserFacingError(
            UserFacingErrorAdvisor.BuildCheckIoFailed(checkMessage, checkMessage,
                BuildBetaIoCheckGateTechnicalDetail(contextLabel)),
            modal: true,
            useAudioLog: false);
        DiagnosticLog.Measure($"[MEASURE-GATE] blockReason={blockMessage} [{contextLabel}]");
        return false;
    }

    /// <summary>
    /// Builds the readiness fingerprint from devices, resolved channels, reference mode, sample
    /// rate, backend, capture mode and ASIO driver. The rate comes from the capture format when
    /// present, otherwise from the selection. The backend name falls back to the adapter kind.
    /// </summary>
    private string BuildIoTestCenterFingerprint()
    {
        var fs = _audioEngine.CaptureWaveFormat?.SampleRate
            ?? (int)ParseSampleRateHz(SelectedSampleRate);
        var asio = SelectedAsioDriverName;
        var mic = SelectedMicDeviceId;
        var @out = SelectedOutputDeviceId;
        var micCh = ((IIoConfigRoutingSink)this).ResolveMicInputChannelIndex();
        var outCh = ((IIoConfigRoutingSink)this).ResolveExcitationOutputChannelIndex();
        var refIn = ((IIoConfigRoutingSink)this).ResolveRefInputChannelIndex();
        var internalRef = ((IIoConfigRoutingSink)this).UsesInternalRefPlayback;
        var sr = fs;
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        var captureMode = _audioEngine.CaptureShareModeLabel;
        return IoTestCenterStatusHelper.BuildFingerprint(
            mic, @out, micCh, outCh, refIn, internalRef, sr, backend, captureMode, asio);
    }

    /// <summary>
    /// A peak counts as clipping at -6 dBFS or above: -4 clips, -8 does not. A NaN or infinite
    /// peak, for example when nothing has been measured yet, never counts.
    /// </summary>
    private bool IsIoTestCenterClipDetected() =>
        double.IsFinite(_betaIoCheckMicPeakDbFs) && _betaIoCheckMicPeakDbFs >= -6d;

    /// <summary>
    /// ASIO uses numbered channels, while WASAPI uses wave channels from the discovery service.
    /// Roles and the in-use flag are marked only after routing has been applied, so unapplied
    /// routing validates as a list with no roles. Indices outside the list, including -1, are
    /// skipped.
    /// </summary>
    internal IList<AudioChannelInfo> BuildIoConfigChannelListForValidation(bool isInput)
    {
        IIoConfigRoutingSink sink = this;
        var count = ResolveIoValidationChannelCount(isInput, sink);
        var channels = sink.IsSmaartAsioMeasurementSetup
            ? BuildAsioValidationChannels(
                isInput ? AudioDeviceDirection.Input : AudioDeviceDirection.Output,
                count)
            : isInput
                ? AudioDeviceDiscoveryService.BuildWaveChannels(AudioDeviceDirection.Input, count).ToList()
                : AudioDeviceDiscoveryService.BuildWaveChannels(AudioDeviceDirection.Output, count).ToList();

        if (isInput)
        {
            if (!_ioTestCenterRoutingApplied)
            {
                return channels;
            }

            var mic = sink.ResolveMicInputChannelIndex();
            if (mic >= 0 && mic < channels.Count)
            {
                channels[mic].InputRole = IoInputChannelRole.Mic;
                channels[mic].IsChannelInUse = true;
            }

            // A reference input role is marked only for an external reference or ASIO, because an
            // internal WASAPI reference occupies no input channel.
            if (!sink.UsesInternalRefPlayback || IsSmaartAsioMeasurementSetup)
            {
                var refIn = sink.ResolveRefInputChannelIndex();
                if (refIn >= 0 && refIn < channels.Count)
                {
                    channels[refIn].InputRole = IoInputChannelRole.Ref;
                    channels[refIn].IsChannelInUse = true;
                }
            }

            return channels;
        }

        if (!_ioTestCenterRoutingApplied)
        {
            return channels;
        }

        var exc = sink.ResolveExcitationOutputChannelIndex();
        if (exc >= 0 && exc < channels.Count)
        {
            channels[exc].OutputRole = IoOutputChannelRole.ExcitationOut;
            channels[exc].IsChannelInUse = true;
        }

        // The reference output role follows the same rule as the reference input above.
        if (!sink.UsesInternalRefPlayback || IsSmaartAsioMeasurementSetup)
        {
            var refOut = sink.ResolveReferenceOutputChannelIndex();
            if (refOut >= 0 && refOut < channels.Count)
            {
                channels[refOut].OutputRole = IoOutputChannelRole.RefOut;
                channels[refOut].IsChannelInUse = true;
            }
        }

        return channels;
    }

    /// <summary>
    /// WASAPI always validates two channels. For ASIO the count is the highest assigned index plus
    /// one, clamped to the range from 2 to max(2, AsioChannelOptionCount), using committed indices
    /// when a snapshot exists and draft ones otherwise. With indices 0 and 5: 8 options gives 6, 4
    /// options gives 4. With both indices at -1, the default of 0 yields 1, which is clamped to 2.
    /// </summary>
    private int ResolveIoValidationChannelCount(bool isInput, IIoConfigRoutingSink sink)
    {
        if (!sink.IsSmaartAsioMeasurementSetup)
        {
            return 2;
        }

        if (_committedIoRoutingSnapshot is { } committed)
        {
            var indices = isInput
                ? new[] { committed.MicInputChannelIndex, committed.RefInputChannelIndex }
                : new[] { committed.SpeakerOutputChannelIndex, committed.RefSendOutputChannelIndex };
            var maxIndex = indices.Where(i => i >= 0).DefaultIfEmpty(0).Max();
            return Math.Clamp(maxIndex + 1, 2, Math.Max(2, AsioChannelOptionCount));
        }

        var draftIndices = isInput
            ? new[] { sink.ResolveMicInputChannelIndex(), sink.ResolveRefInputChannelIndex() }
            : new[] { sink.ResolveExcitationOutputChannelIndex(), sink.ResolveReferenceOutputChannelIndex() };
        var draftMax = draftIndices.Where(i => i >= 0).DefaultIfEmpty(0).Max();
        return Math.Clamp(
            draftMax + 1,
            2,
            Math.Max(2, AsioChannelOptionCount));
    }

    /// <summary>
    /// Each channel's index equals its list position, matching the role lookup above. Labels use an
    /// IN or OUT prefix by direction.
    /// </summary>
    private static List<AudioChannelInfo> BuildAsioValidationChannels(AudioDeviceDirection direction, int count)
    {
        var prefix = direction == AudioDeviceDirection.Input ? "IN" : "OUT";
        var channels = new List<AudioChannelInfo>(count);
        for (var i = 0; i < count; i++)
        {
            channels.Add(
                new AudioChannelInfo
                {
                    ChannelIndex = i,
                    Direction = direction,
                    ChannelName = IoChannelLabelHelper.FormatAsioChannelLabel(prefix, i),
                    UsesAsioNumberedMeterLabels = true
                });
        }

        return channels;
    }

    /// <summary>
    /// A failure shows the stored probe text. The idle state and any other unlisted state fall back
    /// to the beta I/O check pill text. Only the mic status has a Warning case.
    /// </summary>
    private string ResolveIoTestCenterMicStatusText() =>
        _micProbeState switch
        {
            IoTestCenterChannelProbeState.Testing => "Testing",
            IoTestCenterChannelProbeState.Ok => "OK",
            IoTestCenterChannelProbeState.Warning => "Warning",
            IoTestCenterChannelProbeState.Timeout => "Timeout",
            IoTestCenterChannelProbeState.Fail => _micProbeStatusText,
            _ => BetaIoCheckMicPillText
        };

    /// <summary>
    /// An OK result shows the stored probe text when one exists. A warning state has no case here,
    /// so it falls back to the beta check pill.
    /// </summary>
    private string ResolveIoTestCenterOutStatusText() =>
        _outProbeState switch
        {
            IoTestCenterChannelProbeState.Testing => "Testing",
            IoTestCenterChannelProbeState.Ok => string.IsNullOrWhiteSpace(_outProbeStatusText) ? "OK" : _outProbeStatusText,
            IoTestCenterChannelProbeState.Timeout => "Timeout",
            IoTestCenterChannelProbeState.Fail => _outProbeStatusText,
            _ => BetaIoCheckOutPillText
        };

    /// <summary>
    /// An OK result names the reference mode, as resolved by IsInternalRefForIoTestCenter.
    /// </summary>
    private string ResolveIoTestCenterRefStatusText() =>
        _refProbeState switch
        {
            IoTestCenterChannelProbeState.Testing => "Testing",
            IoTestCenterChannelProbeState.Ok => IsInternalRefForIoTestCenter() ? "Internal OK" : "External OK",
            IoTestCenterChannelProbeState.Timeout => "Timeout",
            IoTestCenterChannelProbeState.Fail => _refProbeStatusText,
            _ => BetaIoCheckRefPillText
        };

    /// <summary>
    /// The reference counts as internal only in standard WASAPI without an external reference, so
    /// ASIO always reports an external reference.
    /// </summary>
    private bool IsInternalRefForIoTestCenter() =>
        IsStandardWasapiMeasurementSetup && !OperatorWasapiUsesExternalRef;

    /// <summary>
    /// Joins label and value with a space: "MIC" and "OK" give "MIC OK".
    /// </summary>
    private static string FormatMainBadge(string label, string value) => $"{label} {value}";
}
