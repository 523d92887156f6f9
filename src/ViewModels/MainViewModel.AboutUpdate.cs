/*
 * Drives the About/update panel from update-coordinator snapshots and turns each snapshot into
 * display lines, a status line, and the manifest that the download and release-notes commands act
 * on. The same part also holds several other concerns. It exposes the delay-lock display
 * properties, which RefreshAdvancedDelayLockUi refreshes. It resolves the applied I/O channels,
 * where the 1 kHz check snapshot wins over the committed routing and per-backend settings are the
 * last fallback. It checks ASIO preconditions and runs capture diagnostics for the 1 kHz check. It
 * applies the theme and restyles charts, and it builds routing summary labels. The ASIO capture
 * diagnostics open with BeginAsioCaptureCheckDiagnostics and close with
 * EndAsioCaptureCheckDiagnostics, and the per-tick loggers in between do nothing unless the ASIO
 * setup is active and the check is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.IntegralTransforms;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Seeds the About fields before any check. It writes the static lines from default settings,
    /// then subscribes and applies the coordinator's last snapshot, which overwrites those lines
    /// with snapshot values and shows a check that already ran. Subscribing before reading
    /// LastSnapshot means a snapshot raised in between still reaches the handler.
    /// </summary>
    private void InitializeAboutUpdateState()
    {
        _aboutUpdateSettings = Services.Update.UpdateSettings.CreateDefault();
        // The channel name here comes only from the build type and is not written into
        // _aboutUpdateSettings.
        SelectedUpdateChannelName = Services.Update.UpdateChannelResolver.IsBetaBuild()
            ? "Beta"
            : "Stable";
        RefreshAboutUpdateStaticFields(_aboutUpdateSettings);
        UpdateStatusLine = "Update: chưa kiểm tra";
        Services.Update.UpdateCoordinator.Instance.SnapshotChanged += OnUpdateCoordinatorSnapshotChanged;
        ApplyAboutUpdateSnapshot(Services.Update.UpdateCoordinator.Instance.LastSnapshot, false);
    }

    /// <summary>
    /// Bound properties are only written on the dispatcher thread. The handler runs inline when
    /// CheckAccess succeeds; otherwise it queues with BeginInvoke, so the raising thread is not
    /// blocked.
    /// </summary>
    private void OnUpdateCoordinatorSnapshotChanged(
        Services.Update.UpdateDiagnosticsSnapshot snapshot,
        bool isChecking)
    {
        var apply = () => ApplyAboutUpdateSnapshot(snapshot, isChecking);
        if (UiAppDispatcher.CheckAccess())
            apply();
        else
            UiAppDispatcher.BeginInvoke(apply);
    }

    /// <summary>
    /// Rebuilds _aboutUpdateSettings from defaults plus the snapshot's version, channel and
    /// manifest URL, so the next manual check and download use what the coordinator last reported.
    /// It then picks one of three states in order: checking, never checked, or a finished check.
    /// </summary>
    internal void ApplyAboutUpdateSnapshot(
        Services.Update.UpdateDiagnosticsSnapshot snapshot,
        bool isChecking)
    {
        _aboutUpdateSettings = Services.Update.UpdateSettings.CreateDefault();
        _aboutUpdateSettings.CurrentVersion = snapshot.CurrentVersion;
        _aboutUpdateSettings.Channel = snapshot.Channel;
        _aboutUpdateSettings.ManifestUrl = snapshot.ManifestUrl;

        AboutUpdateCurrentVersionLine = $"Phiên bản hiện tại: {snapshot.CurrentVersion}";
        AboutUpdateChannelLine = $"Kênh: {snapshot.Channel}";
        AboutUpdateManifestLine = $"Manifest: {snapshot.ManifestUrl}";
        AboutUpdateAppProductIdLine = $"Product ID: {snapshot.AppProductId}";
        // Falls back to the placeholder text until a check has finished and returned a non-blank
        // manifest product ID.
        AboutUpdateManifestProductIdLine = FormatManifestProductIdLine(
            snapshot.ManifestProductId,
            snapshot.LastCheckedUtc);
        AboutUpdateLastCheckedLine =
            $"Lần kiểm tra cuối: {Services.Update.UpdateStatusMessages.FormatLastChecked(snapshot.LastCheckedUtc)}";
        // CanCheck is always the inverse of IsChecking, and the manual-check command names
        // AboutUpdateCanCheck as its CanExecute.
        AboutUpdateIsChecking = isChecking;
        AboutUpdateCanCheck = !isChecking;

        // While checking, the download buttons are hidden, but _aboutAvailableManifest keeps its
        // previous value.
        if (isChecking)
        {
            AboutUpdateStatusText = "Đang kiểm tra cập nhật...";
            AboutUpdateShowDownloadActions = false;
            UpdateStatusLine = "Update: đang kiểm tra...";
            return;
        }

        // A null LastCheckedUtc means no finished check, so any stored manifest is dropped and the
        // download commands return early.
        if (snapshot.LastCheckedUtc == null)
        {
            AboutUpdateStatusText = "Chưa kiểm tra cập nhật.";
            AboutUpdateShowDownloadActions = false;
            _aboutAvailableManifest = null;
            UpdateStatusLine = "Update: chưa kiểm tra";
            return;
        }

        AboutUpdateStatusText = Services.Update.UpdateStatusMessages.BuildStatusMessage(
            snapshot.Status,
            snapshot.ErrorReason,
            snapshot.LatestVersion,
            snapshot.DownloadProbeError);

        // Example: IsUpdateAvailable is true and Manifest is null. The buttons stay hidden and the
        // stored manifest is null, so both download commands return early.
        AboutUpdateShowDownloadActions = snapshot.IsUpdateAvailable && snapshot.Manifest != null;
        _aboutAvailableManifest = snapshot.IsUpdateAvailable ? snapshot.Manifest : null;

        // An available update takes priority. Failed, ProductMismatch and ChannelMismatch are
        // reported as errors that reuse the status text. Every other status reads as already up to
        // date.
        UpdateStatusLine = snapshot.IsUpdateAvailable
            ? $"Update: có bản mới {snapshot.LatestVersion}"
            : snapshot.Status == Services.Update.UpdateCheckStatus.Failed
              || snapshot.Status == Services.Update.UpdateCheckStatus.ProductMismatch
              || snapshot.Status == Services.Update.UpdateCheckStatus.ChannelMismatch
                ? $"Update: lỗi — {AboutUpdateStatusText}"
                : "Update: đã là bản mới nhất";
    }

    /// <summary>
    /// Used only before a snapshot arrives. It reads ProductId from settings, whereas the snapshot
    /// path uses AppProductId, and it always shows the manifest product ID placeholder.
    /// </summary>
    private void RefreshAboutUpdateStaticFields(Services.Update.UpdateSettings settings)
    {
        AboutUpdateCurrentVersionLine = $"Phiên bản hiện tại: {settings.CurrentVersion}";
        AboutUpdateChannelLine = $"Kênh: {settings.Channel}";
        AboutUpdateManifestLine = $"Manifest: {settings.ManifestUrl}";
        AboutUpdateAppProductIdLine = $"Product ID: {settings.ProductId}";
        AboutUpdateManifestProductIdLine = "Manifest product ID: (chưa kiểm tra)";
    }

    /// <summary>
    /// Example: a check time with manifestProductId "  " still gives the placeholder; a check time
    /// with a real ID shows that ID.
    /// </summary>
    private static string FormatManifestProductIdLine(
        string? manifestProductId,
        DateTimeOffset? lastCheckedUtc)
    {
        if (lastCheckedUtc == null || string.IsNullOrWhiteSpace(manifestProductId))
            return "Manifest product ID: (chưa kiểm tra)";

        return $"Manifest product ID: {manifestProductId}";
    }

    /// <summary>
    /// Runs a manual check with the current settings. Normal progress and results arrive through
    /// SnapshotChanged. ConfigureAwait(true) resumes on the captured context, so the catch block
    /// writes bound properties on the UI thread. The catch also resets IsChecking and CanCheck
    /// itself, so the button is usable again after an exception.
    /// </summary>
    [RelayCommand(CanExecute = nameof(AboutUpdateCanCheck))]
    private async Task AboutCheckForUpdates()
    {
        try
        {
            await Services.Update.UpdateCoordinator.Instance.CheckAsync(
                Services.Update.UpdateCheckSource.Manual,
                _aboutUpdateSettings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            UpdateStatusLine = $"Update check failed: {ShortError(ex)}";
            AboutUpdateStatusText = Services.Update.UpdateStatusMessages.Error(ShortError(ex));
            AboutUpdateIsChecking = false;
            AboutUpdateCanCheck = true;
        }
    }

    /// <summary>
    /// Needs both an available manifest and a main window to own the flow; otherwise it silently
    /// does nothing. The view model is passed as the flow's host.
    /// </summary>
    [RelayCommand]
    private void AboutDownloadUpdate()
    {
        if (_aboutAvailableManifest == null)
            return;
        if (Application.Current?.MainWindow is not { } window)
            return;
        Services.Update.UpdateFlowCoordinator.TryBeginUpdateNowFlow(
            window,
            _aboutAvailableManifest,
            _aboutUpdateSettings,
            this);
    }

    /// <summary>
    /// UseShellExecute lets the shell's default handler open the URL. A failure shows a toast
    /// instead of propagating out of the command.
    /// </summary>
    [RelayCommand]
    private void AboutViewReleaseNotes()
    {
        var url = _aboutAvailableManifest?.ReleaseNotesUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PushToast($"Không mở được ghi chú phát hành: {ShortError(ex)}");
        }
    }

    /// <summary>
    /// Copies the coordinator's last snapshot, not the About fields. Clipboard.SetText can throw
    /// when the clipboard is held by another process, so errors become a toast.
    /// </summary>
    [RelayCommand]
    private void AboutCopyUpdateDiagnostics()
    {
        try
        {
            var text = Services.Update.UpdateCoordinator.Instance.LastSnapshot.BuildDiagnosticsClipboardText();
            System.Windows.Clipboard.SetText(text);
            PushToast("Đã sao chép thông tin chẩn đoán cập nhật.");
        }
        catch (Exception ex)
        {
            PushToast($"Không sao chép được: {ShortError(ex)}");
        }
    }

    /// <summary>
    /// Computed on each read with no backing field. Views only see changes when
    /// RefreshAdvancedDelayLockUi raises PropertyChanged.
    /// </summary>
    public string AdvancedMeasuredDelayLine =>
        Services.Ui.PhaseDelayLockUiHelper.FormatMeasuredDelayLine(
            Services.Ui.PhaseDelayLockUiHelper.ResolveMeasuredDelayMs(_lastSweepMeasurementResult));

    /// <summary>
    /// A missing mode item is treated as SmartAuto, both for the label and for the manual-delay
    /// configured test.
    /// </summary>
    public string AdvancedDelayTrustLabel =>
        Services.Ui.PhaseDelayLockUiHelper.FormatDelayTrustLabel(
            SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto,
            IsSmartDelayLockActive,
            Services.Ui.PhaseDelayLockUiHelper.IsManualDelayConfigured(
                SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto,
                ManualDelayMsInput),
            _phaseRegionTrust);

    /// <summary>
    /// Non-empty only in Manual mode with input that parses. ShowAdvancedManualDelayLockedLine
    /// derives its visibility from this text.
    /// </summary>
    public string AdvancedManualDelayLockedLine =>
        SelectedDelayLockModeItem?.Mode == DelayLockMode.Manual
        && Services.Ui.PhaseDelayLockUiHelper.TryParseManualDelayMs(ManualDelayMsInput, out var manualMs)
            ? Services.Ui.PhaseDelayLockUiHelper.FormatManualDelayLockedLine(manualMs)
            : string.Empty;

    public bool ShowAdvancedManualDelayLockedLine =>
        !string.IsNullOrWhiteSpace(AdvancedManualDelayLockedLine);

    /// <summary>
    /// First it lets the helper replace ManualDelayMsInput with a default based on the measured
    /// delay and mode. The input is written only when it differs ordinally, and a null default
    /// becomes empty. The notifications are raised after that write so the computed properties read
    /// the updated input.
    /// </summary>
    internal void RefreshAdvancedDelayLockUi()
    {
        var defaultManualInput = Services.Ui.PhaseDelayLockUiHelper.ResolveDefaultManualDelayInput(
            ManualDelayMsInput,
            Services.Ui.PhaseDelayLockUiHelper.ResolveMeasuredDelayMs(_lastSweepMeasurementResult),
            SelectedDelayLockModeItem?.Mode ?? DelayLockMode.SmartAuto);
        if (!string.Equals(defaultManualInput, ManualDelayMsInput, StringComparison.Ordinal))
            ManualDelayMsInput = defaultManualInput ?? string.Empty;

        OnPropertyChanged(nameof(AdvancedMeasuredDelayLine));
        OnPropertyChanged(nameof(AdvancedDelayTrustLabel));
        OnPropertyChanged(nameof(AdvancedManualDelayLockedLine));
        OnPropertyChanged(nameof(ShowAdvancedManualDelayLockedLine));
        OnPropertyChanged(nameof(IsManualDelayLockVisible));
    }

    /// <summary>
    /// The 1 kHz check routing snapshot takes precedence over the committed routing; the result is
    /// null only when neither exists.
    /// </summary>
    internal IoRoutingSnapshot? ResolveAppliedRoutingSnapshot() =>
        _io1kHzCheckRoutingSnapshot ?? _committedIoRoutingSnapshot;

    /// <summary>
    /// Example: with no snapshot, an ASIO setup returns AsioMicInputChannelIndex and a WASAPI setup
    /// returns SweepMicInputChannelIndex.
    /// </summary>
    internal int ResolveAppliedMicInputChannelIndex()
    {
        var snapshot = ResolveAppliedRoutingSnapshot();
        if (snapshot != null)
            return snapshot.MicInputChannelIndex;

        return IsSmaartAsioMeasurementSetup
            ? AsioMicInputChannelIndex
            : SweepMicInputChannelIndex;
    }

    /// <summary>
    /// Same precedence as the mic channel: snapshot first, then the backend-specific reference
    /// input setting.
    /// </summary>
    internal int ResolveAppliedRefInputChannelIndex()
    {
        var snapshot = ResolveAppliedRoutingSnapshot();
        if (snapshot != null)
            return snapshot.RefInputChannelIndex;

        return IsSmaartAsioMeasurementSetup
            ? AsioRefInputChannelIndex
            : WasapiRefInputChannelIndex;
    }

    /// <summary>
    /// The snapshot's speaker output is the excitation channel; without a snapshot, the backend
    /// setting decides.
    /// </summary>
    internal int ResolveAppliedExcitationOutputChannelIndex()
    {
        var snapshot = ResolveAppliedRoutingSnapshot();
        if (snapshot != null)
            return snapshot.SpeakerOutputChannelIndex;

        return IsSmaartAsioMeasurementSetup
            ? AsioExcitationOutputChannelIndex
            : WasapiOutputChannelIndex;
    }

    /// <summary>
    /// Resolves the output that sends the reference signal, using the same snapshot-then-backend
    /// order.
    /// </summary>
    internal int ResolveAppliedRefSendOutputChannelIndex()
    {
        var snapshot = ResolveAppliedRoutingSnapshot();
        if (snapshot != null)
            return snapshot.RefSendOutputChannelIndex;

        return IsSmaartAsioMeasurementSetup
            ? AsioReferenceOutputChannelIndex
            : WasapiReferenceOutputChannelIndex;
    }

    /// <summary>
    /// Returns true with a reason when live RTA must be blocked; false means it may proceed, which
    /// is always the case outside the ASIO setup. The checks run in order: routing applied, output
    /// selected, same driver. Each block logs a distinct reason code.
    /// </summary>
    internal bool TryResolveAsioRtaBlockReason(out string reasonVi)
    {
        reasonVi = string.Empty;
        if (!IsSmaartAsioMeasurementSetup)
            return false;

        // When a sidebar live RTA, a mic calibration session or the pink RTA display is active, a
        // missing output is tolerated.
        var sidebarLiveRtaActive =
            IsSidebarLiveRtaMonitorActive() || _micCal94SessionActive || IsPinkRtaLiveDisplayActive();
        if (_committedIoRoutingSnapshot == null && _io1kHzCheckRoutingSnapshot == null)
        {
            reasonVi = "Apply Routing trước khi bật 1 kHz CHECK.";
            Services.Diagnostics.RtaLiveDiagnostics.LogStartRequest(
                "ASIO_PRO", null, SelectedAsioDriverName, false, "apply_routing_required");
            return true;
        }

        // Endpoint items are resolved only after routing is known to exist and before
        // SelectedOutput is read below.
        EnsureOperatorIoEndpointItemsResolved();
        ResolveAsioCheckIoEndpointItems();

        if (!sidebarLiveRtaActive && SelectedOutput == null)
        {
            reasonVi = "Live RTA ASIO cần chọn output cùng driver.";
            Services.Diagnostics.RtaLiveDiagnostics.LogStartRequest(
                "ASIO_PRO", ResolveAppliedRoutingSnapshot(), SelectedAsioDriverName, false, "asio_output_required");
            return true;
        }

        // With no output selected but a live display active, the same-driver check is skipped
        // entirely.
        if (SelectedOutput != null && !TryValidateAsioInputOutputSameDriver(out var driverReason))
        {
            reasonVi = driverReason;
            Services.Diagnostics.RtaLiveDiagnostics.LogStartRequest(
                "ASIO_PRO", ResolveAppliedRoutingSnapshot(), SelectedAsioDriverName, false, "asio_driver_mismatch");
            return true;
        }

        return false;
    }

    /// <summary>
    /// The flag is raised around the assignment and cleared in finally even if the setter throws,
    /// so a settings-loading path is not treated as a user change. The theme is then applied
    /// without persisting. Removing the handler before adding it keeps a single subscription if
    /// this runs more than once.
    /// </summary>
    internal void InitializeAppThemeFromSettings(UserAppSettings? settings)
    {
        var theme = Services.Ui.GalbevelThemeManager.ParseThemeName(settings?.AppThemeName);
        _applyingUserAppSettings = true;
        try
        {
            SelectedAppTheme = theme;
        }
        finally
        {
            _applyingUserAppSettings = false;
        }

        ApplyAppTheme(theme, persist: false);
        Services.Ui.GalbevelThemeManager.ThemeChanged -= OnAppThemeChanged;
        Services.Ui.GalbevelThemeManager.ThemeChanged += OnAppThemeChanged;
    }

    /// <summary>
    /// Only refreshes the status line and charts; the theme itself has already been applied by the
    /// manager.
    /// </summary>
    private void OnAppThemeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(AppThemeStatusLine));
        RefreshChartsForThemeChange();
    }

    /// <summary>
    /// Saves settings only when asked to, and never while persistence is suppressed or user
    /// settings are being applied.
    /// </summary>
    private void ApplyAppTheme(AppThemeKind theme, bool persist)
    {
        Services.Ui.GalbevelThemeManager.Apply(theme, true);
        OnPropertyChanged(nameof(AppThemeStatusLine));
        if (persist && !_suppressAppSettingsPersist && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();
    }

    /// <summary>
    /// Each theme command only assigns SelectedAppTheme.
    /// </summary>
    [RelayCommand]
    private void SetAppThemeGalbevelDark() => SelectedAppTheme = AppThemeKind.GalbevelDark;

    [RelayCommand]
    private void SetAppThemeGalbevelLight() => SelectedAppTheme = AppThemeKind.GalbevelLight;

    [RelayCommand]
    private void SetAppThemeFollowWindows() => SelectedAppTheme = AppThemeKind.FollowWindows;

    /// <summary>
    /// Restyles both analysis plots. The RTA chrome and series style are reapplied only when the
    /// measured series is RTA or a pink-noise signal is selected. Then it restyles the phase tools
    /// plots and the stacked seam, invalidates with data update, and resyncs the sub-align overlay.
    /// </summary>
    private void RefreshChartsForThemeChange()
    {
        if (AnalysisPlot is { } mainPlot)
            Services.AnalysisPlotChartThemeHelper.ApplyChartTheme(mainPlot);
        if (AnalysisPhasePlot is { } phasePlot)
            Services.AnalysisPlotChartThemeHelper.ApplyChartTheme(phasePlot);

        if (_measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
            || IsPinkNoiseSignalType(SelectedSignalType))
        {
            Services.AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, true);
            RefreshRtaMeasuredChartStyle();
        }

        RefreshPhaseToolsPlotsForTheme();
        RefreshStackedAnalysisChartSeam();
        AnalysisPlot?.InvalidatePlot(true);
        AnalysisPhasePlot?.InvalidatePlot(true);
        SyncSubAlignChartOverlay();
    }

    /// <summary>
    /// Covers the public, expanded and private detail plots; any of them may be null and is
    /// skipped.
    /// </summary>
    private void RefreshPhaseToolsPlotsForTheme()
    {
        foreach (var plot in new[]
                 {
                     PhaseToolsMagnitudePlot,
                     PhaseToolsRelativeMagnitudePlot,
                     PhaseToolsPhasePlot,
                     PhaseToolsImpulsePlot,
                     PhaseToolsMagnitudePlotExpanded,
                     PhaseToolsPhasePlotExpanded,
                     PhaseToolsImpulsePlotExpanded,
                     _phaseToolsMagnitudePlotDetail,
                     _phaseToolsRelativeMagnitudePlotDetail,
                     _phaseToolsPhasePlotDetail,
                     _phaseToolsImpulsePlotDetail
                 })
        {
            if (plot != null)
                Services.AnalysisPlotChartThemeHelper.ApplyChartTheme(plot);
        }
    }

    /// <summary>
    /// A blank or whitespace message is exposed as null.
    /// </summary>
    string? IIoConfigRoutingSink.IoConfigAsioCaptureDiagnosticMessage =>
        string.IsNullOrWhiteSpace(_asioCaptureDiagnosticMessageVi) ? null : _asioCaptureDiagnosticMessageVi;

    /// <summary>
    /// Runs only with an AsioDuplexAudioEngine in the ASIO setup. It bumps the generation so each
    /// check session gets a new number and records the start tick. It throws if the check routing
    /// snapshot is not set, so callers must assign _io1kHzCheckRoutingSnapshot first.
    /// </summary>
    private void BeginAsioCaptureCheckDiagnostics()
    {
        if (!IsSmaartAsioMeasurementSetup ||
            _audioEngine is not AsioDuplexAudioEngine)
        {
            return;
        }

        _asioCaptureDiagGeneration++;
        var snap = _io1kHzCheckRoutingSnapshot
                   ?? throw new InvalidOperationException("IO CHECK routing snapshot missing.");
        var checkMic = snap.MicInputChannelIndex;
        var checkRef = snap.RefInputChannelIndex;
        var captureCh = AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine);
        _io1kHzCheckStartedTickCount = Environment.TickCount64;
        // The driver name is taken from the engine's active driver, then the selected driver, then
        // an empty string.
        AsioCaptureDiagnostics.BeginCheckSession(
            _asioCaptureDiagGeneration,
            (_audioEngine as AsioDuplexAudioEngine)?.ActiveDriverName ?? SelectedAsioDriverName ?? string.Empty,
            checkMic,
            checkRef,
            captureCh);
        DiagnosticLog.Audio(
            $"[IO-CHECK-DIAG] begin gen={_asioCaptureDiagGeneration} captureCh={captureCh} micIn={checkMic} refIn={checkRef}");
    }

    /// <summary>
    /// Clears the user message and the log counter so the next session's every-15th-tick logging
    /// starts from zero.
    /// </summary>
    private void EndAsioCaptureCheckDiagnostics()
    {
        AsioCaptureDiagnostics.EndCheckSession();
        _asioCaptureDiagnosticMessageVi = string.Empty;
        _io1kHzCaptureDiagLogTicks = 0;
    }

    /// <summary>
    /// Notifies the live meters only when the message text changes ordinally, avoiding a
    /// notification on every meter update.
    /// </summary>
    private void UpdateAsioCaptureDiagnosticUi()
    {
        if (!IsSmaartAsioMeasurementSetup || !_isIo1kHzCheckRunning)
            return;

        var userMessage = AsioCaptureDiagnostics.ResolveUserMessageVi();
        if (string.Equals(_asioCaptureDiagnosticMessageVi, userMessage, StringComparison.Ordinal))
            return;

        _asioCaptureDiagnosticMessageVi = userMessage;
        NotifyIoConfigLiveMetersChanged();
    }

    /// <summary>
    /// Converts linear peaks to dBFS. Non-finite or non-positive peaks become negative infinity, so
    /// a peak of 0 logs as -inf rather than an invalid number. The meter's own dBFS values are
    /// logged alongside for comparison.
    /// </summary>
    private void LogIo1kHzMappedCaptureDiagnostics(LiveMeterSnapshot meterSnap, int captureChannels)
    {
        if (!IsSmaartAsioMeasurementSetup || !_isIo1kHzCheckRunning)
            return;

        var snap = _io1kHzCheckRoutingSnapshot
                   ?? throw new InvalidOperationException("IO CHECK routing snapshot missing.");
        var checkMic = snap.MicInputChannelIndex;
        var checkRef = snap.RefInputChannelIndex;
        var micRaw = float.IsFinite(meterSnap.MicPeak) && meterSnap.MicPeak > 0f
            ? InputChannelLevelHelper.LinearToDbfs(meterSnap.MicPeak)
            : double.NegativeInfinity;
        var refRaw = float.IsFinite(meterSnap.RefPeak) && meterSnap.RefPeak > 0f
            ? InputChannelLevelHelper.LinearToDbfs(meterSnap.RefPeak)
            : double.NegativeInfinity;

        AsioCaptureDiagnostics.LogMappedCapture(
            checkMic,
            checkRef,
            captureChannels,
            micRaw,
            meterSnap.MicDbfs,
            refRaw,
            meterSnap.RefDbfs);
        UpdateAsioCaptureDiagnosticUi();
    }

    /// <summary>
    /// The counter increments before the test, so calls 15, 30, 45 and so on log the queue state
    /// and the others return.
    /// </summary>
    private void LogIo1kHzCaptureQueueDiagnostics(int avail, int minFloats)
    {
        if (!IsSmaartAsioMeasurementSetup || !_isIo1kHzCheckRunning)
            return;

        _io1kHzCaptureDiagLogTicks++;
        if (_io1kHzCaptureDiagLogTicks % 15 != 0)
            return;

        DiagnosticLog.Audio(
            $"[IO-1KHZ-CAP] queueAvail={avail} minFloats={minFloats} emptyCaptureTicks={_io1kHzEmptyCaptureTicks}");
    }

    /// <summary>
    /// Always passes outside the ASIO setup. Both device IDs must parse to a driver index and the
    /// indices must match; an ID that does not parse blocks. The driver check is logged with
    /// display names, falling back to IDs and then empty, before the result is decided.
    /// </summary>
    internal bool TryValidateAsioInputOutputSameDriver(out string blockReasonVi)
    {
        blockReasonVi = string.Empty;
        if (!IsSmaartAsioMeasurementSetup)
            return true;

        var inputId = SelectedMic?.DeviceId;
        var outputId = SelectedOutput?.DeviceId;
        var inputName = SelectedMic?.DisplayName ?? inputId ?? string.Empty;
        var outputName = SelectedOutput?.DisplayName ?? outputId ?? string.Empty;

        var inputOk = AsioEndpointIds.TryParseDriverIndex(inputId, out var inDriver);
        var outputOk = AsioEndpointIds.TryParseDriverIndex(outputId, out var outDriver);
        var driverMatch = inputOk && outputOk && inDriver == outDriver;

        AsioCaptureDiagnostics.LogDriverCheck(inputName, outputName, driverMatch);

        if (!inputOk || !outputOk || !driverMatch)
        {
            blockReasonVi = "ASIO Input/Output phải cùng một driver.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rebuilt on each read from the current maximum output count.
    /// </summary>
    public IReadOnlyList<string> AsioOutputChannelLabels =>
        AsioChannelMapHelper.BuildOutputLabels(AsioChannelMapMaxOutputs);

    /// <summary>
    /// Rebuilt on each read from the current maximum input count.
    /// </summary>
    public IReadOnlyList<string> AsioInputChannelLabels =>
        AsioChannelMapHelper.BuildInputLabels(AsioChannelMapMaxInputs);

    public string BetaIoRoutingCompactLine => BuildBetaIoRoutingCompactLine();

    public string RefChannelRoleLine => BuildRefChannelRoleLine();

    public string MicChannelRoleLine => BuildMicChannelRoleLine();

    public string OutChannelRoleLine => BuildOutChannelRoleLine();

    public string RefChannelTooltip =>
        "REF là tín hiệu tham chiếu. Nối từ Output/Loopback về Input REF. REF chuẩn để đo TF phải là dry loopback trước DSP/filter. Nếu REF lấy sau DSP, HPF/EQ/crossover có thể bị triệt tiêu.";

    public string MicChannelTooltip => "MIC là tín hiệu đo từ micro.";

    public string OutChannelTooltip => "OUT là kênh phát tone/sweep ra hệ thống.";

    public string WasapiInputChannelTooltip =>
        WasapiStereoCaptureCapable
            ? string.Empty
            : "WASAPI phụ thuộc thiết bị có xuất đủ 2 channel stereo. Đo TF chuẩn nên dùng ASIO nếu có.";

    /// <summary>
    /// Requires the WASAPI path and at least two channels from either the measured capture count or
    /// the engine's capture format; a missing format counts as zero.
    /// </summary>
    private bool WasapiStereoCaptureCapable =>
        !IsSmaartAsioMeasurementSetup &&
        Math.Max(_measureCaptureChannels, _audioEngine.CaptureWaveFormat?.Channels ?? 0) >= 2;

    public bool ShowWasapiInputChannelTooltip =>
        IsStandardWasapiMeasurementSetup && !string.IsNullOrWhiteSpace(WasapiInputChannelTooltip);

    /// <summary>
    /// For ASIO, missing mapping entries default to reference IN 0, mic IN 1, output left 0 and
    /// right -1. For WASAPI, the reference reads as Internal unless an external input channel is
    /// selected.
    /// </summary>
    internal string BuildBetaIoRoutingLogText()
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            var map = BuildUserAsioChannelMapping();
            var refIn = IoChannelLabelHelper.FormatAsioChannelShort(
                "IN",
                map.ReferenceInputChannel ?? 0);
            var micIn = IoChannelLabelHelper.FormatAsioChannelShort(
                "IN",
                map.MicrophoneInputChannel ?? 1);
            var outCh = BetaIoCheckSessionHelper.FormatCheckIoOutRoutingCompact(
                map.OutputLeftChannel ?? 0,
                map.OutputRightChannel ?? -1);
            return IoChannelLabelHelper.FormatBetaIoRoutingLog(refIn, micIn, outCh);
        }

        MapSweepReferenceSelection(out var refSource, out var refExternalIdxWasapi);
        var micIdx = ResolveActiveMicCaptureChannelIndex();
        var stereoCap = WasapiStereoCaptureCapable;
        var refShortWasapi = refSource == SweepReferenceSourceKind.ExternalInputChannel
            ? IoChannelLabelHelper.FormatWasapiInputShort(refExternalIdxWasapi, stereoCap)
            : "Internal";
        var micShortWasapi = IoChannelLabelHelper.FormatWasapiInputShort(micIdx, stereoCap);
        var outShortWasapi = IoChannelLabelHelper.FormatAsioChannelShort("OUT", WasapiOutputChannelIndex);
        return IoChannelLabelHelper.FormatBetaIoRoutingLog(refShortWasapi, micShortWasapi, outShortWasapi);
    }

    /// <summary>
    /// Builds the same parts as BuildBetaIoRoutingLogText but with the compact formatter. Channel
    /// defaults changed in one must be changed in the other to keep the two lines consistent.
    /// </summary>
    private string BuildBetaIoRoutingCompactLine()
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            var map = BuildUserAsioChannelMapping();
            var refIn = IoChannelLabelHelper.FormatAsioChannelShort(
                "IN",
                map.ReferenceInputChannel ?? 0);
            var micIn = IoChannelLabelHelper.FormatAsioChannelShort(
                "IN",
                map.MicrophoneInputChannel ?? 1);
            var outCh = BetaIoCheckSessionHelper.FormatCheckIoOutRoutingCompact(
                map.OutputLeftChannel ?? 0,
                map.OutputRightChannel ?? -1);
            return IoChannelLabelHelper.FormatBetaIoRoutingCompact(refIn, micIn, outCh);
        }

        MapSweepReferenceSelection(out var refSource, out var refExternalIdxWasapi);
        var micIdx = ResolveActiveMicCaptureChannelIndex();
        var stereoCapWasapi = WasapiStereoCaptureCapable;
        var refShortWasapi = refSource == SweepReferenceSourceKind.ExternalInputChannel
            ? IoChannelLabelHelper.FormatWasapiInputShort(refExternalIdxWasapi, stereoCapWasapi)
            : "Internal";
        var micShortWasapi = IoChannelLabelHelper.FormatWasapiInputShort(micIdx, stereoCapWasapi);
        var outShortWasapi = IoChannelLabelHelper.FormatAsioChannelShort("OUT", WasapiOutputChannelIndex);
        return IoChannelLabelHelper.FormatBetaIoRoutingCompact(refShortWasapi, micShortWasapi, outShortWasapi);
    }

    /// <summary>
    /// The ASIO branch reads AsioRefInputChannelIndex directly, not the user mapping or applied
    /// snapshot, so this line can differ from the compact routing line. The WASAPI branch shows a
    /// software reference unless an external input is selected.
    /// </summary>
    private string BuildRefChannelRoleLine()
    {
        if (IsSmaartAsioMeasurementSetup)
        {
            return IoChannelLabelHelper.FormatRoleLine(
                "REF",
                IoChannelLabelHelper.FormatAsioChannelLabel("IN", AsioRefInputChannelIndex));
        }

        MapSweepReferenceSelection(out var refSource, out var refExternalIdx);
        if (refSource != SweepReferenceSourceKind.ExternalInputChannel)
            return "REF: Internal (software)";

        return IoChannelLabelHelper.FormatRoleLine(
            "REF",
            IoChannelLabelHelper.FormatWasapiInputLabel(refExternalIdx, WasapiStereoCaptureCapable));
    }
}
