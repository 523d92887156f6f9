/*
 * Restores persisted user settings onto the main view model and runs the audio-device refresh that
 * fills the I/O lists. ApplyUserAppSettings checks each stored value and mostly keeps the current
 * property when a value is empty, unknown or out of range, and it assigns some fields directly. A
 * refresh request passes through TryBeginOperatorIoRefresh and then starts
 * RefreshAudioDevicesAsync without awaiting it. That method lets one refresh in at a time through
 * a semaphore and uses an interlocked flag, so requests that arrive mid-refresh cause exactly one
 * more pass. Enumeration runs on the thread pool, and the result is applied back on the captured
 * context.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using NAudio.CoreAudioApi;
using MineLix.Services.Analysis;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using OxyPlot.Axes;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using NAudio.Wave;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using LineSeries = OxyPlot.Series.LineSeries;
using OxyColor = OxyPlot.OxyColor;
using OxyThickness = OxyPlot.OxyThickness;
using PlotModel = OxyPlot.PlotModel;

namespace MineLix.ViewModels;

public partial class MainViewModel : IDisposable
{
    /// <summary>
    /// Settings are applied in a fixed order because later steps read properties set by earlier
    /// ones: setup inference reads the backend name and routing preset, and the line-mode downgrade
    /// runs after the RTA profile is applied.
    /// </summary>
    private void ApplyUserAppSettings(UserAppSettings s)
    {
        // Only the selected name and the mode text change here. When the stored backend differs
        // from the running adapter, the text tells the operator a restart is needed and the active
        // adapter stays as it is.
        AudioBackendKind backendKind =
            AudioBackendFactory.ParseOrDefault(s.AudioBackendName);
        SelectedAudioBackendName = backendKind.ToString();
        if (backendKind != _audioBackendAdapter.Kind)
        {
            AudioEngineMode =
                $"{_audioBackendAdapter.DisplayName} · restart to apply backend '{backendKind}'";
        }

        // A channel name not found in UpdateChannelOptions is ignored, so the current channel is
        // kept.
        if (!string.IsNullOrWhiteSpace(s.UpdateChannelName)
            && UpdateChannelOptions.Contains(s.UpdateChannelName!))
        {
            SelectedUpdateChannelName = s.UpdateChannelName!;
        }

        // An empty stored id becomes null rather than an empty string, so "no pinned device" has a
        // single representation. The pinned ids also appear in the refresh's selection log.
        if (!string.IsNullOrEmpty(s.MicDeviceId))
            _pinnedInputDeviceId = s.MicDeviceId;
        else
            _pinnedInputDeviceId = null;

        if (!string.IsNullOrEmpty(s.OutputDeviceId))
            _pinnedOutputDeviceId = s.OutputDeviceId;
        else
            _pinnedOutputDeviceId = null;
        // The sample rate is touched only when either field was stored. If neither was stored, the
        // current SelectedSampleRate is kept.
        bool restoredRigRouting = !string.IsNullOrWhiteSpace(s.SelectedSampleRate)
            || s.PreferredSampleRateHz is 44_100 or 48_000;
        if (restoredRigRouting)
        {
            IoSampleRatePreference? parsed = !string.IsNullOrWhiteSpace(s.SelectedSampleRate)
                ? IoSampleRatePolicy.ParseDisplay(s.SelectedSampleRate!)
                : null;
            IoSampleRatePreference normalized;
            // An Auto display value wins. Otherwise a stored 44100 or 48000 Hz wins over the
            // parsed display value: parsed Rate44100 with PreferredSampleRateHz 48000 gives
            // Rate48000. A blank string with 44100 Hz gives Rate44100, and an unparsable string
            // with no valid Hz gives Rate48000.
            if (parsed is IoSampleRatePreference.Auto)
                normalized = IoSampleRatePreference.Auto;
            else if (s.PreferredSampleRateHz is 44_100 or 48_000)
                normalized = s.PreferredSampleRateHz == 44_100
                    ? IoSampleRatePreference.Rate44100
                    : IoSampleRatePreference.Rate48000;
            else
                normalized = parsed ?? IoSampleRatePreference.Rate48000;
            SelectedSampleRate = FormatLocalizedSampleRateOption(normalized);
        }

        if (!string.IsNullOrWhiteSpace(s.SelectedBuffer))
            SelectedBuffer = IoBufferPolicy.NormalizePersistedDisplay(s.SelectedBuffer!);

        // Only reference selections 0, 1 and 2 are accepted. Any other stored value keeps the
        // current one.
        if (s.SweepReferenceSelectionIndex >= 0 && s.SweepReferenceSelectionIndex <= 2)
            SweepReferenceSelectionIndex = s.SweepReferenceSelectionIndex;

        // A missing or negative mic channel becomes 0.
        SweepMicInputChannelIndex = Math.Max(0, s.SweepMicInputChannelIndex ?? 0);
        if (s.WasapiOutputChannelIndex is { } woi && woi >= 0)
            WasapiOutputChannelIndex = woi;
        // An explicit non-negative stored channel wins. Otherwise a stored reference selection of
        // 1 or 2 implies output channel 1. The check reads the raw stored selection, not the
        // property, so an out-of-range stored selection triggers no default.
        if (s.WasapiReferenceOutputChannelIndex is { } wro && wro >= 0)
            WasapiReferenceOutputChannelIndex = wro;
        else if (s.SweepReferenceSelectionIndex is 1 or 2)
            WasapiReferenceOutputChannelIndex = 1;
        // With no explicit input channel, selection 2 maps to input 1 and selection 1 maps to
        // input 0. Any other selection leaves the current index.
        if (s.WasapiRefInputChannelIndex is { } wri && wri >= 0)
            WasapiRefInputChannelIndex = wri;
        else if (s.SweepReferenceSelectionIndex == 2)
            WasapiRefInputChannelIndex = 1;
        else if (s.SweepReferenceSelectionIndex == 1)
            WasapiRefInputChannelIndex = 0;

        // Each ASIO index must satisfy 0 <= index < AsioChannelOptionCount. With a count of 8, a
        // stored 8 is dropped and the current index stays.
        if (s.AsioExcitationOutputChannelIndex is { } aeo
            && aeo >= 0
            && aeo < AsioChannelOptionCount)
            AsioExcitationOutputChannelIndex = aeo;
        if (s.AsioReferenceOutputChannelIndex is { } aro
            && aro >= 0
            && aro < AsioChannelOptionCount)
            AsioReferenceOutputChannelIndex = aro;
        if (s.AsioRefInputChannelIndex is { } ari
            && ari >= 0
            && ari < AsioChannelOptionCount)
            AsioRefInputChannelIndex = ari;
        if (s.AsioMicInputChannelIndex is { } ami
            && ami >= 0
            && ami < AsioChannelOptionCount)
            AsioMicInputChannelIndex = ami;

        // The preset is always assigned, whatever ParsePreset returns for a missing name. When no
        // setup name was stored, the setup kind is inferred from the backend name and preset
        // already assigned above.
        SelectedAudioRoutingPreset =
            AudioRoutingConfigurationService.ParsePreset(s.AudioRoutingPresetName);
        if (!string.IsNullOrWhiteSpace(s.MeasurementSetupName))
            SelectedMeasurementSetupKind =
                MeasurementSetupHelper.ParseSetupName(s.MeasurementSetupName);
        else
        {
            SelectedMeasurementSetupKind = MeasurementSetupHelper.InferFromSettings(
                SelectedAudioBackendName,
                SelectedAudioRoutingPreset.ToString());
        }

        if (!string.IsNullOrWhiteSpace(s.AsioDriverName))
            SelectedAsioDriverName = s.AsioDriverName!;
        // Assigned directly, with no stored-value check.
        ShowUnavailableAsioDrivers = s.ShowUnavailableAsioDrivers;

        if (!string.IsNullOrWhiteSpace(s.SelectedWeighting) &&
            WeightingOptions.Contains(s.SelectedWeighting!))
            SelectedWeighting = s.SelectedWeighting!;

        if (!string.IsNullOrWhiteSpace(s.SelectedTimeWeighting) &&
            TimeWeightingOptions.Contains(s.SelectedTimeWeighting!))
            SelectedTimeWeighting = s.SelectedTimeWeighting!;

        // The offset is always overwritten. The reference input is overwritten only when one was
        // stored.
        SplOffsetDb = s.SplOffsetDb;
        if (s.SplReferenceSplInput != null)
            SplReferenceSplInput = s.SplReferenceSplInput;

        SplWorkflowCalibrated = s.SplWorkflowCalibrated;
        // The calibration block is built by merging the legacy fields of the same settings object,
        // so older settings files still yield a calibration.
        ApplyMicSplCalibrationFromSettings(
            MicSplCalibrationSettingsHelper.MergeFromLegacy(s));

        if (!string.IsNullOrWhiteSpace(s.SelectedSignalType) &&
            SignalTypes.Contains(s.SelectedSignalType!))
            SelectedSignalType = s.SelectedSignalType!;

        // Receives the raw stored signal type, even one rejected by the SignalTypes check above.
        InitializeOperatorMeasurementModeFromSettings(s.SelectedSignalType);

        // Only positive, finite durations are kept. A zero, negative, NaN or infinite duration
        // keeps the current value.
        if (s.MeasureDurationValue > 0 && double.IsFinite(s.MeasureDurationValue))
            MeasureDurationValue = s.MeasureDurationValue;

        if (!string.IsNullOrWhiteSpace(s.MeasureLevelDbfs))
            MeasureLevelDbfs = s.MeasureLevelDbfs!;

        UseHiResSweep = s.UseHiResSweep;
        // Gets the raw stored duration and hi-res flag, even if the duration was rejected just
        // above.
        ApplySweepQualityFromSettings(
            s.SweepQualityName,
            s.UseHiResSweep,
            s.MeasureDurationValue);

        if (s.MonitorLevel >= 0 && s.MonitorLevel <= AutoEqPreflightRampMs &&
            double.IsFinite(s.MonitorLevel))
            MonitorLevel = s.MonitorLevel;

        if (!string.IsNullOrWhiteSpace(s.AveragingCount))
            AveragingCount = s.AveragingCount!;

        if (!string.IsNullOrWhiteSpace(s.SelectedSmoothing) &&
            SmoothingModes.Contains(s.SelectedSmoothing!))
            SelectedSmoothing = s.SelectedSmoothing!;

        // Each RTA display option goes through its helper's TryParse, so unknown text keeps the
        // current value.
        if (!string.IsNullOrWhiteSpace(s.SelectedRtaDisplayResolution)
            && RtaDisplayResolutionHelper.TryParse(
                s.SelectedRtaDisplayResolution,
                out var rdr))
            SelectedRtaDisplayResolution = rdr;

        if (!string.IsNullOrWhiteSpace(s.SelectedRtaDisplayLevelMode)
            && RtaDisplayLevelModeHelper.TryParse(
                s.SelectedRtaDisplayLevelMode,
                out var rdlm))
            SelectedRtaDisplayLevelMode = rdlm;

        if (!string.IsNullOrWhiteSpace(s.SelectedRtaDisplayLineMode)
            && RtaDisplayLineModeHelper.TryParse(
                s.SelectedRtaDisplayLineMode,
                out var rdln))
            SelectedRtaDisplayLineMode = rdln;

        // A restored profile is applied without forcing resolution, so the resolution restored
        // above stands. With no valid stored profile, the default operator profile is applied with
        // forceResolution true and overrides it. _effectiveRtaAnalysisProfile records whichever
        // profile was applied.
        if (!string.IsNullOrWhiteSpace(s.SelectedRtaAnalysisProfile)
            && RtaAnalysisProfileHelper.TryParse(
                s.SelectedRtaAnalysisProfile,
                out var rap))
        {
            SelectedRtaAnalysisProfile = rap;
            ApplyRtaAnalysisProfileSettings(rap, forceResolution: false);
            _effectiveRtaAnalysisProfile = rap;
        }
        else
        {
            SelectedRtaAnalysisProfile = RtaAnalysisProfileHelper.DefaultOperatorProfile;
            ApplyRtaAnalysisProfileSettings(
                SelectedRtaAnalysisProfile,
                forceResolution: true);
            _effectiveRtaAnalysisProfile = SelectedRtaAnalysisProfile;
        }

        // The user-override flag is set only when a stored pink-noise mode parsed. Otherwise both
        // the mode and the flag are left untouched.
        if (!string.IsNullOrWhiteSpace(s.SelectedPinkNoiseMode)
            && PinkNoiseModeHelper.TryParse(s.SelectedPinkNoiseMode, out var pnm))
        {
            SelectedPinkNoiseMode = pnm;
            _pinkNoiseModeUserOverride = true;
        }
        // A parsed capture mode is passed through NormalizeMeasureCaptureMode. A missing or
        // unparsable one falls back to Infinite.
        if (!string.IsNullOrWhiteSpace(s.SelectedPinkRtaCaptureMode)
            && PinkRtaCaptureModeHelper.TryParse(
                s.SelectedPinkRtaCaptureMode,
                out var pcm))
        {
            SelectedPinkRtaCaptureMode = PinkRtaCaptureModeHelper.NormalizeMeasureCaptureMode(pcm);
        }
        else
            SelectedPinkRtaCaptureMode = PinkRtaCaptureMode.Infinite;
        // Runs after the profile is applied, which may have changed the line mode. The Smooth + Points
        // line mode is downgraded outside technician mode.
        if (!IsTechnicianMode
            && SelectedRtaDisplayLineMode == RtaDisplayLineMode.SmoothLineWithPoints)
            SelectedRtaDisplayLineMode = RtaDisplayLineMode.SmoothLine;

        // The name is parsed case-insensitively, then looked up in the preset list. A valid enum
        // value with no matching entry leaves the selection unchanged.
        if (!string.IsNullOrWhiteSpace(s.TargetCurvePresetName)
            && Enum.TryParse<TargetCurvePreset>(s.TargetCurvePresetName, ignoreCase: true, out var tp))
        {
            var match = TargetCurvePresets.FirstOrDefault(p => p.Preset == tp);
            if (match != null)
                SelectedTargetPreset = match;
        }

        if (!string.IsNullOrWhiteSpace(s.MeasurementAnalysisModeName)
            && Enum.TryParse<MeasurementAnalysisMode>(
                s.MeasurementAnalysisModeName,
                ignoreCase: true,
                out var mode))
        {
            var modeMatch = AnalysisModeOptions.FirstOrDefault(o => o.Mode == mode);
            if (modeMatch != null)
                SelectedAnalysisModeItem = modeMatch;
        }

        // Runs after the stored analysis mode is applied, so it sees the restored selection.
        EnsureBetaSafeAnalysisModeSelection();

        if (!string.IsNullOrWhiteSpace(s.VocalTargetProfileName)
            && Enum.TryParse<VocalTargetProfile>(
                s.VocalTargetProfileName,
                ignoreCase: true,
                out var vp))
        {
            var vpMatch = VocalTargetProfileOptions.FirstOrDefault(o => o.Profile == vp);
            if (vpMatch != null)
                SelectedVocalTargetProfileItem = vpMatch;
        }

        // Assigned before the metadata refresh at the end of this block, which reads it.
        GalbevelLockedCustomTargetFilePath = s.GalbevelLockedCustomTargetFilePath;
        if (!string.IsNullOrWhiteSpace(s.GalbevelLockedTargetModeName)
            && Enum.TryParse<GalbevelLockedTargetMode>(
                s.GalbevelLockedTargetModeName,
                ignoreCase: true,
                out var tlm))
        {
            var tm = GalbevelLockedTargetModes.FirstOrDefault(o => o.Mode == tlm);
            if (tm != null)
                SelectedGalbevelLockedTargetModeItem = tm;
        }
        if (!string.IsNullOrWhiteSpace(s.GalbevelSpeakerModelPresetName)
            && Enum.TryParse<GalbevelSpeakerModelPreset>(
                s.GalbevelSpeakerModelPresetName,
                ignoreCase: true,
                out var spk))
        {
            var sp = GalbevelSpeakerModelItems.FirstOrDefault(o => o.Preset == spk);
            if (sp != null)
                SelectedGalbevelSpeakerModelItem = sp;
        }
        RefreshGalbevelLockedCustomTargetMetadata(true);

        if (!string.IsNullOrWhiteSpace(s.MaxBands))
            MaxBands = s.MaxBands!;
        if (!string.IsNullOrWhiteSpace(s.MaxBoostDb))
            MaxBoostDb = s.MaxBoostDb!;
        if (!string.IsNullOrWhiteSpace(s.MaxCutDb))
            MaxCutDb = s.MaxCutDb!;
        if (!string.IsNullOrWhiteSpace(s.MaxQ))
            MaxQ = s.MaxQ!;
        PreferCutPeaks = s.PreferCutPeaks;
        // Only wizard steps 1 to 5 and inspector tabs 0 to 8 are restored. Values outside those
        // ranges keep the current ones.
        if (s.CurrentWizardStep >= 1 && s.CurrentWizardStep <= 5)
            CurrentWizardStep = s.CurrentWizardStep;
        IsMeasurementSetupExpanded = s.IsMeasurementSetupExpanded;
        IsEqControlPanelExpanded = s.IsEqControlPanelExpanded;
        IsWorkspaceDashboardExpanded = s.IsWorkspaceDashboardExpanded;
        IsNextStepPanelExpanded = s.IsNextStepPanelExpanded;
        IsStatusBarExpertMode = s.IsStatusBarExpertMode;
        if (s.SelectedInspectorTabIndex is >= 0 and <= 8)
            SelectedInspectorTabIndex = s.SelectedInspectorTabIndex;

        InitializeLiveRtaMonitorFromSettings(
            s.StartWithLiveMicRta,
            s.LedViewSplOnlyWhenCalibrated);
        EnableImpulseAnalysisPanel = s.EnableImpulseAnalysisPanel;
        // A missing flag defaults to enabled.
        EnableTwoSpeakerAutoAlign = s.EnableTwoSpeakerAutoAlign ?? true;
        ApplyNoiseTfFindModeFromSettings(s);
        ApplyNoiseTfPhaseDisplayComfortFromSettings(s);
        ApplyBandSplSettingsFromUserApp(s);
        ApplyMultiSplFromUserApp(s);
        _ioTestCenterRequireBaselineBeforeMeasure = s.IoTestCenterRequireBaselineBeforeMeasure;
        RefreshIoTestCenterStatus();
        ShowRawMeasuredOverlay = s.ShowRawMeasuredOverlay;
        ShowSolverMeasuredOverlay = s.ShowSolverMeasuredOverlay;
        ShowTargetReferenceCurve = s.ShowTargetReferenceCurve;
        ManualEq.ApplyPersistedOverlayFlags(
            s.ManualEqShowManualCurve,
            s.ManualEqShowPredicted);

        ShowGalbevelLockedAdvancedOverlays = s.GalbevelLockedShowAdvancedOverlays;
        if (!string.IsNullOrWhiteSpace(s.UiPerformanceModeName))
        {
            Enum.TryParse<UiPerformanceMode>(
                s.UiPerformanceModeName,
                ignoreCase: true,
                out _);
        }

        // On a failed load the path and file name are still kept, with the state set to Invalid,
        // so the UI shows which file failed. An empty loader message is replaced by a fixed text.
        // With no stored path, the profile, path and state are all cleared.
        if (!string.IsNullOrWhiteSpace(s.MicCalibrationFilePath))
        {
            if (_micCalibration.TryLoad(s.MicCalibrationFilePath!, out MicCalibrationProfile? prof, out string? msg)
                && prof != null)
            {
                _micCalibrationProfile = prof;
                _micCalibrationPath = s.MicCalibrationFilePath;
                CalibrationMicFile = Path.GetFileName(s.MicCalibrationFilePath!);
                SetMicCalibrationState(
                    MicCalibrationService.ClassifyLoadedProfile(prof),
                    null);
            }
            else
            {
                _micCalibrationProfile = null;
                _micCalibrationPath = s.MicCalibrationFilePath;
                CalibrationMicFile = Path.GetFileName(s.MicCalibrationFilePath!);
                SetMicCalibrationState(
                    MicCalibrationState.Invalid,
                    string.IsNullOrWhiteSpace(msg) ? "File .cal không đọc được" : msg);
            }
        }
        else
        {
            _micCalibrationProfile = null;
            _micCalibrationPath = null;
            CalibrationMicFile = "(chưa chọn file .cal)";
            SetMicCalibrationState(MicCalibrationState.None, null);
        }

        // Layout defaults, panel flags and cable-test calibration are applied last, once every
        // flag they read has been restored.
        ApplyOperatorInspectorLayoutDefaults();
        NotifyOperatorInspectorLayoutChanged();
        RefreshUiPanelActiveFlags();
        ApplyCableTestCalibrationFromSettings(s);
        NotifyCableTestCalibrationUiChanged();
    }

    /// <summary>
    /// Enumerates devices, applies the snapshot to the device lists and selections, updates the
    /// status texts, and then runs the post-refresh restore steps. The loop repeats while new
    /// requests arrived during a pass.
    /// </summary>
    private async Task RefreshAudioDevicesAsync()
    {
        // While the 1 kHz I/O check is running or changing state, the refresh is skipped. During
        // startup, completion is still signaled (as false) so startup is not held waiting on
        // enumeration.
        if (_isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            MineLix.Services.Diagnostics.DiagnosticLog.OperatorIo(
                "refresh_skip reason=io_check_active");

            if (_applicationStartupInProgress && !_startupDeviceEnumerationSignaled)
                SignalStartupDeviceEnumerationComplete(false);
            return;
        }

        // WaitAsync(0) never blocks. If a refresh is already running, this call only raises the
        // coalesce flag and returns, and the running loop picks it up.
        if (!await _operatorIoRefreshGate.WaitAsync(0).ConfigureAwait(true))
        {
            Interlocked.Exchange(ref _operatorIoRefreshCoalesce, 1);
            MineLix.Services.Diagnostics.DiagnosticLog.OperatorIo(
                "refresh_coalesced reason=already_in_flight");
            return;
        }

        try
        {
            do
            {
                // The flag is cleared at the start of each pass, so only requests made during this
                // pass cause another one. Three requests during a pass still produce just one
                // extra pass.
                Interlocked.Exchange(ref _operatorIoRefreshCoalesce, 0);

                var forceFullProbe = ConsumeOperatorIoForceFullProbe();
                var discoveryOptions = BuildOperatorIoDiscoveryOptions(forceFullProbe);
                MineLix.Services.Diagnostics.DiagnosticLog.OperatorIo(
                    $"refresh_start forceFull={forceFullProbe} probeAll={discoveryOptions.ProbeAllAsioDrivers} " +
                    $"probeDriver=\"{discoveryOptions.ProbeAsioDriverName ?? "—"}\" wasapi={IsStandardWasapiMeasurementSetup}");

                WasapiOperatorRefreshBundle? wasapiBundle = null;
                MineLix.Services.Audio.AudioDeviceDiscoverySnapshot snapshot;
                try
                {
                    // The WASAPI setup bundles wave-only discovery with the capture and render
                    // endpoint lists. Other setups run full discovery with the probe options. Both
                    // run on the thread pool, and ConfigureAwait(true) resumes on the captured
                    // context before properties are touched.
                    if (IsStandardWasapiMeasurementSetup)
                    {
                        wasapiBundle = await Task.Run(() =>
                            new WasapiOperatorRefreshBundle(
                                _operatorIoDiscovery.DiscoverWaveOnly(),
                                _audioEngine.GetCaptureEndpoints(),
                                _audioEngine.GetRenderEndpoints())).ConfigureAwait(true);
                        snapshot = wasapiBundle.Snapshot;
                    }
                    else
                    {
                        snapshot = await Task.Run(() => _operatorIoDiscovery.DiscoverAll(discoveryOptions))
                            .ConfigureAwait(true);
                    }
                }
                catch (Exception ex)
                {
                    // Returning here exits the loop, so a coalesced request raised during this
                    // pass gets no extra pass. The finally block still releases the gate.
                    MineLix.Services.Audio.ZenveTecDiag.LogException(ex, "[Audio] RefreshAudioDevicesAsync");
                    AudioDeviceStatus = "I/O · không đọc được danh sách: " + ShortError(ex);
                    StatusMessage = FriendlyAudioError(ex);
                    SyncAudioHardwareStatus();
                    if (_applicationStartupInProgress && !_startupDeviceEnumerationSignaled)
                        SignalStartupDeviceEnumerationComplete(false);
                    return;
                }

                // The current selections are captured before the snapshot replaces the lists, so
                // they can be passed in for reselection.
                var selMicId = SelectedMic?.DeviceId;
                var selOutId = SelectedOutput?.DeviceId;
                var selAsioId = SelectedAsioDriverName;
                MineLix.Services.Diagnostics.DiagnosticLog.Audio(
                    $"RefreshAudioDevicesAsync: post-enumeration selection MicId='{selMicId ?? "null"}' OutId='{selOutId ?? "null"}' pinnedIn='{_pinnedInputDeviceId ?? "null"}' pinnedOut='{_pinnedOutputDeviceId ?? "null"}' asio='{selAsioId ?? "null"}'");

                ApplyOperatorIoDiscoverySnapshot(
                    snapshot,
                    selMicId,
                    selOutId,
                    selAsioId,
                    wasapiBundle);

                // For WASAPI, the status reports no devices only when both lists are empty.
                // Otherwise it reports ready, unless a measurement is running. Non-WASAPI setups
                // report status based on the ASIO driver list.
                if (IsStandardWasapiMeasurementSetup)
                {
                    if (MicInputs.Count == 0 && Outputs.Count == 0)
                    {
                        AudioDeviceStatus = "I/O · không có thiết bị âm thanh hoạt động";
                        MineLix.Services.Diagnostics.DiagnosticLog.Audio("RefreshDevices: no Wave endpoints — cleared selection");
                    }
                    else if (!IsMeasuring)
                        AudioDeviceStatus = "I/O · sẵn sàng";
                }
                else if (!IsMeasuring)
                    AudioDeviceStatus = AsioDriverNames.Count == 0 ? "I/O · không có ASIO driver" : "I/O · sẵn sàng";
                SyncAudioHardwareStatus();
                RefreshAudioBackendUiOptions(refreshAsioDriverList: false);
                UpdateBackendMismatchBanner();
                // Runs once, after initialization, when a restore check is pending. A fallback
                // toast appears only if an expected id was stored, that list is non-empty, and the
                // selection differs. Expected mic "A", two inputs, selected "B": toast. Expected
                // "A" with an empty list: no toast. The expected ids are cleared either way.
                if (_pendingDeviceRestoreFallbackCheck && !_mainViewModelInitializing)
                {
                    _pendingDeviceRestoreFallbackCheck = false;
                    bool micFallback = !string.IsNullOrEmpty(_restoreExpectedMicId)
                                      && MicInputs.Count > 0
                                      && (SelectedMic == null || SelectedMic.DeviceId != _restoreExpectedMicId);
                    bool outFallback = !string.IsNullOrEmpty(_restoreExpectedOutputId)
                                      && Outputs.Count > 0
                                      && (SelectedOutput == null || SelectedOutput.DeviceId != _restoreExpectedOutputId);
                    if (micFallback || outFallback)
                        PushToast("Thiết bị cũ không còn, đã dùng mặc định.");
                    _restoreExpectedMicId = null;
                    _restoreExpectedOutputId = null;
                }
                MeasureCommand.NotifyCanExecuteChanged();
                MineLix.Services.Diagnostics.DiagnosticLog.Audio($"RefreshAudioDevicesAsync: UI MicInputs={MicInputs.Count}, Outputs={Outputs.Count}, selected Mic='{SelectedMic?.DisplayName ?? "null"}' Out='{SelectedOutput?.DisplayName ?? "null"}'");
                // Readiness sync, routing restore, the I/O check restore and the monitor request
                // are skipped while the view model is still initializing.
                if (!_mainViewModelInitializing)
                {
                    SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: true);
                    TryRestoreSavedRoutingFromSettings();
                    TryRestorePersistedBetaIoCheckPass();
                    RequestInputMonitorIfExplicitlyNeeded(nameof(RefreshAudioDevicesAsync));
                }

                // Drops the bundle reference before a possible next pass.
                wasapiBundle = null;
            }
            while (Interlocked.Exchange(ref _operatorIoRefreshCoalesce, 0) == 1);
        }
        finally
        {
            // The gate is released even after an exception or an early return. The pending-monitor
            // flag is swapped to 0 atomically, so the monitor start is scheduled at most once per
            // refresh.
            _operatorIoRefreshGate.Release();
            if (Interlocked.Exchange(ref _pendingMonitorAfterIoRefresh, 0) == 1)
                ScheduleTryStartInputMonitorAsync();
            if (_applicationStartupInProgress && !_startupDeviceEnumerationSignaled)
                SignalStartupDeviceEnumerationComplete(true);
        }
    }

    /// <summary>
    /// Default overload: an optional forced refresh without probing all ASIO drivers.
    /// </summary>
    public void RequestRefreshAudioDevices(bool force = false) => RequestRefreshAudioDevices(force, false);

    /// <summary>
    /// Operator I/O Test Center — force a fresh WASAPI/ASIO device enumeration.
    /// </summary>
    internal void RequestRefreshAudioDevicesForced() => RequestRefreshAudioDevices(true, false);

    /// <summary>
    /// Operator I/O Test Center — forced refresh that probes every registered ASIO driver.
    /// </summary>
    internal void RequestRefreshAudioDevicesWithFullAsioProbe() => RequestRefreshAudioDevices(true, true);

    /// <summary>
    /// TryBeginOperatorIoRefresh decides, from force and fullAsioProbe, whether a refresh starts.
    /// When one does, the task is started and not awaited, so the caller returns immediately.
    /// </summary>
    internal void RequestRefreshAudioDevices(bool force, bool fullAsioProbe)
    {
        if (!TryBeginOperatorIoRefresh(force, fullAsioProbe))
            return;

        _ = RefreshAudioDevicesAsync();
    }
}
