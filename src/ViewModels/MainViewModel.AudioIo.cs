/*
 * Tracks which activity owns the shared audio engine session: sweep measurement, live monitors or
 * Check I/O. It also keeps the ASIO driver list, the selected driver and the pinned endpoint ids
 * consistent, and raises device alerts. A measure run starts with PrepareAsioSessionForMeasureRun
 * and ends in TryTeardownAsioSessionAfterMeasure. That end step either hands the session to a
 * monitor owner or stops audio. The ASIO duplex is then reset only when
 * ShouldKeepAsioSessionAliveAfterMeasure finds nothing still using it. Driver changes from
 * RefreshAsioDriverList and OnSelectedAsioDriverNameChangedCore funnel into
 * InvalidateIoStateOnAsioDriverChange, and the _asioDriverReconcileDepth counter suppresses that
 * invalidation while the code rewrites the selection itself.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Ui;
using MineLix.Services.Diagnostics;
using MineLix.Services.OperatorMeasurement;

namespace MineLix.ViewModels;

/// <summary>
/// Audio device, backend, and live-monitor helpers kept in a dedicated partial to reduce churn in MainViewModel.cs.
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// Acts only while SweepMeasure owns the session and no measure run or run gate is busy. When
    /// the policy resolves None, the owner stays SweepMeasure, and the teardown path decides what
    /// happens next.
    /// </summary>
    private void HandoffSweepMeasureSessionToMonitor(string reason)
    {
        if (AudioSessionOwner != AudioSessionOwner.SweepMeasure)
            return;
        if (IsMeasuring || IsMeasureRunGateBusy)
            return;

        var next = AudioSessionHandoffPolicy.ResolveMonitorOwnerAfterMeasure(
            LiveRtaMonitorRequested,
            IsPinkRtaLiveDisplayActive(),
            AmbientRtaLiveEnabled,
            HasExplicitLiveMonitorConsumer());
        // If the policy finds no monitor owner but the engine is still capturing for an explicit
        // live-monitor consumer, the input monitor's owner is used instead, so the running capture
        // is not left without an owner.
        if (next == AudioSessionOwner.None && _audioEngine.IsCapturing && HasExplicitLiveMonitorConsumer())
            next = ResolveInputMonitorSessionOwner();

        if (next == AudioSessionOwner.None)
            return;

        SetAudioSessionOwner(next, reason);
        // The log names SweepMeasure as the previous owner because the guard above guarantees it
        // was.
        DiagnosticLog.InputMonitor($"session_handoff from={AudioSessionOwner.SweepMeasure} to={next} reason={reason}");
        LogAsioLifecycle($"handoff owner={AudioSessionOwner.SweepMeasure}->{next} reason={reason}");
    }

    /// <summary>
    /// Arms measure I/O from an already running engine when possible. The ASIO duplex is reset only
    /// when the current I/O cannot be reused. SweepMeasure always ends up as owner. The
    /// "measure_session_open begin" log pairs with the end line written by
    /// MarkMeasureAsioSessionOpenComplete.
    /// </summary>
    private void PrepareAsioSessionForMeasureRun()
    {
        LogAsioLifecycle("measure_prepare begin");
        var owner = AudioSessionOwner;
        if (owner is not (AudioSessionOwner.None or AudioSessionOwner.SweepMeasure))
            LogAsioLifecycle($"stop_existing owner={owner}");

        if (!CanReuseMeasureIoForCurrentSelection())
        {
            // A soft arm needs both endpoints selected, both directions initialized, a capture
            // rate equal to the parsed selected rate and a Noise/TF or pink-noise run. For
            // example, capture at 44100 with 48000 selected skips the arm, so the duplex gets
            // reset below.
            if (SelectedMic != null
                && SelectedOutput != null
                && _audioEngine.IsOutputInitialized
                && _audioEngine.IsCaptureInitialized
                && _audioEngine.CaptureWaveFormat?.SampleRate == (int)ParseSampleRateHz(SelectedSampleRate)
                && (IsNoiseTfOperatorMode() || IsPinkNoiseSignalType(SelectedSignalType)))
            {
                ArmMeasureIoFromCurrentSelection();
                LogAsioLifecycle("soft_arm_from_live_engine");
            }
        }

        // Re-checked after the soft arm, since arming may have made the I/O reusable and so avoid
        // the duplex reset.
        if (CanReuseMeasureIoForCurrentSelection())
            LogAsioLifecycle("skip_duplex_reset reason=io_reusable");
        else
        {
            LogAsioLifecycle("teardown_before_measure begin");
            TryResetAsioDuplexForNewMeasure();
            LogAsioLifecycle("teardown_before_measure end");
        }
        SetAudioSessionOwner(AudioSessionOwner.SweepMeasure, "measure_prepare");
        LogAsioLifecycle("measure_session_open begin");
    }

    private void MarkMeasureAsioSessionOpenComplete()
    {
        LogAsioLifecycle("measure_session_open end");
    }

    /// <summary>
    /// Any running activity keeps the session: a measure, a busy run gate, analysis, FIR verify,
    /// cable tests or the cal tone. After that come pink-stop reasons, Pink or Noise/TF operator
    /// modes with a mic selected, and explicit monitor consumers; otherwise the result is false.
    /// Both the after-measure path and TryTeardownAsioDuplexIfIdle call this, so changing it
    /// changes every teardown.
    /// </summary>
    private bool ShouldKeepAsioSessionAliveAfterMeasure(string? reason = null)
    {
        if (IsMeasuring)
            return true;
        // The gate flag is read with Volatile.Read so the latest written value is seen. The flag
        // must be set and the gate busy for this check to keep the session.
        if (System.Threading.Volatile.Read(ref _measureRunGateActive) != 0 && IsMeasureRunGateBusy)
            return true;
        if (IsSweepAnalysisRunning || _measurementFlowTracker.Finalizing || _measurementFlowTracker.Preparing)
            return true;
        if (IsFirVerifyRunning)
            return true;
        if (IsCableTestRunning || IsCableLoopbackCalibrationRunning)
            return true;
        if (IsCalTonePlaying)
            return true;
        // Matches "pink stop" anywhere in the reason, ignoring case. "User Pink Stop" matches,
        // while "pink-stop" does not. This applies only with a mic selected.
        if (SelectedMic != null && !string.IsNullOrEmpty(reason)
            && reason.Contains("pink stop", StringComparison.OrdinalIgnoreCase))
            return true;

        // Noise/TF Pink is carrier + central analysis — capture owned by measure/RTA, not Pink Monitor.
        if (SelectedMic != null && !IsMeasuring
            && (IsOperatorPinkNoiseMode() || IsNoiseTfOperatorMode()))
            return true;

        // Sweep-only monitor IO was supplemental; explicit Pink/Meter/Waterfall keeps duplex.
        if (HasExplicitLiveMonitorConsumer())
        {
            // In sweep mode, an explicit consumer keeps the duplex only if the separation policy
            // says capture should survive the sweep. The policy weighs the monitor request now and
            // before the measure. In any other mode an explicit consumer always keeps it.
            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode)
                && !OperatorModeSeparationPolicy.ShouldKeepCaptureAfterSweepMeasure(
                    _operatorMeasurementMode,
                    LiveRtaMonitorRequested,
                    _liveRtaMonitorRequestedBeforeMeasure,
                    IsPinkRtaLiveDisplayActive(),
                    IsPinkAmbientMicMonitorDesired()))
                return false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// When the session is kept, only pink playback stops, and ownership is handed to a monitor.
    /// Otherwise the measure's audio is stopped. In both cases TryTeardownAsioDuplexIfIdle then
    /// re-runs the keep-alive check with the same reason before any duplex reset.
    /// </summary>
    private void TryTeardownAsioSessionAfterMeasure(string reason)
    {
        LogAsioLifecycle($"measure_stop begin reason={reason}");
        if (ShouldKeepAsioSessionAliveAfterMeasure(reason))
        {
            // Pink-specific stop keeps capture while on Pink surfaces; never stop capture for generic Noise+TF run end.
            StopPinkNoisePlaybackOnly();
            // Raising the live RTA request before the handoff lets ResolveMonitorOwnerAfterMeasure
            // see a monitor request for Noise/TF runs.
            if (IsNoiseTfOperatorMode() && !LiveRtaMonitorRequested)
                LiveRtaMonitorRequested = true;
            LogAsioLifecycle($"measure_stop_keep_capture reason={reason}");
            HandoffSweepMeasureSessionToMonitor("measure_complete:" + reason);
        }
        else
        {
            TryStopAudioForMeasure();
        }
        TryTeardownAsioDuplexIfIdle(reason);
    }

    /// <summary>
    /// Resets the duplex without consulting the keep-alive check. A failed reset is logged and
    /// swallowed, and the owner ends as None either way. For a non-ASIO engine, only the owner is
    /// cleared.
    /// </summary>
    private void ForceTeardownAsioDuplexAfterMeasure(string reason)
    {
        if (AudioSessionOwner == AudioSessionOwner.SweepMeasure)
            SetAudioSessionOwner(AudioSessionOwner.None, "measure_complete:" + reason);
        if (_audioEngine is not AsioDuplexAudioEngine asio)
        {
            SetAudioSessionOwner(AudioSessionOwner.None, reason);
            LogAsioLifecycle("owner=None");
            return;
        }

        LogAsioLifecycle($"measure_teardown begin reason={reason}");
        try
        {
            asio.ResetDuplexForMeasure();
            LogAsioLifecycle("measure_teardown end");
        }
        catch (Exception ex)
        {
            LogAsioLifecycle($"measure_teardown failed: {ex.Message}");
        }
        SetAudioSessionOwner(AudioSessionOwner.None, reason);
        LogAsioLifecycle("owner=None");
    }

    /// <summary>
    /// Resets the ASIO duplex only when the keep-alive check returns false. The owner is set to
    /// None even when the reset throws, so a failed reset here never leaves a stale owner.
    /// </summary>
    private void TryTeardownAsioDuplexIfIdle(string reason)
    {
        if (ShouldKeepAsioSessionAliveAfterMeasure(reason))
            return;

        if (_audioEngine is not AsioDuplexAudioEngine asio)
        {
            SetAudioSessionOwner(AudioSessionOwner.None, reason);
            LogAsioLifecycle("owner=None");
            return;
        }

        LogAsioLifecycle($"measure_teardown begin reason={reason}");
        try
        {
            asio.ResetDuplexForMeasure();
            LogAsioLifecycle("measure_teardown end");
        }
        catch (Exception ex)
        {
            LogAsioLifecycle($"measure_teardown failed: {ex.Message}");
        }
        SetAudioSessionOwner(AudioSessionOwner.None, reason);
        LogAsioLifecycle("owner=None");
    }

    /// <summary>
    /// Stops monitor capture and playback. The live mic session stays open while the 1 kHz I/O
    /// check runs. The duplex teardown is attempted only for monitor-type owners, so this never
    /// tears down a session held by a measure or Check I/O.
    /// </summary>
    private void ReleaseInputMonitorAsioSession(string reason)
    {
        _inputMonitorActive = false;
        if (!_isIo1kHzCheckRunning)
            _liveMicMonitor.EndSession(reason);
        TryStopCaptureSafe();
        TryStopPlaybackSafe();
        if (AudioSessionOwner is AudioSessionOwner.IoMonitor
            or AudioSessionOwner.RtaLive or AudioSessionOwner.PinkMonitor)
        {
            TryTeardownAsioDuplexIfIdle(reason);
        }
    }

    /// <summary>
    /// When TryBlockAudioSessionRequest reports the request as blocked, ownership is left unchanged
    /// and no session opens.
    /// </summary>
    private void BeginCheckIoAsioSession(string reason)
    {
        if (TryBlockAudioSessionRequest(AudioSessionOwner.CheckIo, out _))
            return;
        SetAudioSessionOwner(AudioSessionOwner.CheckIo, reason);
        LogAsioLifecycle("checkio_session_open begin");
    }

    /// <summary>
    /// Only the Check I/O owner closes this session: audio stops first, then the duplex is reset if
    /// nothing else keeps it.
    /// </summary>
    private void EndCheckIoAsioSession(string reason)
    {
        if (AudioSessionOwner != AudioSessionOwner.CheckIo)
            return;
        LogAsioLifecycle($"checkio_teardown begin reason={reason}");
        TryStopAudioForMeasure();
        TryTeardownAsioDuplexIfIdle(reason);
        LogAsioLifecycle("checkio_teardown end");
    }

    /// <summary>True while a nested <see cref="EnterAsioDriverReconcileScope"/> is active.</summary>
    internal bool IsAsioDriverReconcileInProgress => _asioDriverReconcileDepth > 0;

    /// <summary>
    /// Callers hold the scope in a using block. RefreshAsioDriverList lifts its own scope by
    /// decrementing _asioDriverReconcileDepth by one, which relies on each scope counting exactly
    /// one level.
    /// </summary>
    internal IDisposable EnterAsioDriverReconcileScope() => new AsioDriverReconcileScope(this);

    /// <summary>Clears stale I/O endpoint + READY state when the saved Beta ASIO driver changes.</summary>
    internal void InvalidateIoStateOnAsioDriverChange(string? oldDriver, string? newDriver)
    {
        // Names compare ignoring case, so a change from "X" to "x" is not treated as a driver
        // change.
        if (string.Equals(oldDriver, newDriver, StringComparison.OrdinalIgnoreCase))
            return;
        // Selection writes made inside the code's own reconcile scopes never invalidate anything.
        if (IsAsioDriverReconcileInProgress)
            return;

        // While audio is active, outside startup and session restore, the change is refused. The
        // old driver's routing is saved, and the selection is set back inside a reconcile scope so
        // this method ignores the reverting write. The operator is then told to stop measuring,
        // RTA or Check I/O first.
        if (IsAudioSessionActive() && !_applicationStartupInProgress && !_restoringSession
            && !string.Equals(oldDriver, newDriver, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(oldDriver))
                SaveAsioRoutingForDriver(oldDriver);
            if (!string.IsNullOrWhiteSpace(oldDriver)
                && OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, oldDriver)
                && !string.Equals(SelectedAsioDriverName, oldDriver, StringComparison.Ordinal))
            {
                using (EnterAsioDriverReconcileScope())
                    SelectedAsioDriverName = oldDriver;
            }

            DiagnosticLog.CheckIoRouting("[IO-DRIVER-CHANGE] blocked reason=audio_active");
            PushToast("Dừng đo / RTA / Check I/O trước khi đổi ASIO driver.");
            return;
        }

        // A blank new driver while the old one is still a valid selection is treated as a
        // transient UI clear, and all state is kept.
        if (string.IsNullOrWhiteSpace(newDriver)
            && !string.IsNullOrWhiteSpace(oldDriver)
            && OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, oldDriver))
        {
            DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] ignore_transient_null_selection");
            return;
        }

        // A change from blank to the last stable driver is a reselect of the same driver, so
        // nothing is invalidated.
        if (!string.IsNullOrWhiteSpace(newDriver)
            && string.IsNullOrWhiteSpace(oldDriver)
            && !string.IsNullOrWhiteSpace(_lastStableAsioDriverName)
            && string.Equals(newDriver, _lastStableAsioDriverName, StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticLog.CheckIoRouting($"[IO-DRIVER-RECONCILE] keep_selected_driver driver={newDriver}");
            return;
        }

        // For a real change, the new driver is recorded as stable (null when blank). Test-center
        // and Beta I/O check state and hints are cleared before routing moves to the new driver,
        // then status is refreshed.
        DiagnosticLog.CheckIoRouting($"[IO-DRIVER-CHANGE] old={oldDriver ?? "—"} new={newDriver ?? "—"}");
        DiagnosticLog.CheckIoRouting("[IO-READY-SNAPSHOT] invalidated reason=asio_driver_changed");
        _lastStableAsioDriverName = string.IsNullOrWhiteSpace(newDriver) ? null : newDriver;
        _lastKnownAsioDriverName = newDriver;
        InvalidateIoTestCenterOnRoutingChange();
        ResetBetaIoCheckState("Đổi ASIO driver — chọn lại routing và Check I/O.");
        _betaIoCheckMicHintLine = string.Empty;
        _betaIoCheckLastStereoDetail = string.Empty;
        SwitchAsioDriverRouting(oldDriver, newDriver);
        RefreshIoTestCenterStatus();
    }

    /// <summary>
    /// Runs only for the ASIO measurement setup and outside reconcile scopes. An empty list counts
    /// as not yet enumerated, so the saved driver is kept. A driver missing from a non-empty list
    /// has its selection and saved routing cleared.
    /// </summary>
    internal void ReconcileSavedAsioDriverIfUnavailable()
    {
        if (!IsSmaartAsioMeasurementSetup || IsAsioDriverReconcileInProgress)
            return;
        if (AsioDriverNames.Count == 0)
            return;

        var selected = SelectedAsioDriverName;
        if (string.IsNullOrWhiteSpace(selected))
            return;
        if (OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, selected))
            return;

        DiagnosticLog.AsioFilter($"saved_driver_missing_or_nc driver=\"{selected}\" action=clear_saved_routing");
        SelectedAsioDriverName = null;
        ClearSavedAsioRoutingAndReadyState();
    }

    /// <summary>Clear pinned WASAPI/ASIO device ids without selecting the first system device.</summary>
    internal void ClearSavedAsioRoutingAndReadyState()
    {
        _pinnedInputDeviceId = null;
        _pinnedOutputDeviceId = null;
        SelectedMicDeviceId = null;
        SelectedOutputDeviceId = null;
        SelectedMic = null;
        SelectedOutput = null;
        InvalidateIoTestCenterOnRoutingChange();
        ResetBetaIoCheckState();
        RefreshOperatorCompactIoDisplay();
        RefreshSafeShellIoDisplay();
    }

    /// <summary>
    /// Setups other than the ASIO measurement setup always count as available.
    /// </summary>
    internal bool IsCurrentAsioDriverAvailable()
    {
        return !IsSmaartAsioMeasurementSetup
               || OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName);
    }

    /// <summary>
    /// Invalidates test-center state when the committed snapshot no longer matches the driver,
    /// apply generation, the four resolved channel indexes, availability or setup kind. It is
    /// skipped with no snapshot, inside a reconcile scope or with an empty driver list, so a
    /// transient empty list never discards a snapshot.
    /// </summary>
    internal void EnsureCommittedIoRoutingSnapshotIsCurrent()
    {
        if (_committedIoRoutingSnapshot == null || IsAsioDriverReconcileInProgress || AsioDriverNames.Count == 0)
            return;
        // Channel indexes are resolved through the IIoConfigRoutingSink view of this view model.
        IIoConfigRoutingSink t = this;
        if (!IoReadySnapshotValidator.IsSnapshotCurrent(
                _committedIoRoutingSnapshot,
                SelectedAsioDriverName,
                _ioRoutingApplyGeneration,
                t.ResolveMicInputChannelIndex(),
                t.ResolveRefInputChannelIndex(),
                t.ResolveExcitationOutputChannelIndex(),
                t.ResolveReferenceOutputChannelIndex(),
                IsCurrentAsioDriverAvailable(),
                IsSmaartAsioMeasurementSetup))
        {
            InvalidateIoTestCenterOnRoutingChange();
        }
    }

    /// <summary>True when at least one ASIO driver is selectable and the driver row may be shown.</summary>
    public bool ShowAsioDriverSelector => IsSmaartAsioMeasurementSetup
        && (AsioDriverNames.Count > 0
            || !string.IsNullOrWhiteSpace(SelectedAsioDriverName)
            || !string.IsNullOrWhiteSpace(_lastStableAsioDriverName));

    /// <summary>
    /// Updates the bound list in place: it trims the tail, overwrites only changed slots and
    /// appends new names. For example, [A,B,C] with new [A,D] removes C, replaces B with D and
    /// leaves A untouched. An empty input clears the list only when allowClearWhenEmpty is set,
    /// because an empty enumeration may be transient.
    /// </summary>
    internal void ReplaceAsioDriverNamesInPlace(System.Collections.Generic.IReadOnlyList<string> names, bool allowClearWhenEmpty)
    {
        if (names.Count == 0)
        {
            if (!allowClearWhenEmpty)
            {
                DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] keep_stale_driver_list reason=transient_empty_enumeration");
                return;
            }
            if (AsioDriverNames.Count == 0)
                return;
            AsioDriverNames.Clear();
            DiagnosticLog.CheckIoRouting("[IO-DRIVER-UI] listCount=0 selected=\"—\"");
            return;
        }
        while (AsioDriverNames.Count > names.Count)
            AsioDriverNames.RemoveAt(AsioDriverNames.Count - 1);
        for (var i = 0; i < names.Count; i++)
        {
            if (i < AsioDriverNames.Count)
            {
                if (!string.Equals(AsioDriverNames[i], names[i], StringComparison.Ordinal))
                    AsioDriverNames[i] = names[i];
            }
            else
                AsioDriverNames.Add(names[i]);
        }

        DiagnosticLog.CheckIoRouting(
            $"[IO-DRIVER-UI] listCount={AsioDriverNames.Count} selected=\"{SelectedAsioDriverName ?? _lastStableAsioDriverName ?? "—"}\"");
    }

    /// <summary>True when the header backend mismatch strip should be shown.</summary>
    public bool ShowBackendMismatchBanner => !string.IsNullOrWhiteSpace(BackendMismatchBannerText);

    /// <summary>
    /// RefreshAudioBackendUiOptions(true) already refreshes the driver list before building
    /// options, and both refreshes skip availability probing. The selected option is matched only
    /// after the options exist.
    /// </summary>
    internal void InitializeAudioBackendUi()
    {
        RefreshAudioBackendUiOptions(true);
        RefreshAsioDriverList(false);
        SyncSelectedAudioBackendUiOptionFromName();
        UpdateBackendMismatchBanner();
    }

    /// <summary>
    /// Backend options depend on the ASIO driver count, so the list is refreshed first when
    /// requested. Options are rebuilt from scratch on each call.
    /// </summary>
    internal void RefreshAudioBackendUiOptions(bool refreshAsioDriverList = true)
    {
        if (refreshAsioDriverList)
            RefreshAsioDriverList();
        AudioBackendUiOptions.Clear();
        foreach (var opt in AudioBackendUiCatalog.BuildOptions(AsioDriverNames.Count))
            AudioBackendUiOptions.Add(opt);
    }

    /// <summary>
    /// Runs inside a reconcile scope so its own selection writes skip invalidation. Probing builds
    /// an AsioChannelQueryHelper and is skipped during view-model init and app startup, where only
    /// installed names are read. Any enumeration failure becomes an empty list.
    /// </summary>
    internal void RefreshAsioDriverList(bool probeAvailability = false)
    {
        using var scope = EnterAsioDriverReconcileScope();
        var prevDriver = SelectedAsioDriverName ?? _lastStableAsioDriverName;
        System.Collections.Generic.IReadOnlyList<string> rawNames;
        try
        {
            // App launch / RefreshMeasurementSetupUi must not construct short-lived AsioOut probes.
            if (probeAvailability && !_mainViewModelInitializing && !_applicationStartupInProgress)
            {
                using var channelQueryHelper = new AsioChannelQueryHelper();
                rawNames = AsioDriverAvailabilityCatalog.GetAvailableDriverNames(channelQueryHelper, ShowUnavailableAsioDrivers);
            }
            else
            {
                if (probeAvailability || ShowUnavailableAsioDrivers)
                    DiagnosticLog.AsioFilter("driver_list_installed_names_only reason=startup_or_ui_safe skip_probe_all=true");
                rawNames = AsioDriverAvailabilityCatalog.GetInstalledDriverNames();
            }
        }
        catch
        {
            rawNames = Array.Empty<string>();
        }
        ReplaceAsioDriverNamesInPlace(
            System.Linq.Enumerable.ToList(rawNames),
            allowClearWhenEmpty: string.IsNullOrWhiteSpace(prevDriver));
        // Reached when the list is empty, either already or because it was allowed to clear. The
        // status line is blanked, saved-driver reconcile still runs and the method returns early.
        if (AsioDriverNames.Count == 0)
        {
            AsioDriverStatusLine = string.Empty;
            if (!string.IsNullOrWhiteSpace(prevDriver))
                DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] ignore_transient_empty_driver_list");
            ReconcileSavedAsioDriverIfUnavailable();
            RefreshMeasurementSetupUi();
            return;
        }

        AsioDriverStatusLine = $"{AsioDriverNames.Count} ASIO driver(s) available.";
        // A previous driver (selected, or else last stable) that is still listed is restored. For
        // example, a transiently cleared selection with last stable "X" in the list is set back to
        // "X".
        if (!string.IsNullOrWhiteSpace(prevDriver) && AsioDriverNames.Contains(prevDriver))
        {
            if (!string.Equals(SelectedAsioDriverName, prevDriver, StringComparison.Ordinal))
                SelectedAsioDriverName = prevDriver;
            else
                DiagnosticLog.CheckIoRouting($"[IO-DRIVER-RECONCILE] keep_selected_driver driver={prevDriver}");
        }
        else if (string.IsNullOrWhiteSpace(SelectedAsioDriverName) || !AsioDriverNames.Contains(SelectedAsioDriverName))
        {
            var preferred = ResolvePreferredAsioDriverName();
            if (!string.Equals(SelectedAsioDriverName, preferred, StringComparison.Ordinal))
            {
                var prev = SelectedAsioDriverName;
                SelectedAsioDriverName = preferred;
                // Invalidation runs only when a different non-blank driver is replaced; a change
                // from blank to preferred needs none.
                if (!string.IsNullOrWhiteSpace(prev) && !string.Equals(prev, preferred, StringComparison.OrdinalIgnoreCase))
                {
                    // This method's own reconcile scope is lifted for the call so the invalidation runs.
                    _asioDriverReconcileDepth--;
                    try
                    {
                        InvalidateIoStateOnAsioDriverChange(prev, preferred);
                    }
                    finally
                    {
                        _asioDriverReconcileDepth++;
                    }
                }
            }
        }

        // _lastStableAsioDriverName follows every non-blank selection this refresh leaves in
        // place.
        if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
            _lastStableAsioDriverName = SelectedAsioDriverName;

        ReconcileSavedAsioDriverIfUnavailable();
        RefreshMeasurementSetupUi();
    }

    /// <summary>
    /// An empty list yields an empty string. Otherwise the driver name from saved settings, null
    /// when no settings load, is passed to the helper with the list.
    /// </summary>
    private string ResolvePreferredAsioDriverName()
    {
        if (AsioDriverNames.Count == 0)
            return string.Empty;
        var saved = AppSettingsStore.LoadIfExists()?.AsioDriverName;
        return MeasurementSetupHelper.ResolvePreferredAsioDriver(AsioDriverNames, saved);
    }

    /// <summary>
    /// Falls back to the first option when none matches the parsed backend kind, and to null when
    /// there are no options.
    /// </summary>
    private void SyncSelectedAudioBackendUiOptionFromName()
    {
        var kind = AudioBackendFactory.ParseOrDefault(SelectedAudioBackendName);
        SelectedAudioBackendUiOption = AudioBackendUiOptions.FirstOrDefault(o => o.Kind == kind)
                                       ?? AudioBackendUiOptions.FirstOrDefault();
    }

    /// <summary>
    /// Compares against _lastKnownAsioDriverName, not the property. A blank value replacing a known
    /// driver is reverted when inside a reconcile scope, when the list is empty or when the old
    /// driver is still valid. A valid selection pins the driver's endpoint ids and requests a
    /// device refresh, unless inside a reconcile scope or unchanged.
    /// </summary>
    private void OnSelectedAsioDriverNameChangedCore(string? value)
    {
        var prevDriver = _lastKnownAsioDriverName;
        if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(prevDriver)
            && (IsAsioDriverReconcileInProgress || AsioDriverNames.Count == 0
                || OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, prevDriver)))
        {
            DiagnosticLog.CheckIoRouting("[IO-DRIVER-RECONCILE] ignore_transient_null_selection");
            if (!string.Equals(SelectedAsioDriverName, prevDriver, StringComparison.Ordinal))
            {
                using (EnterAsioDriverReconcileScope())
                    SelectedAsioDriverName = prevDriver;
            }

            // Keeps the previous driver as last known, so the next change compares against it
            // rather than the blank.
            _lastKnownAsioDriverName = prevDriver;
            return;
        }

        _lastKnownAsioDriverName = value;
        if (!string.Equals(prevDriver, value, StringComparison.OrdinalIgnoreCase)
            && (!string.IsNullOrWhiteSpace(prevDriver) || !string.IsNullOrWhiteSpace(value)))
        {
            InvalidateIoStateOnAsioDriverChange(prevDriver, value);
        }

        // Re-read because the invalidation above may set the selection back, as on the
        // audio-active path. Later steps therefore use the actual current value.
        var selected = SelectedAsioDriverName;
        _lastKnownAsioDriverName = selected;

        if (!string.IsNullOrWhiteSpace(selected))
        {
            if (!OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, selected))
            {
                if (IsAsioDriverReconcileInProgress || AsioDriverNames.Count == 0)
                {
                    DiagnosticLog.CheckIoRouting(
                        $"[IO-DRIVER-RECONCILE] defer_select_validation driver=\"{selected}\" reason=driver_list_not_ready");
                    // While the list is not ready, the unverified name is kept as stable so a
                    // later refresh can restore it.
                    _lastStableAsioDriverName = selected;
                    return;
                }

                DiagnosticLog.AsioFilter($"select_blocked driver=\"{selected}\" reason=not_available");
                using (EnterAsioDriverReconcileScope())
                    SelectedAsioDriverName = AsioDriverNames[0];
                return;
            }

            _lastStableAsioDriverName = selected;
            SyncAsioDriverToPinnedDeviceIds(selected);
            if (!IsAsioDriverReconcileInProgress
                && !string.Equals(prevDriver, selected, StringComparison.OrdinalIgnoreCase))
                RequestRefreshAudioDevices();
        }

        UpdateBackendMismatchBanner();
        RefreshSafeShellIoDisplay();
        RefreshMeasurementSetupUi();
        if (!IsAsioDriverReconcileInProgress)
            InvalidateBetaIoCheckIfRoutingChanged();
        EnsureCommittedIoRoutingSnapshotIsCurrent();
        OpenAsioControlPanelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Input and output ids both derive from the driver's installed index. A driver with no
    /// installed index leaves the pinned ids unchanged.
    /// </summary>
    private void SyncAsioDriverToPinnedDeviceIds(string driverName)
    {
        if (!AsioDriverAvailabilityCatalog.TryGetInstalledDriverIndex(driverName, out var driverIndex))
            return;

        _pinnedOutputDeviceId = AsioEndpointIds.OutputId(driverIndex);
        _pinnedInputDeviceId = AsioEndpointIds.InputId(driverIndex);
        SelectedOutputDeviceId = _pinnedOutputDeviceId;
        SelectedMicDeviceId = _pinnedInputDeviceId;
        DiagnosticLog.CheckIoRouting(
            $"[IO-DRIVER-INDEX] driver=\"{driverName}\" installedIndex={driverIndex} inputId={_pinnedInputDeviceId} outputId={_pinnedOutputDeviceId}");
        EnsureOperatorIoEndpointItemsResolved();
    }

    /// <summary>
    /// The text is always cleared, so ShowBackendMismatchBanner reads false after any call.
    /// </summary>
    internal void UpdateBackendMismatchBanner()
    {
        BackendMismatchBannerText = string.Empty;
    }

    /// <summary>
    /// Passes the setup kind, selected backend name, the adapter's actual backend kind and the
    /// driver list to the preflight gate. blockingMessage carries whatever the gate sets.
    /// </summary>
    internal bool TryValidateAudioBackendForMeasure(out string? blockingMessage)
    {
        return AudioBackendPreflightGate.TryValidateForMeasure(
            SelectedMeasurementSetupKind,
            SelectedAudioBackendName,
            _audioBackendAdapter.Kind,
            AsioDriverNames,
            out blockingMessage);
    }
    private string ResolveActiveAudioDeviceLabel()
    {
        return AudioIoAlertMessageHelper.ResolveActiveDeviceLabel(
            IsSmaartAsioMeasurementSetup,
            SelectedAsioDriverName,
            SelectedOutput?.DisplayName);
    }

    /// <summary>
    /// Does nothing when user alerts are disabled. The device label is stored in
    /// _audioIoWatchDeviceLabel so the reconnect alert can name the same device. Status text
    /// differs for a stopped measure and a stopped monitor, and the alert auto-dismisses after
    /// AudioIoAlertDisconnectDismissSeconds.
    /// </summary>
    private void ShowAudioIoDisconnectedAlert(string? detailReason, bool wasMeasuring)
    {
        if (!AudioIoUserAlertPolicy.Enabled)
            return;

        _audioIoWatchDeviceLabel = ResolveActiveAudioDeviceLabel();
        AudioIoAlertDeviceLabel = _audioIoWatchDeviceLabel;
        AudioIoAlertKind = AudioIoAlertKind.Disconnected;
        AudioIoAlertTitle = AudioIoAlertMessageHelper.FormatDisconnectedTitle();
        AudioIoAlertMessage = AudioIoAlertMessageHelper.FormatDisconnectedMessage(_audioIoWatchDeviceLabel, wasMeasuring);
        IsAudioIoAlertVisible = true;
        var statusBar = AudioIoAlertMessageHelper.FormatStatusBarDisconnected(_audioIoWatchDeviceLabel);
        AudioDeviceStatus = statusBar;
        StatusMessage = wasMeasuring
            ? "Đo bị dừng — " + _audioIoWatchDeviceLabel + " bị rút ra."
            : "Monitor dừng — " + _audioIoWatchDeviceLabel + " bị rút ra.";
        PushToast(AudioIoAlertTitle + ": " + _audioIoWatchDeviceLabel);
        LogUserFacingAudioError(UserFacingErrorAdvisor.BuildAudioDeviceDisconnected(
            $"device={_audioIoWatchDeviceLabel} wasMeasuring={wasMeasuring} reason={detailReason ?? "—"}"));
        StartAudioIoAlertDismissTimer(AudioIoAlertDisconnectDismissSeconds);
    }

    /// <summary>
    /// Reuses the label saved at disconnect, falling back to the current active label. The device
    /// status shows both endpoint names when both are selected. The alert dismisses after 7
    /// seconds.
    /// </summary>
    private void ShowAudioIoReconnectedAlert()
    {
        if (!AudioIoUserAlertPolicy.Enabled)
            return;

        var label = string.IsNullOrWhiteSpace(_audioIoWatchDeviceLabel)
            ? ResolveActiveAudioDeviceLabel()
            : _audioIoWatchDeviceLabel;
        AudioIoAlertDeviceLabel = label;
        AudioIoAlertKind = AudioIoAlertKind.Reconnected;
        AudioIoAlertTitle = AudioIoAlertMessageHelper.FormatReconnectedTitle();
        AudioIoAlertMessage = AudioIoAlertMessageHelper.FormatReconnectedMessage(label);
        IsAudioIoAlertVisible = true;
        var statusBar = AudioIoAlertMessageHelper.FormatStatusBarReconnected(label);
        AudioDeviceStatus = SelectedMic != null && SelectedOutput != null
            ? "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName)
            : statusBar;
        StatusMessage = statusBar;
        PushToast(AudioIoAlertTitle + ": " + label);
        StartAudioIoAlertDismissTimer(7.0);
    }

    /// <summary>
    /// One timer is created lazily and reused. The handler is removed and re-added so repeated
    /// calls leave a single subscription, and Stop then Start restarts the countdown so each new
    /// alert gets its full duration.
    /// </summary>
    private void StartAudioIoAlertDismissTimer(double seconds)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _audioIoAlertDismissTimer ??= new DispatcherTimer();
        _audioIoAlertDismissTimer.Interval = TimeSpan.FromSeconds(seconds);
        _audioIoAlertDismissTimer.Stop();
        _audioIoAlertDismissTimer.Tick -= OnAudioIoAlertDismissTick;
        _audioIoAlertDismissTimer.Tick += OnAudioIoAlertDismissTick;
        _audioIoAlertDismissTimer.Start();
    }

    /// <summary>
    /// Each tick dismisses the alert through DismissAudioIoAlert.
    /// </summary>
    private void OnAudioIoAlertDismissTick(object? sender, EventArgs e)
    {
        DismissAudioIoAlert();
    }
}
