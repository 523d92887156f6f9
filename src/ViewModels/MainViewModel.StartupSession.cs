using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Locked;
using MineLix.Services.Orchestration;
using MineLix.Services.Update;

namespace MineLix.ViewModels;

/// <summary>
/// Startup gate, user preset files, the working session and session reset, as the view model
/// hands them to StartupCoordinator and SessionSaveCoordinator.
/// </summary>
public partial class MainViewModel
{
    private const string UserPresetFileFilter =
        "Galbevel Tools Analyzer Preset (*.titanaeq)|*.titanaeq|Legacy (*.titanaeq.json)|*.titanaeq.json";

    internal SessionDirtyTracker SessionDirtyTracker => _sessionCoordinator.DirtyTracker;

    internal string? WorkingSessionCreatedAtIso => _workingSessionCreatedAtIso;

    private WorkspaceWorkflow? _workspaceWorkflow;

    /// <summary>Export and workspace-template file workflows (PEQ CSV/JSON, HTML report, chart PNG, templates).</summary>
    private WorkspaceWorkflow Workflow => _workspaceWorkflow ??= new WorkspaceWorkflow(this);

    // ---- Startup gate (StartupCoordinator) ----

    /// <summary>
    /// Marks startup as running and starts a forced device enumeration, whose end completes
    /// <see cref="WaitForStartupDeviceEnumerationAsync"/>.
    /// </summary>
    internal void BeginStartupGate()
    {
        _applicationStartupInProgress = true;
        _startupDeviceEnumerationSignaled = false;
        _startupDeviceEnumerationTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        DiagnosticLog.Startup("startup_gate begin");
        RequestRefreshAudioDevices(force: true, fullAsioProbe: false);
    }

    /// <summary>True when the startup device enumeration finished within the timeout.</summary>
    internal async Task<bool> WaitForStartupDeviceEnumerationAsync(TimeSpan timeout)
    {
        var tcs = _startupDeviceEnumerationTcs;
        if (tcs == null)
            return true;
        var finished = await Task.WhenAny(tcs.Task, Task.Delay(timeout)).ConfigureAwait(true);
        return finished == tcs.Task;
    }

    internal void ApplyStartupSlowDeviceWarning()
    {
        StatusMessage = "Thiết bị âm thanh phản hồi chậm — danh sách thiết bị có thể chưa đầy đủ. Bấm Refresh trong I/O để thử lại.";
        PushToast("Thiết bị âm thanh phản hồi chậm khi khởi động.");
    }

    /// <summary>Startup shows a clean chart: restored configuration, no old measurement.</summary>
    internal void ClearMeasurementDisplayForStartup() => ResetAnalysisSession(clearMeasurements: true);

    /// <summary>
    /// Ends the startup gate. A device wait still pending is released as not completed.
    /// </summary>
    internal void CompleteStartupGate()
    {
        _applicationStartupInProgress = false;
        SignalStartupDeviceEnumerationComplete(false);
        DiagnosticLog.Startup("startup_gate complete");
    }

    /// <summary>Called once the main window has faded in: schedules the automatic update check.</summary>
    internal void NotifyApplicationReadyAfterFadeIn()
    {
        if (Application.Current?.MainWindow is { } window)
            UpdateStartupCoordinator.Instance.Schedule(window, this);
    }

    // ---- User preset files (*.titanaeq) ----

    private Microsoft.Win32.SaveFileDialog CreateUserPresetSaveFileDialog()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = UserPresetFileFilter,
            DefaultExt = GalbevelSessionJson.PresetExtension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = DefaultUserPresetFileName,
        };
        var suggested = ResolveSuggestedUserPresetSavePath();
        var dir = string.IsNullOrWhiteSpace(suggested) ? null : Path.GetDirectoryName(suggested);
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
        {
            dlg.InitialDirectory = dir;
            dlg.FileName = Path.GetFileName(suggested);
        }

        return dlg;
    }

    /// <summary>
    /// Saves the current session as a preset file and remembers its path. The creation time of
    /// the first save is kept for later saves of the same session.
    /// </summary>
    private async Task<bool> TryWriteUserPresetToPathAsync(string path, string reason)
    {
        try
        {
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var created = string.IsNullOrWhiteSpace(_sessionCreatedAtIso) ? now : _sessionCreatedAtIso;
            var doc = BuildSessionDocument(created, now);
            await GalbevelSessionJson.WriteAsync(path, doc).ConfigureAwait(true);
            _sessionCreatedAtIso = created;
            RememberLastUserPresetFilePath(path);
            DiagnosticLog.SessionSave($"preset saved reason={reason} file={Path.GetFileName(path)}");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.SessionSave($"preset save failed reason={reason} error={ex.Message}");
            MessageBox.Show("Không lưu được preset:\n" + ShortError(ex), "Galbevel Tools Analyzer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Opens a preset file onto the view model. Without loadMeasurementData only the configuration
    /// is applied (no measured curves, sweep result or snapshots). Unsaved changes are confirmed
    /// first unless skipUnsavedPrompt; a failure shows a dialog unless suppressErrorDialog, and a
    /// toast either way.
    /// </summary>
    internal bool TryRestoreUserPresetFromPath(
        string path,
        bool loadMeasurementData,
        bool skipUnsavedPrompt,
        bool suppressErrorDialog)
    {
        if (!skipUnsavedPrompt && SessionDirtyTracker.AnyDirty
            && MessageBox.Show(
                "Phiên hiện tại có thay đổi chưa lưu. Mở preset và bỏ các thay đổi này?",
                "Galbevel Tools Analyzer",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }

        string error;
        GalbevelSessionDocument? doc;
        if (!GalbevelSessionJson.TryRead(path, out doc, out error) || doc == null)
            return ReportPresetOpenFailure(path, error, suppressErrorDialog);

        if (!loadMeasurementData)
            StripMeasurementData(doc);

        try
        {
            ApplySessionDocument(doc);
        }
        catch (Exception ex)
        {
            return ReportPresetOpenFailure(path, ShortError(ex), suppressErrorDialog);
        }

        _sessionCreatedAtIso = string.IsNullOrWhiteSpace(doc.CreatedAt) ? null : doc.CreatedAt;
        RememberLastUserPresetFilePath(path);
        StatusMessage = "Đã mở preset: " + Path.GetFileName(path);
        DiagnosticLog.SessionRestore(
            $"preset loaded file={Path.GetFileName(path)} measurement={loadMeasurementData.ToString().ToLowerInvariant()}");
        return true;
    }

    /// <summary>Restores the configuration of the last preset saved or opened, if it still exists.</summary>
    internal bool TryRestoreLastUserPresetFromDisk()
    {
        var path = ResolveSuggestedUserPresetSavePath();
        if (path == null || !File.Exists(path))
            return false;
        return TryRestoreUserPresetFromPath(path, loadMeasurementData: false, skipUnsavedPrompt: true, suppressErrorDialog: true);
    }

    private bool ReportPresetOpenFailure(string path, string error, bool suppressErrorDialog)
    {
        DiagnosticLog.SessionRestore($"preset load failed file={Path.GetFileName(path)} error={error}");
        PushToast("Không mở được preset: " + Path.GetFileName(path));
        if (!suppressErrorDialog)
        {
            MessageBox.Show("Không mở được preset:\n" + error, "Galbevel Tools Analyzer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return false;
    }

    private static void StripMeasurementData(GalbevelSessionDocument doc)
    {
        doc.Measured = null;
        doc.Simulated = null;
        doc.MeasurementSnapshotStrip = null;
        doc.SelectedMeasurementSnapshotId = null;
        doc.LastSweepValid = false;
        doc.LastSweepSampleCount = null;
        doc.LastSweepSummaryText = null;
        doc.LastSweepError = null;
        doc.LastSweepDelayMs = null;
    }

    // ---- Working session (session.json, SessionSaveCoordinator) ----

    internal void RestoreWorkingSessionFromDisk() => _sessionCoordinator.SaveCoordinator.RestoreFromDisk();

    /// <summary>
    /// Saves what the debounced scheduler still holds, now. Throws when the settings file cannot
    /// be written, so the session save reports the failure.
    /// </summary>
    internal void FlushUserAppSettingsForShutdown()
    {
        _appSettingsPersistScheduler.CancelPendingAndDrain(TimeSpan.FromSeconds(2));
        if (!AppSettingsStore.TrySave(CaptureUserAppSettings()))
            throw new IOException("Settings.json could not be written.");
    }

    /// <summary>Routing counts as complete when both devices are chosen and, for ASIO, the routing was applied.</summary>
    internal bool EvaluateRoutingCompleteForSessionSave() =>
        SelectedMic != null
        && SelectedOutput != null
        && (!IsSmaartAsioMeasurementSetup || _committedIoRoutingSnapshot != null);

    internal WorkingUiLayoutSnapshot CaptureWorkingUiLayoutSnapshot() =>
        new()
        {
            SelectedInspectorTabIndex = SelectedInspectorTabIndex,
            IsMeasurementSetupExpanded = IsMeasurementSetupExpanded,
            IsEqControlPanelExpanded = IsEqControlPanelExpanded,
            IsWorkspaceDashboardExpanded = IsWorkspaceDashboardExpanded,
            IsNextStepPanelExpanded = IsNextStepPanelExpanded,
        };

    /// <summary>
    /// Applies a restored working session without marking it dirty, and keeps its creation time
    /// for the next save.
    /// </summary>
    internal void ApplyWorkingSessionDocument(WorkingSessionDocument wrapper)
    {
        if (wrapper.Session is not { } doc)
            return;

        _suppressWorkingSessionDirty = true;
        try
        {
            ApplySessionDocument(doc);
            _workingSessionCreatedAtIso = string.IsNullOrWhiteSpace(doc.CreatedAt) ? null : doc.CreatedAt;
            if (wrapper.UiLayout is { } layout)
            {
                if (layout.SelectedInspectorTabIndex is >= 0 and <= 8)
                    SelectedInspectorTabIndex = layout.SelectedInspectorTabIndex;
                IsMeasurementSetupExpanded = layout.IsMeasurementSetupExpanded;
                IsEqControlPanelExpanded = layout.IsEqControlPanelExpanded;
                IsWorkspaceDashboardExpanded = layout.IsWorkspaceDashboardExpanded;
                IsNextStepPanelExpanded = layout.IsNextStepPanelExpanded;
            }
        }
        finally
        {
            _suppressWorkingSessionDirty = false;
        }
    }

    // ---- Session reset ----

    internal void NotifyResetSessionAvailability()
    {
        OnPropertyChanged(nameof(CanResetSession));
        OnPropertyChanged(nameof(ResetButtonTooltip));
        ResetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Starts a new session: stops running work and clears measurements, alignment and cable test
    /// state the same way leaving an opened measurement file does. Saved preferences and the
    /// applied I/O stay.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetSession))]
    private void Reset()
    {
        ApplyLiveSessionResetAfterOfflineExit();
        _sessionCreatedAtIso = null;
        StatusMessage = "Đã reset phiên đo.";
        PushToast("Đã reset phiên đo.");
    }

    // ---- Small helpers the pieces call ----

    /// <summary>
    /// Max Q from the UI text. Blank, unparsable, zero or negative input gives the solver default
    /// of 4.
    /// </summary>
    private static double ParseUiMaxQ(string? text)
    {
        var q = ParseUiDbOrDefault(text, DefaultUiMaxQ);
        return double.IsFinite(q) && q > 0 ? q : DefaultUiMaxQ;
    }

    private const double DefaultUiMaxQ = 4.0;

    /// <summary>
    /// Prepares typed numbers for an invariant parse: trims, turns a Unicode minus into '-', a
    /// decimal comma into '.', and drops spaces, so "0,04" and " −1.5 " parse.
    /// </summary>
    private static string NormalizeUiNumberToken(string? text) =>
        (text ?? string.Empty).Trim()
            .Replace("\u2212", "-", StringComparison.Ordinal)
            .Replace(',', '.')
            .Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Caps the EQ band count by the triple-sweep confidence: High keeps it, Medium drops a
    /// quarter and Low keeps half, never fewer than one band.
    /// </summary>
    private static int ApplyGalbevelConfidenceBandCap(int maxBands, GalbevelLockedConfidenceLevel confidence) =>
        confidence switch
        {
            GalbevelLockedConfidenceLevel.Low => Math.Max(1, maxBands / 2),
            GalbevelLockedConfidenceLevel.Medium => Math.Max(1, maxBands - maxBands / 4),
            _ => maxBands,
        };

    /// <summary>Re-reads every force-lab-insert property after the technician state changed.</summary>
    private void NotifyForceLabInsertUi()
    {
        OnPropertyChanged(nameof(CanTechnicianForceLabInsert));
        OnPropertyChanged(nameof(ShowForceLabInsertButton));
        OnPropertyChanged(nameof(ShowTechnicianForceLabInsertButton));
        OnPropertyChanged(nameof(ForceLabInsertButtonText));
        OnPropertyChanged(nameof(ForceLabInsertBlockedTooltip));
        OnPropertyChanged(nameof(ShowForceLabInsertHiddenReason));
        OnPropertyChanged(nameof(ForceLabInsertHiddenReasonLine));
        OnPropertyChanged(nameof(IsLabInsertAvailableForDelayFinder));
        OnPropertyChanged(nameof(ShowEnableDelayFinderLabOverrideButton));
    }

    /// <summary>
    /// Scans the displayed live RTA bands for a narrow peak (possible acoustic feedback) at most
    /// every 250 ms and shows or clears the warning line.
    /// </summary>
    private void UpdateFeedbackWatchFromDisplayedThrottled(double[] displayedDb, double[] centerHz)
    {
        var now = Environment.TickCount64;
        if (now - _lastFeedbackWatchScanTicks < LiveRtaFeedbackWatchMinIntervalMs)
            return;
        _lastFeedbackWatchScanTicks = now;

        var reading = _liveMicMonitor.CurrentReading;
        var micDbfs = reading.HasInputFrames && double.IsFinite(reading.MicRmsDbfs)
            ? reading.MicRmsDbfs
            : _micDbfsEmaUi;
        var line = FeedbackWatchHelper.TryDetectNarrowbandPeak(displayedDb, centerHz, micDbfs, out var peakHz)
            ? FeedbackWatchHelper.FormatWarningMessage(peakHz, "⚠ Nguy cơ hú (feedback) ~{0:0} Hz")
            : string.Empty;
        if (string.Equals(line, _feedbackWatchWarningLine, StringComparison.Ordinal))
            return;

        _feedbackWatchWarningLine = line;
        if (line.Length > 0)
            DiagnosticLog.FeedbackWatch($"peak_detected hz={peakHz:0} micDbfs={micDbfs:0.0}");
        OnPropertyChanged(nameof(FeedbackWatchWarningLine));
        OnPropertyChanged(nameof(ShowFeedbackWatchWarningLine));
    }

    private void ClearFeedbackWatchWarning()
    {
        if (string.IsNullOrEmpty(_feedbackWatchWarningLine))
            return;
        _feedbackWatchWarningLine = string.Empty;
        OnPropertyChanged(nameof(FeedbackWatchWarningLine));
        OnPropertyChanged(nameof(ShowFeedbackWatchWarningLine));
    }

    // ---- Status bar expert mode ----

    public string StatusBarExpertModeButtonText => IsStatusBarExpertMode ? "Thu gọn" : "Chi tiết";

    public string StatusBarExpertModeButtonToolTip =>
        IsStatusBarExpertMode
            ? "Ẩn thông tin chi tiết trên thanh trạng thái."
            : "Hiện thông tin chi tiết (thiết bị, sample rate, buffer, mức REF/MIC) trên thanh trạng thái.";

    /// <summary>Compact mode shows one 28 px line; expert mode sizes to its content (NaN = Auto).</summary>
    public double StatusBarViewportHeight => IsStatusBarExpertMode ? double.NaN : 28.0;
}
