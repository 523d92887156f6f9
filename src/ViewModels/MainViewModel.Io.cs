/*
 * Keeps the I/O routing display and the ASIO channel map (speaker output, optional reference send,
 * REF input, MIC input) checked against the hardware's channel counts. It also stores a routing
 * per ASIO driver and restores it when the driver changes, opens the driver's control panel after
 * stopping all audio, and decides which audio session owner may take the device. Programmatic
 * writes to the four indices set _suppressAsioRoutingMemory inside try/finally, so the
 * index-change handler does not save those writes back into _asioRoutingByDriver. The session
 * owner is kept as an int and read and written through Volatile.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using MineLix.Services.Update;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    #region IO Routing Display

    /// <summary>
    /// Takes the MIC index from ResolveActiveMicCaptureChannelIndex, so it is already clamped to
    /// the capture channel count. The label is ASIO-style in the ASIO setup and WASAPI-style
    /// otherwise, and the WASAPI label also depends on stereo capture capability.
    /// </summary>
    private string BuildMicChannelRoleLine()
    {
        var micCh = ResolveActiveMicCaptureChannelIndex();
        if (IsSmaartAsioMeasurementSetup)
        {
            return IoChannelLabelHelper.FormatRoleLine("MIC", IoChannelLabelHelper.FormatAsioChannelLabel("IN", micCh));
        }

        return IoChannelLabelHelper.FormatRoleLine("MIC", IoChannelLabelHelper.FormatWasapiInputLabel(micCh, WasapiStereoCaptureCapable));
    }

    private string BuildOutChannelRoleLine()
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            return IoChannelLabelHelper.FormatRoleLine("OUT", IoChannelLabelHelper.FormatAsioChannelLabel("OUT", AsioExcitationOutputChannelIndex));
        }

        // Outside the ASIO setup the OUT line always shows channel 0, whatever
        // AsioExcitationOutputChannelIndex holds.
        return IoChannelLabelHelper.FormatRoleLine("OUT", IoChannelLabelHelper.FormatAsioChannelLabel("OUT", 0));
    }

    /// <summary>
    /// Raises change notifications for the display properties derived from routing, so bound text
    /// reads them again after any routing change.
    /// </summary>
    internal void RefreshIoRoutingDisplay()
    {
        OnPropertyChanged(nameof(BetaIoRoutingCompactLine));
        OnPropertyChanged(nameof(RefChannelRoleLine));
        OnPropertyChanged(nameof(MicChannelRoleLine));
        OnPropertyChanged(nameof(OutChannelRoleLine));
        OnPropertyChanged(nameof(WasapiInputChannelTooltip));
        OnPropertyChanged(nameof(ShowWasapiInputChannelTooltip));
    }

    #endregion

    #region ASIO Smaart Router

    /// <summary>
    /// A duplicate REF/MIC channel also sets the validation line. Excluding the error case means
    /// only the error shows then, never both the error and the warning.
    /// </summary>
    public bool ShowAsioChannelMapValidationWarning =>
        IsSmaartAsioMeasurementSetup
        && !string.IsNullOrWhiteSpace(AsioChannelMapValidationLine)
        && !ShowAsioChannelMapValidationError;

    public bool ShowAsioChannelMapValidationError =>
        IsSmaartAsioMeasurementSetup
        && AsioRefInputChannelIndex == AsioMicInputChannelIndex;

    /// <summary>
    /// Returns null unless the engine is an AsioDuplexAudioEngine with a non-blank LastError. The
    /// prefix is added only when it is missing (case-insensitive check), so "timeout" becomes "ASIO
    /// init failed: timeout" and an already-prefixed message is not prefixed twice.
    /// </summary>
    public string? AsioInitFailureLine
    {
        get
        {
            if (_audioEngine is not AsioDuplexAudioEngine asio || string.IsNullOrWhiteSpace(asio.LastError))
            {
                return null;
            }

            if (asio.LastError.StartsWith("ASIO init failed:", StringComparison.OrdinalIgnoreCase))
            {
                return asio.LastError;
            }

            return "ASIO init failed: " + asio.LastError;
        }
    }

    public bool ShowAsioInitFailureWarning =>
        IsSmaartAsioMeasurementSetup && !string.IsNullOrWhiteSpace(AsioInitFailureLine);

    /// <summary>
    /// Argument order is speaker output, reference output, REF input, MIC input.
    /// BuildAsioChannelMappingFromSnapshot uses the same order.
    /// </summary>
    internal AudioChannelMapping BuildUserAsioChannelMapping()
    {
        return AsioChannelMapHelper.BuildMapping(
            AsioExcitationOutputChannelIndex,
            AsioReferenceOutputChannelIndex,
            AsioRefInputChannelIndex,
            AsioMicInputChannelIndex);
    }

    internal static AudioChannelMapping BuildAsioChannelMappingFromSnapshot(IoRoutingSnapshot snapshot)
    {
        return AsioChannelMapHelper.BuildMapping(
            snapshot.SpeakerOutputChannelIndex,
            snapshot.RefSendOutputChannelIndex,
            snapshot.RefInputChannelIndex,
            snapshot.MicInputChannelIndex);
    }

    /// <summary>
    /// Order matters here. Limits are read first, the clamp uses those limits, and validation runs
    /// on the clamped indices. Only then are the bound properties notified and the measure command
    /// asked to re-query whether it can run.
    /// </summary>
    internal void RefreshAsioChannelMapUi()
    {
        UpdateAsioChannelMapLimitsFromEngine();
        ClampAsioChannelMapToHardware(resetToDefaultsIfInvalid: false);
        ValidateAsioChannelMapForUi();

        OnPropertyChanged(nameof(AsioOutputChannelLabels));
        OnPropertyChanged(nameof(AsioInputChannelLabels));
        OnPropertyChanged(nameof(MeasurementSetupRoutingSummaryLine));
        OnPropertyChanged(nameof(ShowAsioChannelMapValidationWarning));
        OnPropertyChanged(nameof(ShowAsioChannelMapValidationError));
        OnPropertyChanged(nameof(AsioInitFailureLine));
        OnPropertyChanged(nameof(ShowAsioInitFailureWarning));
        RefreshIoRoutingDisplay();
        MeasureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sources are tried in order: the live engine's counts once capture is initialized, then
    /// cached probe counts (only in the ASIO setup and only when both are positive), then
    /// AsioChannelOptionCount for both. Math.Max(1, …) keeps each limit at 1 or more, so later
    /// clamps to limit - 1 never get a negative upper bound.
    /// </summary>
    private void UpdateAsioChannelMapLimitsFromEngine()
    {
        if (_audioEngine is AsioDuplexAudioEngine asio && asio.IsCaptureInitialized)
        {
            AsioChannelMapMaxOutputs = Math.Max(1, asio.PlaybackChannelCount);
            AsioChannelMapMaxInputs = Math.Max(1, asio.CaptureChannelCount);
            return;
        }

        if (IsSmaartAsioMeasurementSetup
            && _cachedAsioProbeInputs > 0
            && _cachedAsioProbeOutputs > 0)
        {
            AsioChannelMapMaxOutputs = Math.Max(1, _cachedAsioProbeOutputs);
            AsioChannelMapMaxInputs = Math.Max(1, _cachedAsioProbeInputs);
            return;
        }

        AsioChannelMapMaxOutputs = AsioChannelOptionCount;
        AsioChannelMapMaxInputs = AsioChannelOptionCount;
    }

    /// <summary>
    /// Checks run in order and the first failure sets the line: fewer than two inputs (also
    /// logged), REF equal to MIC, then the helper's validation. A null helper message is replaced
    /// with generic text. Outside the ASIO setup the line is cleared.
    /// </summary>
    private void ValidateAsioChannelMapForUi()
    {
        if (!IsSmaartAsioMeasurementSetup)
        {
            AsioChannelMapValidationLine = string.Empty;
            return;
        }

        // With a single input, REF and MIC cannot be on different channels.
        if (AsioChannelMapMaxInputs < 2)
        {
            AsioChannelMapValidationLine = WasapiInsufficientInputChannelsMessageVi;
            DiagnosticLog.OperatorIo(
                $"warning=not_enough_channels direction=input count={AsioChannelMapMaxInputs}");
            return;
        }

        if (AsioRefInputChannelIndex == AsioMicInputChannelIndex)
        {
            AsioChannelMapValidationLine = "REF và MIC không được trùng kênh.";
            return;
        }

        if (!AsioChannelMapHelper.TryValidateForMeasure(
                BuildUserAsioChannelMapping(),
                AsioChannelMapMaxOutputs,
                AsioChannelMapMaxInputs,
                out var validationError))
        {
            AsioChannelMapValidationLine = validationError ?? "ASIO channel map invalid.";
            return;
        }

        AsioChannelMapValidationLine = string.Empty;
    }

    /// <summary>
    /// Gives the yes/no answer used for measuring. It is always true outside the ASIO setup.
    /// Otherwise it is false when REF equals MIC or the helper rejects the map. It has no separate
    /// under-two-inputs check of its own.
    /// </summary>
    internal bool IsAsioChannelMapValidForMeasure()
    {
        if (!IsSmaartAsioMeasurementSetup)
        {
            return true;
        }

        if (AsioRefInputChannelIndex == AsioMicInputChannelIndex)
        {
            return false;
        }

        return AsioChannelMapHelper.TryValidateForMeasure(
            BuildUserAsioChannelMapping(),
            AsioChannelMapMaxOutputs,
            AsioChannelMapMaxInputs,
            out _);
    }

    /// <summary>
    /// The channel count comes from the argument, or from _measureCaptureChannels when the argument
    /// is null, and is floored at 1. Example: a MIC index of 3 with 2 capture channels gives 1. A
    /// count of 0 becomes 1, so the result is 0.
    /// </summary>
    internal int ResolveActiveMicCaptureChannelIndex(int? captureChannels = null)
    {
        var captureCh = Math.Max(1, captureChannels ?? _measureCaptureChannels);
        if (IsSmaartAsioMeasurementSetup)
        {
            return Math.Clamp(AsioMicInputChannelIndex, 0, captureCh - 1);
        }

        return Math.Clamp(SweepMicInputChannelIndex, 0, captureCh - 1);
    }

    /// <summary>
    /// Resets routing, clamps it, saves it for the current driver, sets the sample rate to 48 kHz,
    /// schedules a settings save, shows a toast, and then refreshes the channel map UI.
    /// </summary>
    [RelayCommand]
    private void ResetSmaartRouting()
    {
        ApplyDefaultAsioRouting();
        ClampAsioChannelMapToHardware(resetToDefaultsIfInvalid: false);
        SaveAsioRoutingForDriver(SelectedAsioDriverName);
        SelectedSampleRate = FormatLocalizedSampleRateOption(IoSampleRatePreference.Rate48000);
        SchedulePersistUserAppSettings();
        PushToast("Reset I/O: MIC/REF/OUT về mặc định (IN1 REF · IN2 MIC) · sample rate 48 kHz.");
        RefreshAsioChannelMapUi();
    }

    /// <summary>
    /// Returns early during initialization, while settings are being applied, and while
    /// programmatic index writes are suppressed. This keeps restores, clamps and defaults from
    /// saving themselves or starting a refresh cascade. Saving happens before the UI refresh.
    /// </summary>
    private void OnAsioChannelMapIndexChanged()
    {
        if (_mainViewModelInitializing || _applyingUserAppSettings || _suppressAsioRoutingMemory)
        {
            return;
        }

        PersistAsioRoutingMemoryIfNeeded();
        RefreshAsioChannelMapUi();
        RefreshSafeShellIoDisplay();
        RefreshOperatorCompactIoDisplay();
        InvalidateBetaIoCheckIfRoutingChanged();
        LogOperatorIoRouting();
        RunBetaIoCheckCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
    }

    #endregion

    #region ASIO Control Panel

    public bool ShowAsioControlPanelButton => IsSmaartAsioMeasurementSetup;

    /// <summary>
    /// All three must hold: the ASIO setup is active, the driver selection is valid in the catalog,
    /// and the selected driver is currently available.
    /// </summary>
    public bool CanOpenAsioControlPanel =>
        IsSmaartAsioMeasurementSetup
        && OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName)
        && IsCurrentAsioDriverAvailable();

    public string AsioControlPanelTooltip =>
        IsSmaartAsioMeasurementSetup
            ? "Mở control panel của ASIO driver (sample rate, buffer, latency)"
            : "Chỉ dùng cho ASIO driver";

    /// <summary>
    /// The driver call runs on the thread pool so a blocking panel does not freeze the UI.
    /// ConfigureAwait(true) brings execution back to the UI context for the toasts and property
    /// changes that follow. A NotSupported result gets its own toast; every other non-Ok result
    /// gets the generic failure toast.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenAsioControlPanel))]
    private async Task OpenAsioControlPanelAsync()
    {
        var driver = SelectedAsioDriverName;
        if (string.IsNullOrWhiteSpace(driver))
        {
            PushToast("Chọn ASIO driver trước.");
            return;
        }

        // The user is asked only when some audio session is active; declining leaves everything
        // running.
        if (HasActiveAudioSessionForAsioPanel())
        {
            if (MessageBox.Show(
                    "Đang có phiên audio chạy. Dừng audio để mở ASIO Control Panel?",
                    "ASIO Control Panel",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The sample rate and buffer size are captured before audio stops, so
        // RefreshAfterAsioControlPanelClosedAsync can tell whether the panel changed them.
        var beforeSr = ActualSampleRate;
        var beforeBuf = ResolveActualBufferSizeSamples();

        await StopAudioSessionsForAsioControlPanelAsync().ConfigureAwait(true);

        AsioControlPanelOpenResult openResult;
        try
        {
            openResult = await Task.Run(() => _asioControlPanelService.Open(driver)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.AsioPanel($"open driver=\"{driver}\" result=fail error={ex.Message}");
            PushToast("Không mở được ASIO Control Panel. Hãy kiểm tra driver của soundcard.");
            OpenAsioControlPanelCommand.NotifyCanExecuteChanged();
            return;
        }

        if (openResult.Kind != AsioControlPanelOpenResultKind.Ok)
        {
            if (openResult.Kind == AsioControlPanelOpenResultKind.NotSupported)
            {
                PushToast("Driver ASIO này không cung cấp control panel.");
                return;
            }

            PushToast("Không mở được ASIO Control Panel. Hãy kiểm tra driver của soundcard.");
            return;
        }

        DiagnosticLog.AsioPanel("closed");
        await RefreshAfterAsioControlPanelClosedAsync(beforeSr, beforeBuf).ConfigureAwait(true);
        OpenAsioControlPanelCommand.NotifyCanExecuteChanged();
    }

    public Task OpenAsioControlPanelFromIoConfigAsync() => OpenAsioControlPanelAsync();

    /// <summary>
    /// True if any measurement, check, monitor, pink-noise or cable-test activity is running. Used
    /// only to decide whether to ask before stopping audio.
    /// </summary>
    private bool HasActiveAudioSessionForAsioPanel() =>
        IsMeasuring
        || IsMeasureRunGateBusy
        || _inputMonitorActive
        || IsIo1kHzCheckRunning
        || _isIo1kHzCheckTransitioning
        || IsIoTestCenterOneShotAudioBusy
        || IsPinkNoiseMeasureActive()
        || IsCableTestRunning
        || _isBetaIoCheckBusy;

    /// <summary>
    /// The 1 kHz check is awaited when it is running or transitioning. Pink noise stops but keeps
    /// the ambient RTA. Then the live RTA, measure audio, capture and playback stop, the input
    /// monitor's ASIO session is released, and the duplex engine is torn down. Ownership ends as
    /// None.
    /// </summary>
    private async Task StopAudioSessionsForAsioControlPanelAsync()
    {
        if (IsIo1kHzCheckRunning || _isIo1kHzCheckTransitioning)
        {
            await StopIo1kHzContinuousCheckAsync("asio_panel").ConfigureAwait(true);
        }

        if (IsPinkNoiseMeasureActive())
        {
            StopPinkNoiseMeasureKeepAmbientRta(Environment.TickCount64);
        }

        StopLiveRta();
        TryStopAudioForMeasure();
        TryStopCaptureSafe();
        TryStopPlaybackSafe();
        ReleaseInputMonitorAsioSession("asio_control_panel");
        ForceTeardownAsioDuplexAfterMeasure("asio_control_panel");
        SetAudioSessionOwner(AudioSessionOwner.None, "asio_control_panel");
    }

    private async Task RefreshAfterAsioControlPanelClosedAsync(int beforeSr, int? beforeBuf)
    {
        // Both caches for this driver are cleared before the forced device refresh, so channel
        // counts changed in the panel are read again rather than served from cache.
        AsioChannelQueryHelper.InvalidateProbeCache(SelectedAsioDriverName);
        AsioDuplexAudioEngine.InvalidateDriverChannelCountCache(SelectedAsioDriverName);
        RequestRefreshAudioDevicesForced();
        await RefreshAudioDevicesAsync().ConfigureAwait(true);

        SyncCapturePathDiagnosticsFromEngine();
        RefreshActualBufferFromEngine();

        var afterSr = ActualSampleRate;
        var afterBuf = ResolveActualBufferSizeSamples();

        if (afterSr > 0)
        {
            DiagnosticLog.SampleRate($"refreshed actual={afterSr}");
        }

        if (afterBuf is > 0)
        {
            DiagnosticLog.Buffer($"refreshed actual={afterBuf}");
        }

        // A change counts only when the new value is positive. Example: 48000 → 96000 counts as
        // changed. 48000 → 0, or a buffer that becomes null, does not, and the I/O check state is
        // then kept.
        var srChanged = beforeSr != afterSr && afterSr > 0;
        var bufChanged = beforeBuf != afterBuf && afterBuf is > 0;
        if (srChanged || bufChanged)
        {
            DiagnosticLog.CheckIoRouting("[IO-READY-SNAPSHOT] invalidated reason=asio_panel_changed_settings");
            InvalidateIoTestCenterOnRoutingChange();
            ResetBetaIoCheckState("ASIO panel đổi cài đặt — Apply Routing và Check I/O lại.");
            PushToast("ASIO panel đã đóng — bấm Apply Routing và Check I/O lại. Calibrate lại loopback nếu cần.");
        }

        RefreshAdvancedIoStatusLines();
        RefreshStatusBarSummaries();
        OnPropertyChanged(nameof(IoConfigActualSampleRateLine));
        IoTestCenterStatusChanged?.Invoke();
    }

    /// <summary>
    /// Non-empty only in the ASIO setup with a driver selected. ShowAsioDriverRoutingHint follows
    /// from it.
    /// </summary>
    public string AsioDriverRoutingHintLine =>
        IsSmaartAsioMeasurementSetup && !string.IsNullOrWhiteSpace(SelectedAsioDriverName)
            ? "Routing lưu riêng theo từng ASIO driver · Reset routing = mặc định cho card đang chọn."
            : string.Empty;

    public bool ShowAsioDriverRoutingHint => !string.IsNullOrWhiteSpace(AsioDriverRoutingHintLine);

    /// <summary>
    /// Rebuilds the per-driver cache from settings. Blank keys and null snapshots are skipped, keys
    /// are trimmed, and each snapshot is cloned so later edits do not touch the settings objects.
    /// If no routing is stored for the selected driver, the current indices are cached for it
    /// instead.
    /// </summary>
    internal void InitializeAsioDriverRoutingMemory(UserAppSettings settings)
    {
        _asioRoutingByDriver.Clear();
        if (settings?.AsioRoutingByDriverName is { Count: > 0 })
        {
            foreach (var (key, snap) in settings.AsioRoutingByDriverName)
            {
                if (!string.IsNullOrWhiteSpace(key) && snap is not null)
                {
                    _asioRoutingByDriver[NormalizeAsioDriverKey(key)] = CloneRoutingSnapshot(snap);
                }
            }
        }

        if (string.IsNullOrWhiteSpace(SelectedAsioDriverName))
        {
            return;
        }

        if (!TryApplyAsioRoutingForDriver(SelectedAsioDriverName))
        {
            EnsureAsioRoutingCachedForDriver(SelectedAsioDriverName);
        }
    }

    /// <summary>
    /// The selected driver's current indices are saved first, so the export includes the latest
    /// edits. The exported dictionary holds clones and uses a case-insensitive comparer.
    /// </summary>
    internal void FlushAsioDriverRoutingToSettings(UserAppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
        {
            SaveAsioRoutingForDriver(SelectedAsioDriverName);
        }

        settings.AsioRoutingByDriverName = _asioRoutingByDriver.ToDictionary(
            kv => kv.Key,
            kv => CloneRoutingSnapshot(kv.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Defaults are OUT 0, no reference send (-1), REF on input 0 and MIC on input 1. The clamp
    /// that follows runs with reset off, so it cannot call back into this method.
    /// </summary>
    internal void ApplyDefaultAsioRouting()
    {
        _suppressAsioRoutingMemory = true;
        try
        {
            AsioExcitationOutputChannelIndex = 0;
            AsioReferenceOutputChannelIndex = -1;
            AsioRefInputChannelIndex = 0;
            AsioMicInputChannelIndex = 1;
        }
        finally
        {
            _suppressAsioRoutingMemory = false;
        }

        ClampAsioChannelMapToHardware(resetToDefaultsIfInvalid: false);
    }

    /// <summary>
    /// Does nothing outside the ASIO setup. The old driver is saved before the new one is loaded;
    /// otherwise the new driver's indices would overwrite the old driver's entry. After restoring
    /// or applying defaults, the clamp with reset on falls back to defaults if the map is still
    /// invalid on this hardware.
    /// </summary>
    internal void SwitchAsioDriverRouting(string? oldDriver, string? newDriver)
    {
        if (!IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(oldDriver))
        {
            SaveAsioRoutingForDriver(oldDriver);
        }

        if (string.IsNullOrWhiteSpace(newDriver))
        {
            return;
        }

        var restored = TryApplyAsioRoutingForDriver(newDriver);
        if (!restored)
        {
            ApplyDefaultAsioRouting();
        }

        ClampAsioChannelMapToHardware(resetToDefaultsIfInvalid: true);
        DiagnosticLog.CheckIoRouting(restored
            ? $"[IO-DRIVER-ROUTING] restored driver=\"{newDriver}\""
            : $"[IO-DRIVER-ROUTING] defaults driver=\"{newDriver}\"");
        DiagnosticLog.AsioRouting(
            $"driver=\"{newDriver}\" micIn={AsioMicInputChannelIndex} refIn={AsioRefInputChannelIndex} " +
            $"speakerOut={AsioExcitationOutputChannelIndex} refSend={FormatRefSendLogValue(AsioReferenceOutputChannelIndex)}");
        // The toast is skipped during startup, session restore and settings apply, when the switch
        // is not a user action.
        if (!_applicationStartupInProgress && !_restoringSession && !_applyingUserAppSettings)
        {
            PushToast(restored
                ? $"Đã nạp routing đã lưu cho “{newDriver}”."
                : "ASIO mới — routing về mặc định (OUT1 · IN1 REF · IN2 MIC). Bấm Reset routing nếu cần.");
        }

        RefreshAsioChannelMapUi();
        OnPropertyChanged(nameof(AsioDriverRoutingHintLine));
        OnPropertyChanged(nameof(ShowAsioDriverRoutingHint));
        SchedulePersistUserAppSettings();
    }

    /// <summary>
    /// Any negative index, such as -1, logs as "none".
    /// </summary>
    private static string FormatRefSendLogValue(int refSendIndex) =>
        refSendIndex < 0 ? "none" : refSendIndex.ToString();

    /// <summary>
    /// Overwrites the entry for the trimmed name. Blank names and non-ASIO setups are ignored.
    /// </summary>
    internal void SaveAsioRoutingForDriver(string? driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName) || !IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        _asioRoutingByDriver[NormalizeAsioDriverKey(driverName)] = CaptureCurrentAsioRoutingSnapshot();
    }

    /// <summary>
    /// Returns false for a blank name or a driver with no entry, leaving the indices unchanged.
    /// Otherwise it writes all four indices with saving suppressed and returns true.
    /// </summary>
    internal bool TryApplyAsioRoutingForDriver(string? driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName)
            || !_asioRoutingByDriver.TryGetValue(NormalizeAsioDriverKey(driverName), out var snap))
        {
            return false;
        }

        _suppressAsioRoutingMemory = true;
        try
        {
            AsioExcitationOutputChannelIndex = snap.ExcitationOutputChannelIndex;
            AsioReferenceOutputChannelIndex = snap.ReferenceOutputChannelIndex;
            AsioRefInputChannelIndex = snap.RefInputChannelIndex;
            AsioMicInputChannelIndex = snap.MicInputChannelIndex;
        }
        finally
        {
            _suppressAsioRoutingMemory = false;
        }

        return true;
    }

    /// <summary>
    /// A negative reference output is left as is because it means there is no reference send.
    /// Example: with 2 outputs, a speaker index of 5 clamps to 1. With one input, REF and MIC both
    /// clamp to 0, which fails validation and triggers defaults when resetToDefaultsIfInvalid is
    /// true.
    /// </summary>
    internal void ClampAsioChannelMapToHardware(bool resetToDefaultsIfInvalid)
    {
        if (!IsSmaartAsioMeasurementSetup)
        {
            return;
        }

        var outMax = Math.Max(1, AsioChannelMapMaxOutputs);
        var inMax = Math.Max(1, AsioChannelMapMaxInputs);

        _suppressAsioRoutingMemory = true;
        try
        {
            AsioExcitationOutputChannelIndex = Math.Clamp(AsioExcitationOutputChannelIndex, 0, outMax - 1);
            if (AsioReferenceOutputChannelIndex >= 0)
            {
                AsioReferenceOutputChannelIndex = Math.Clamp(AsioReferenceOutputChannelIndex, 0, outMax - 1);
            }

            AsioRefInputChannelIndex = Math.Clamp(AsioRefInputChannelIndex, 0, inMax - 1);
            AsioMicInputChannelIndex = Math.Clamp(AsioMicInputChannelIndex, 0, inMax - 1);
        }
        finally
        {
            _suppressAsioRoutingMemory = false;
        }

        if (resetToDefaultsIfInvalid && !IsAsioChannelMapValidForMeasure())
        {
            ApplyDefaultAsioRouting();
        }
    }

    /// <summary>
    /// Adds an entry only when none exists, so a stored routing is never replaced by current
    /// values. The only caller in this file passes a non-blank name.
    /// </summary>
    private void EnsureAsioRoutingCachedForDriver(string? driverName)
    {
        var key = NormalizeAsioDriverKey(driverName!);
        if (_asioRoutingByDriver.ContainsKey(key))
        {
            return;
        }

        _asioRoutingByDriver[key] = CaptureCurrentAsioRoutingSnapshot();
    }

    /// <summary>
    /// A new instance is made each time, so the cached entry does not change when the live indices
    /// change later.
    /// </summary>
    private AsioDriverRoutingSnapshot CaptureCurrentAsioRoutingSnapshot() =>
        new()
        {
            ExcitationOutputChannelIndex = AsioExcitationOutputChannelIndex,
            ReferenceOutputChannelIndex = AsioReferenceOutputChannelIndex,
            RefInputChannelIndex = AsioRefInputChannelIndex,
            MicInputChannelIndex = AsioMicInputChannelIndex
        };

    /// <summary>
    /// Copies all four indices so settings and the cache never share a snapshot instance.
    /// </summary>
    private static AsioDriverRoutingSnapshot CloneRoutingSnapshot(AsioDriverRoutingSnapshot snap) =>
        new()
        {
            ExcitationOutputChannelIndex = snap.ExcitationOutputChannelIndex,
            ReferenceOutputChannelIndex = snap.ReferenceOutputChannelIndex,
            RefInputChannelIndex = snap.RefInputChannelIndex,
            MicInputChannelIndex = snap.MicInputChannelIndex
        };

    /// <summary>
    /// Only surrounding whitespace is removed; letter case is kept.
    /// </summary>
    private static string NormalizeAsioDriverKey(string driverName) =>
        driverName.Trim();

    /// <summary>
    /// Repeats the guards of OnAsioChannelMapIndexChanged, so direct callers also skip saving
    /// during suppressed writes, settings apply and initialization.
    /// </summary>
    private void PersistAsioRoutingMemoryIfNeeded()
    {
        if (_suppressAsioRoutingMemory || _applyingUserAppSettings || _mainViewModelInitializing)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(SelectedAsioDriverName))
        {
            SaveAsioRoutingForDriver(SelectedAsioDriverName);
        }
    }

    #endregion

    #region Audio Session Ownership

    /// <summary>
    /// The owner is stored as an int so Volatile.Read and Volatile.Write can be used; it is cast
    /// back to the enum here.
    /// </summary>
    private AudioSessionOwner AudioSessionOwner =>
        (AudioSessionOwner)Volatile.Read(ref _audioSessionOwner);

    private void LogAsioLifecycle(string message)
    {
        DiagnosticLog.Audio($"[ASIO-LIFECYCLE] {message}");
    }

    /// <summary>
    /// Always stores the new owner but logs only when it actually changes.
    /// </summary>
    private void SetAudioSessionOwner(AudioSessionOwner owner, string reason)
    {
        var previous = AudioSessionOwner;
        Volatile.Write(ref _audioSessionOwner, (int)owner);
        if (previous != owner)
        {
            LogAsioLifecycle($"owner={owner} (was {previous}) reason={reason}");
        }
    }

    /// <summary>
    /// True when something explicitly needs live input. Live RTA requests count only outside the
    /// operator sweep mode.
    /// </summary>
    private bool HasExplicitLiveMonitorConsumer() =>
        ShouldKeepMicCaptureAlive()
        || (!IsOperatorSweepMode() && LiveRtaMonitorRequested)
        || IsPinkRtaLiveDisplayActive()
        || IsPinkAmbientMicMonitorDesired();

    /// <summary>
    /// In sweep mode with no live RTA request, pink ambient monitor or pink RTA display, this
    /// returns false even if the monitor is already active. Otherwise it is true when the monitor
    /// is active or any explicit consumer exists.
    /// </summary>
    private bool ShouldAutoStartInputMonitorOnIoChange()
    {
        if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode)
            && !LiveRtaMonitorRequested
            && !IsPinkAmbientMicMonitorDesired()
            && !IsPinkRtaLiveDisplayActive())
        {
            return false;
        }

        return _inputMonitorActive || HasExplicitLiveMonitorConsumer() || IsPinkAmbientMicMonitorDesired();
    }

    /// <summary>
    /// Startup and session restore are checked first, so no monitor starts automatically while they
    /// run, whatever consumers exist.
    /// </summary>
    private void RequestInputMonitorIfExplicitlyNeeded(string source)
    {
        if (_applicationStartupInProgress || _restoringSession)
        {
            LogAsioLifecycle($"skip_auto_monitor source={source} reason=startup_or_restore");
            return;
        }

        if (!ShouldAutoStartInputMonitorOnIoChange())
        {
            LogAsioLifecycle($"skip_auto_monitor source={source}");
            return;
        }

        ScheduleTryStartInputMonitorAsync();
    }

    /// <summary>
    /// True means blocked. First, a running measurement blocks RtaLive, NoiseAmbient and CheckIo.
    /// Next, a stale sweep session is handed to the monitor and the request allowed. Then a
    /// SweepMeasure owner blocks those three, and a CheckIo owner blocks RtaLive and NoiseAmbient.
    /// Requests outside these lists, such as SweepMeasure, are allowed with an empty reason.
    /// </summary>
    private bool TryBlockAudioSessionRequest(AudioSessionOwner requested, out string reason)
    {
        if ((IsMeasuring || IsMeasureRunGateBusy)
            && (requested == AudioSessionOwner.RtaLive
                || requested == AudioSessionOwner.NoiseAmbient
                || requested == AudioSessionOwner.CheckIo))
        {
            reason = $"measure_running requested={requested}";
            LogAsioLifecycle($"blocked reason={reason}");
            return true;
        }

        var current = AudioSessionOwner;
        // This check comes after the measuring block, so the handoff happens only when no
        // measurement is running; the request is then allowed.
        if (AudioSessionHandoffPolicy.ShouldAllowMonitorRequestDespiteStaleSweep(
                current,
                requested,
                IsMeasuring,
                IsMeasureRunGateBusy))
        {
            HandoffSweepMeasureSessionToMonitor($"stale_sweep_resolve:{requested}");
            reason = string.Empty;
            return false;
        }

        if (current == AudioSessionOwner.SweepMeasure
            && (requested == AudioSessionOwner.RtaLive
                || requested == AudioSessionOwner.NoiseAmbient
                || requested == AudioSessionOwner.CheckIo))
        {
            reason = $"measure_session_active requested={requested}";
            LogAsioLifecycle($"blocked reason={reason}");
            return true;
        }

        if (current == AudioSessionOwner.CheckIo
            && (requested == AudioSessionOwner.RtaLive
                || requested == AudioSessionOwner.NoiseAmbient))
        {
            reason = $"checkio_session_active requested={requested}";
            LogAsioLifecycle($"blocked reason={reason}");
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// An active sidebar live RTA wins. Next comes the pink RTA display, or a pink-noise signal
    /// with ambient RTA enabled, which gives NoiseAmbient. Everything else falls back to RtaLive.
    /// </summary>
    private AudioSessionOwner ResolveInputMonitorSessionOwner()
    {
        if (IsSidebarLiveRtaMonitorActive())
        {
            return AudioSessionOwner.RtaLive;
        }

        if (IsPinkRtaLiveDisplayActive() || (IsPinkNoiseSignalType(SelectedSignalType) && AmbientRtaLiveEnabled))
        {
            return AudioSessionOwner.NoiseAmbient;
        }

        return AudioSessionOwner.RtaLive;
    }

    #endregion
}
