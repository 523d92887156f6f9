/*
 * Backs the Phase Tools, spectrogram, waterfall, workspace-template and export commands of the
 * main view model. Phase Tools redraws all go through RequestPhaseToolsRefresh, either at once or
 * after an 80 ms debounce on a DispatcherTimer, and then through ExecutePendingPhaseToolsRefresh
 * and RefreshPhaseToolsCore. These share _phaseToolsRefreshPendingReason and
 * _isRefreshingPhaseToolsUi. Expanded snapshots copy the curves of _lastSweepMeasurementResult
 * into PhaseToolsExpandedSnapshots, and their overlays are kept in step with the expanded plots.
 * Workspace templates go both ways: BuildWorkspaceTemplateDocument captures the current settings,
 * and ApplyWorkspaceTemplate restores only the fields that pass validation.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.Asio;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Orchestration;
using MineLix.Views;


namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    [RelayCommand]
    private void ApplyWorkspaceTemplatePreset(string? presetKey)
    {
        if (string.IsNullOrWhiteSpace(presetKey))
        {
            return;
        }

        // The key is trimmed and lower-cased, so " TitanVocal " matches "titanvocal". An unknown
        // key returns before the dashboard refresh and the toast, so it changes nothing.
        var key = presetKey.Trim().ToLowerInvariant();
        if (key == "titanvocal")
        {
            SelectedAnalysisModeItem = AnalysisModeOptions.FirstOrDefault(x => x.Mode == MeasurementAnalysisMode.GalbevelVocalAutoEq);
            SelectedSignalType = "Sweep";
            SelectedSmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
        }
        else if (key == "titanmusic")
        {
            SelectedAnalysisModeItem = AnalysisModeOptions.FirstOrDefault(x => x.Mode == MeasurementAnalysisMode.GalbevelMusicAutoEq);
            SelectedSignalType = "Sweep";
            SelectedSmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
        }
        else if (key == "externalref")
        {
            // This preset keeps the current analysis mode and changes only the signal type, the
            // reference and mic channel indices, and smoothing.
            SelectedSignalType = "Sweep";
            SweepReferenceSelectionIndex = 1;
            SweepMicInputChannelIndex = 1;
            SelectedSmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
        }
        else if (key == "quicksweep")
        {
            SelectedSignalType = "Sweep";
            // Quick sweep turns off the hi-res sweep and sets the measurement duration to 6.0.
            UseHiResSweep = false;
            MeasureDurationValue = 6.0;
            SelectedSmoothing = RtaDisplayResolutionHelper.DefaultSweepSmoothingLabel;
        }
        else
        {
            return;
        }

        // Only a recognised preset reaches this point; the dashboard is refreshed after every
        // property setter has run.
        RefreshResultSummaryDashboard();
        PushToast("Da ap dung template preset.");
    }

    [RelayCommand]
    private void ClearSpectrogram()
    {
        _spectrogramBuffer.Clear();
        // The last spectrogram tick time is reset to -1 along with the buffer.
        _spectrogramLastTickUtcMs = -1;
        SpectrogramStatusLine = "Cleared";
    }

    [RelayCommand]
    private void RefreshWaterfallDecay()
    {
        // A stored result is ignored unless LastSweepValid is also true.
        if (_lastSweepMeasurementResult is null || !LastSweepValid)
        {
            WaterfallStatusLine = "No valid sweep";
            return;
        }

        UpdateWaterfallDecayFromResult(_lastSweepMeasurementResult);
    }

    [RelayCommand]
    private void RefreshPhaseTools()
    {
        // The button skips the debounce timer, so the redraw runs synchronously on this call.
        RequestPhaseToolsRefresh("Refresh command", userTriggered: true, immediate: true);
    }

    private void RefreshPhaseToolsCore(string reason)
    {
        LogPhaseToolsRefresh($"RefreshPhaseTools run: reason='{reason}'");
        // The dashboard plots are created before either branch, so the dashboard plot properties
        // below are used without a null check.
        EnsurePhaseToolsDashboardPlots();
        if (_lastSweepMeasurementResult is null || !LastSweepValid)
        {
            PhaseStatusLine = "No valid sweep";
            AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(PhaseToolsMagnitudePlot, null, null, null);
            // The detail and expanded plots exist only once they have been opened, so each one
            // gets null data only when present.
            if (_phaseToolsMagnitudePlotDetail is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(_phaseToolsMagnitudePlotDetail, null, null, null);
            }

            if (PhaseToolsMagnitudePlotExpanded is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(PhaseToolsMagnitudePlotExpanded, null, null, null);
            }

            AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(
                PhaseToolsRelativeMagnitudePlot,
                null,
                null,
                null,
                null);
            if (_phaseToolsRelativeMagnitudePlotDetail is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(
                    _phaseToolsRelativeMagnitudePlotDetail,
                    null,
                    null,
                    null,
                    null);
            }

            if (PhaseToolsRelativeMagnitudePlotExpanded is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(
                    PhaseToolsRelativeMagnitudePlotExpanded,
                    null,
                    null,
                    null,
                    null);
            }

            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsPhasePlot, null, null, null);
            if (_phaseToolsPhasePlotDetail is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsPhasePlotDetail, null, null, null);
            }

            if (PhaseToolsPhasePlotExpanded is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsPhasePlotExpanded, null, null, null);
            }

            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlot, null, null, null);
            if (_phaseToolsImpulsePlotDetail is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsImpulsePlotDetail, null, null, null);
            }

            if (PhaseToolsImpulsePlotExpanded is not null)
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlotExpanded, null, null, null);
            }

            // The session label is formatted twice, once for the note and once for the subtitles.
            // The "—" stands in for the subtitle detail when there is no sweep.
            PhaseToolsImpulsePanelNote =
                $"IR: {FormatPhaseToolsSessionLabel()} · Run a valid sweep to render impulse response.";
            SetPhaseToolsImpulsePlotSubtitles(FormatPhaseToolsSessionLabel(), "—");
            // The acoustic wave view is cleared too, so no part of the tab keeps showing data from
            // an invalidated sweep.
            ClearPhaseToolsAcousticWave();
            LogPhaseToolsRefresh("RefreshPhaseTools completed (no valid sweep)");

            return;
        }

        // Valid results are drawn through the downsampled path from the same stored sweep that the
        // snapshot commands read.
        RefreshPhaseToolsFromResultDownsampled(_lastSweepMeasurementResult);
        LogPhaseToolsRefresh("RefreshPhaseTools completed (from last sweep result)");
    }

    private void LogPhaseToolsRefresh(string message)
    {
        Services.Diagnostics.DiagnosticLog.Ui($"[PhaseToolsRefresh] {message}");
    }

    public void OnPhaseToolsTabVisibilityChanged(bool isVisible)
    {
        LogPhaseToolsRefresh($"tab active={isVisible}");
        if (!isVisible)
        {
            return;
        }

        // Tab activation goes through the debounce, so quickly switching tabs back and forth leads
        // to at most one redraw per 80 ms quiet period.
        RequestPhaseToolsRefresh("Phase Tools tab activated", userTriggered: false, immediate: false);
    }

    public void OnPhaseToolsComboSelectionObserved(string comboName, bool userTriggered)
    {
        // This only logs the combo change; it does not request a refresh.
        LogPhaseToolsRefresh(
            $"combo selection observed: {comboName} (userTriggered={userTriggered}, refreshing={_isRefreshingPhaseToolsUi})");
    }

    private void RequestPhaseToolsRefresh(string reason, bool userTriggered, bool immediate)
    {
        var trigger = userTriggered ? "user" : "program";
        LogPhaseToolsRefresh($"request: reason='{reason}', trigger={trigger}, immediate={immediate}");
        // Only the latest reason is kept. If three requests arrive within 80 ms, the single
        // refresh that runs logs the third reason.
        _phaseToolsRefreshPendingReason = reason;
        if (immediate)
        {
            ExecutePendingPhaseToolsRefresh();
            return;
        }

        // The timer is created lazily on first use and reused afterwards.
        _phaseToolsRefreshDebounceTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(80),
        };

        // Detaching before attaching keeps exactly one Tick subscription, however many requests
        // are made.
        _phaseToolsRefreshDebounceTimer.Tick -= OnPhaseToolsRefreshDebounceTick;
        _phaseToolsRefreshDebounceTimer.Tick += OnPhaseToolsRefreshDebounceTick;
        // Stop followed by Start restarts the 80 ms interval, so each new request pushes the
        // refresh back rather than adding another one.
        _phaseToolsRefreshDebounceTimer.Stop();
        _phaseToolsRefreshDebounceTimer.Start();
    }

    private void OnPhaseToolsRefreshDebounceTick(object? sender, EventArgs e)
    {
        // Stopping in the handler makes the timer fire once per burst instead of repeating every
        // 80 ms.
        _phaseToolsRefreshDebounceTimer?.Stop();
        ExecutePendingPhaseToolsRefresh();
    }

    private void ExecutePendingPhaseToolsRefresh()
    {
        // Refreshes are dropped while the view model initialises or a session is restored. The
        // pending reason is kept, but no retry is scheduled here.
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        // A request that arrives while a refresh is already running is logged and skipped, not
        // queued.
        if (_isRefreshingPhaseToolsUi)
        {
            LogPhaseToolsRefresh("skip execute: already refreshing");
            return;
        }

        var reason = string.IsNullOrWhiteSpace(_phaseToolsRefreshPendingReason)
            ? "unspecified"
            : _phaseToolsRefreshPendingReason;
        // The reason is consumed before normalisation, so a request made from inside this refresh
        // starts with an empty reason.
        _phaseToolsRefreshPendingReason = string.Empty;

        NormalizePhaseToolsSelectionsIfNeeded();
        // The flag is set only after normalisation, so the property setters called during
        // normalisation run with the flag still false.
        _isRefreshingPhaseToolsUi = true;

        try
        {
            RefreshPhaseToolsCore(reason);
        }
        finally
        {
            // The finally block clears the flag even if the core refresh throws, so later
            // refreshes are not blocked for good.
            _isRefreshingPhaseToolsUi = false;
        }
    }

    private void NormalizePhaseToolsSelectionsIfNeeded()
    {
        // An unknown wrap mode falls back to the first entry, and an unknown smoothing mode falls
        // back to the second. This needs at least one wrap mode and two smoothing modes in the
        // lists. Matching is ordinal, so a value that differs only in case counts as unknown.
        var normalizedWrapMode = PhaseToolsWrapModes.Contains(PhaseToolsWrapMode, StringComparer.Ordinal)
            ? PhaseToolsWrapMode
            : PhaseToolsWrapModes[0];
        var normalizedSmoothingMode = PhaseToolsSmoothingModes.Contains(PhaseToolsSmoothingMode, StringComparer.Ordinal)
            ? PhaseToolsSmoothingMode
            : PhaseToolsSmoothingModes[1];

        var changed = false;
        if (!string.Equals(PhaseToolsWrapMode, normalizedWrapMode, StringComparison.Ordinal))
        {
            LogPhaseToolsRefresh($"normalize WrapMode '{PhaseToolsWrapMode}' -> '{normalizedWrapMode}'");
            PhaseToolsWrapMode = normalizedWrapMode;
            changed = true;
        }

        if (!string.Equals(PhaseToolsSmoothingMode, normalizedSmoothingMode, StringComparison.Ordinal))
        {
            LogPhaseToolsRefresh($"normalize SmoothingMode '{PhaseToolsSmoothingMode}' -> '{normalizedSmoothingMode}'");
            PhaseToolsSmoothingMode = normalizedSmoothingMode;
            changed = true;
        }

        if (!changed)
        {
            LogPhaseToolsRefresh("normalize selections: no-op");
        }
    }

    [RelayCommand(CanExecute = nameof(CanSavePhaseToolsExpandedSnapshot))]
    private void SavePhaseToolsExpandedSnapshot()
    {
        // If the curve data cannot be built, the command returns without saving anything or
        // telling the user.
        if (_lastSweepMeasurementResult is null
            || !TryBuildPhaseToolsCurveData(
                _lastSweepMeasurementResult,
                out var fFreq,
                out var mag,
                out var coh,
                out var rel,
                out var phaseWrapped,
                out var impulseTimeMs,
                out var impulseAmp))
        {
            return;
        }

        var s = _lastSweepMeasurementResult;
        // Besides the curves, the snapshot stores the impulse panel note, the session label and
        // the polarity line as they are at save time, so later sweeps do not change them.
        var data = new PhaseToolsExpandedSnapshot
        {
            Id = Guid.NewGuid(),
            CreatedUtc = DateTime.UtcNow,
            FrequenciesHz = fFreq,
            MagnitudeDb = mag,
            CoherenceGamma2 = coh,
            RelativeMagnitudeDb = rel,
            PhaseDeg = phaseWrapped,
            ImpulseTimeMs = impulseTimeMs,
            ImpulseAmplitude = impulseAmp,
            ImpulsePanelNote = PhaseToolsImpulsePanelNote,
            ImpulseSessionLabel = FormatPhaseToolsSessionLabel(),
            ImpulsePolarityLine = FormatDelayFinderIrPolarityLine(s, s.AlignmentCorrelation),
        };

        var localTime = data.CreatedUtc.ToLocalTime();
        // The chip label is the local creation time as HH:mm:ss, and each new snapshot takes the
        // next colour from the palette.
        PhaseToolsExpandedSnapshots.Add(
            new PhaseToolsSnapshotItemViewModel(
                data,
                $"{localTime:HH:mm:ss}",
                PhaseToolsSnapshotColorPalette.NextArgb()));
    }

    /// <summary>
    /// The command is enabled only when the phase array is non-empty and the same length as the
    /// frequency array, so every phase point has a frequency.
    /// </summary>
    private bool CanSavePhaseToolsExpandedSnapshot()
        => _lastSweepMeasurementResult is not null
           && LastSweepValid
           && _lastSweepMeasurementResult.PhaseRadians.Length > 0
           && _lastSweepMeasurementResult.PhaseRadians.Length ==
           _lastSweepMeasurementResult.FrequenciesHz.Length;

    [RelayCommand]
    private void TogglePhaseToolsSnapshotOverlay(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshots.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        // The visibility flag is flipped before the sync, so SyncPhaseToolsSnapshotOverlay sees
        // the new state and can add or remove the curve.
        item.IsOverlayVisible = !item.IsOverlayVisible;
        SyncPhaseToolsSnapshotOverlay(item);
    }

    [RelayCommand]
    private void RenamePhaseToolsSnapshot(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshots.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        var win = new InputDialogWindow
        {
            Owner = Application.Current?.MainWindow,
            Title = "Đổi tên snapshot",
            PromptText = "Tên hiển thị trên chip và chú thích đường:",
            InitialText = item.DisplayName,
        };

        // Cancelling, or entering only whitespace, leaves the current name unchanged.
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(win.ResultText))
        {
            return;
        }

        item.DisplayName = win.ResultText.Trim();
        // Hidden snapshots have no curve on the plots, so only visible ones need their legend text
        // updated now.
        if (item.IsOverlayVisible)
        {
            SyncPhaseToolsSnapshotOverlay(item);
        }
    }

    [RelayCommand]
    private void PickPhaseToolsSnapshotColor(Guid snapshotId)
    {
        var item = PhaseToolsExpandedSnapshots.FirstOrDefault(x => x.Id == snapshotId);
        if (item is null)
        {
            return;
        }

        var win = new PhaseToolsColorPickerWindow
        {
            Owner = Application.Current?.MainWindow,
            InitialArgb = item.CurveColorArgb,
        };

        if (win.ShowDialog() != true)
        {
            return;
        }

        // The chosen colour is stored even when the overlay is hidden, so it is used the next time
        // the overlay is shown.
        item.CurveColorArgb = win.SelectedArgb;
        if (item.IsOverlayVisible)
        {
            SyncPhaseToolsSnapshotOverlay(item);
        }
    }

    [RelayCommand]
    private void DeletePhaseToolsExpandedSnapshot(Guid snapshotId)
    {
        // Curves are removed from every expanded plot before the list entry is removed. Expanded
        // plots that are null are passed as they are.
        PhaseToolsSnapshotOverlayHelper.RemoveSnapshotFromAllExpanded(
            PhaseToolsMagnitudePlotExpanded,
            PhaseToolsRelativeMagnitudePlotExpanded,
            PhaseToolsPhasePlotExpanded,
            PhaseToolsImpulsePlotExpanded,
            snapshotId);

        // The loop runs backwards so that RemoveAt does not shift items that have not been checked
        // yet, and every entry with the id is removed.
        for (var i = PhaseToolsExpandedSnapshots.Count - 1; i >= 0; i--)
        {
            if (PhaseToolsExpandedSnapshots[i].Id == snapshotId)
            {
                PhaseToolsExpandedSnapshots.RemoveAt(i);
            }
        }
    }

    [RelayCommand]
    private void TogglePhaseToolsExpanded()
    {
        // When the expanded window is open, the same command closes it instead.
        if (_phaseToolsExpandedWindow is not null)
        {
            _phaseToolsExpandedWindow.Close();
            return;
        }

        // The opening flag stops a second open from starting before the first window has been
        // assigned.
        if (_isOpeningPhaseToolsExpanded)
        {
            return;
        }

        _isOpeningPhaseToolsExpanded = true;
        // If there is no WPF application, the calling thread's dispatcher is used instead.
        var dispatcher = Application.Current?.Dispatcher
                         ?? Dispatcher.CurrentDispatcher;
        if (dispatcher.CheckAccess())
        {
            OpenPhaseToolsExpandedWindowOnDispatcher(dispatcher);
        }
        else
        {
            // Invoke is synchronous, so the window has been opened by the time the command
            // returns.
            dispatcher.Invoke(() => OpenPhaseToolsExpandedWindowOnDispatcher(dispatcher));
        }
    }

    internal WorkspaceTemplateDocument BuildWorkspaceTemplateDocument()
    {
        return new WorkspaceTemplateDocument
        {
            App = "MineLix",
            TemplateName = SessionName,
            CreatedAt = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            MeasurementAnalysisMode = SelectedAnalysisModeItem?.Mode.ToString(),
            SelectedSignalType = SelectedSignalType,
            SelectedSmoothing = SelectedSmoothing,
            ShowRawMeasuredOverlay = ShowRawMeasuredOverlay,
            ShowSolverMeasuredOverlay = ShowSolverMeasuredOverlay,
            SelectedSampleRate = SelectedSampleRate,
            SelectedBuffer = SelectedBuffer,
            SweepReferenceSelectionIndex = SweepReferenceSelectionIndex,
            SweepMicInputChannelIndex = SweepMicInputChannelIndex,
            SelectedMicDeviceId = SelectedMic?.DeviceId,
            SelectedOutputDeviceId = SelectedOutput?.DeviceId,
            ChartExportWidth = ChartExportWidthPx,
            ChartExportHeight = ChartExportHeightPx,
            ChartExportIncludeMetadata = ChartExportIncludeMetadata,
            ChartExportIncludeBranding = ChartExportIncludeBranding
        };
    }

    internal void ApplyWorkspaceTemplate(WorkspaceTemplateDocument doc)
    {
        if (!string.IsNullOrWhiteSpace(doc.MeasurementAnalysisMode)
            && Enum.TryParse<MeasurementAnalysisMode>(doc.MeasurementAnalysisMode, ignoreCase: true, out var mode))
        {
            var m = AnalysisModeOptions.FirstOrDefault(x => x.Mode == mode);
            if (m is not null)
            {
                SelectedAnalysisModeItem = m;
            }
        }

        if (!string.IsNullOrWhiteSpace(doc.SelectedSignalType))
        {
            SelectedSignalType = doc.SelectedSignalType!;
        }

        if (!string.IsNullOrWhiteSpace(doc.SelectedSmoothing))
        {
            SelectedSmoothing = doc.SelectedSmoothing!;
        }

        // These two flags are always overwritten, unlike the string fields, which are applied only
        // when non-blank.
        ShowRawMeasuredOverlay = doc.ShowRawMeasuredOverlay;
        ShowSolverMeasuredOverlay = doc.ShowSolverMeasuredOverlay;

        if (!string.IsNullOrWhiteSpace(doc.SelectedSampleRate))
        {
            // Sample rate and buffer strings are passed through the IO policies before assignment
            // instead of being used as stored.
            SelectedSampleRate = IoSampleRatePolicy.NormalizePersistedDisplay(doc.SelectedSampleRate);
        }

        if (!string.IsNullOrWhiteSpace(doc.SelectedBuffer))
        {
            SelectedBuffer = IoBufferPolicy.NormalizePersistedDisplay(doc.SelectedBuffer);
        }
        // A null or out-of-range index fails the pattern and keeps the current value. For example,
        // a reference index of 3 or a mic channel of 2 is ignored.
        if (doc.SweepReferenceSelectionIndex is >= 0 and <= 2)
        {
            SweepReferenceSelectionIndex = doc.SweepReferenceSelectionIndex.Value;
        }

        if (doc.SweepMicInputChannelIndex is >= 0 and <= 1)
        {
            SweepMicInputChannelIndex = doc.SweepMicInputChannelIndex.Value;
        }

        if (!string.IsNullOrWhiteSpace(doc.SelectedMicDeviceId))
        {
            // Devices are matched by exact id. A device that is missing on this machine leaves the
            // current selection in place.
            var mic = MicInputs.FirstOrDefault(x => x.DeviceId == doc.SelectedMicDeviceId);
            if (mic is not null)
            {
                SelectedMic = mic;
            }
        }

        if (!string.IsNullOrWhiteSpace(doc.SelectedOutputDeviceId))
        {
            var o = Outputs.FirstOrDefault(x => x.DeviceId == doc.SelectedOutputDeviceId);
            if (o is not null)
            {
                SelectedOutput = o;
            }
        }

        // Export size is clamped: a stored width of 800 becomes 1280, and a height of 10000
        // becomes 8192.
        ChartExportWidthPx = Math.Clamp(doc.ChartExportWidth, 1280, 8192);
        ChartExportHeightPx = Math.Clamp(doc.ChartExportHeight, 720, 8192);
        ChartExportIncludeMetadata = doc.ChartExportIncludeMetadata;
        ChartExportIncludeBranding = doc.ChartExportIncludeBranding;
    }

    /// <summary>
    /// The export builders pass the whole view model to ExportCoordinator, which reads its state.
    /// </summary>
    private string BuildExportText() => ExportCoordinator.BuildExportText(this);

    private string BuildExportCsv() => ExportCoordinator.BuildExportCsv(this);

    private string BuildExportJson() => ExportCoordinator.BuildExportJson(this);

    internal bool IsMeasuredSpectrumAvailable()
    {
        // Solver arrays are preferred over raw measurements, and frequency and dB each fall back
        // on their own. The checks that follow need at least 24 points, equal lengths and finite
        // dB values.
        var freq = _lastSolverMeasuredFreq ?? _lastMeasuredFreq;
        var db = _lastSolverMeasuredDb ?? _lastMeasuredDb;
        return freq is { Length: >= 24 }
            && db is { Length: >= 24 }
            && freq.Length == db.Length
            && IsFiniteSpectrum(db);
    }

    private void EnsureAnalysisPlotReady()
    {
        // An existing model is reused; only the measured raw series is ensured and the
        // mic-calibration suppression is applied again.
        if (AnalysisPlot is not null)
        {
            AnalysisPlotFactory.EnsureMeasuredRawSeries(AnalysisPlot);
            if (IsSplMicCalChartSuppressionActive)
            {
                ApplyMicCalChartSuppressionVisuals();
            }

            return;
        }

        AnalysisPlot = AnalysisPlotFactory.CreateModel(_targetCurveService);
        if (IsSplMicCalChartSuppressionActive)
        {
            ApplyMicCalChartSuppressionVisuals();
        }

        // Manual EQ overlays are redrawn only after a new model is created, because it starts
        // without them.
        ManualEq.RefreshAllOverlays();
    }
}
