/*
 * Remembers the last user preset path in app settings, marks parts of the working session dirty,
 * converts measurement snapshots to and from their stored form, and builds the status bar text.
 * Most of the members drive the sub-alignment (phase match) panel: a full trace is captured, then
 * a sub trace, then an analysis result, and a virtual delay can be previewed on that result. These
 * three fields are the panel's shared state, and every property in the panel is computed from
 * them. After any of them changes, RefreshSubAlignUi must run so the bindings and command
 * CanExecute states update. The sweep analysis members start and stop a session that has a
 * cancellation source and a stopwatch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using OxyPlot;
using OxyPlot.Annotations;
using MineLix.Models;
using MineLix.Services.Ui;
using MineLix.Services.SubAlign;
using LineSeries = OxyPlot.Series.LineSeries;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// A blank or whitespace path is ignored. Otherwise the current settings are captured, only the
    /// preset path is replaced, and they are saved again. Any exception is logged with a short
    /// message and not rethrown, so a settings failure cannot break the preset save that triggered
    /// it.
    /// </summary>
    internal void RememberLastUserPresetFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        try
        {
            var s = CaptureUserAppSettings();
            s.LastUserPresetFilePath = filePath;
            MineLix.Services.AppSettingsStore.TrySave(s);
        }
        catch (Exception ex)
        {
            MineLix.Services.Diagnostics.DiagnosticLog.Ui("last_preset_path_save_failed: " + ShortError(ex));
        }
    }

    /// <summary>
    /// Returns null when there are no stored settings, when the path is blank, or when loading
    /// throws. Null therefore means there is no suggestion, never an error.
    /// </summary>
    private string? ResolveSuggestedUserPresetSavePath()
    {
        try
        {
            var last = MineLix.Services.AppSettingsStore.LoadIfExists()?.LastUserPresetFilePath;
            return string.IsNullOrWhiteSpace(last) ? null : last;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A measurement change marks both the measurement and the whole project dirty. It is skipped
    /// while dirty tracking is suppressed, during startup and while a session is being restored, so
    /// loading a session does not flag it as changed.
    /// </summary>
    internal void NotifyWorkingSessionMeasurementChanged()
    {
        if (_suppressWorkingSessionDirty || _applicationStartupInProgress || _restoringSession)
            return;
        SessionDirtyTracker.MarkMeasurementDirty();
        SessionDirtyTracker.MarkProjectDirty();
    }

    /// <summary>
    /// Unlike the measurement notification, this one is not gated on session restore, so snapshot
    /// changes made during a restore still mark snapshots dirty.
    /// </summary>
    internal void NotifyWorkingSessionSnapshotsChanged()
    {
        if (_suppressWorkingSessionDirty || _applicationStartupInProgress)
            return;
        SessionDirtyTracker.MarkSnapshotsDirty();
    }

    /// <summary>
    /// Also gated on _applyingUserAppSettings, so applying stored settings does not mark IO routing
    /// as a user change.
    /// </summary>
    internal void NotifyWorkingSessionIoChanged()
    {
        if (_suppressWorkingSessionDirty || _applicationStartupInProgress || _applyingUserAppSettings)
            return;
        SessionDirtyTracker.MarkIoRoutingDirty();
    }

    internal void NotifyWorkingSessionCalibrationChanged()
    {
        if (_suppressWorkingSessionDirty || _applicationStartupInProgress)
            return;
        SessionDirtyTracker.MarkCalibrationDirty();
    }

    /// <summary>
    /// One-shot signal: the flag makes every call after the first do nothing. The flag is set even
    /// when no completion source exists, in which case nothing is completed.
    /// </summary>
    private void SignalStartupDeviceEnumerationComplete(bool success)
    {
        if (_startupDeviceEnumerationSignaled)
            return;
        _startupDeviceEnumerationSignaled = true;
        _startupDeviceEnumerationTcs?.TrySetResult(success);
    }

    /// <summary>
    /// Rebuilds a snapshot from its stored form. MagnitudeFrequenciesHz and MagnitudeDb are
    /// dereferenced directly, so they must be non-null. The raw and phase series stay null when
    /// absent. Each series is copied into a new array with ToArray.
    /// </summary>
    private static MeasurementSnapshot ToMeasurementSnapshot(WorkingMeasurementSnapshotDto dto)
    {
        // A blank resolution string, or one that is not an RtaDisplayResolution member name,
        // leaves the resolution null instead of failing the load.
        RtaDisplayResolution? rtaRes = null;
        if (!string.IsNullOrWhiteSpace(dto.RtaCaptureResolution)
            && Enum.TryParse<RtaDisplayResolution>(dto.RtaCaptureResolution, out var parsedRtaRes))
        {
            rtaRes = parsedRtaRes;
        }

        // An empty Guid is replaced with a new one, so every loaded snapshot has a non-empty Id.
        return new MeasurementSnapshot
        {
            Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
            Name = dto.Name,
            TimestampUtc = dto.TimestampUtc,
            ColorArgb = dto.ColorArgb,
            IsVisible = dto.IsVisible,
            MeasurementMode = dto.MeasurementMode,
            DelayMs = dto.DelayMs,
            PolarityLine = dto.PolarityLine,
            Correlation = dto.Correlation,
            MagnitudeFrequenciesHz = dto.MagnitudeFrequenciesHz.ToArray(),
            MagnitudeDb = dto.MagnitudeDb.ToArray(),
            RawMagnitudeFrequenciesHz = dto.RawMagnitudeFrequenciesHz?.ToArray(),
            RawMagnitudeDb = dto.RawMagnitudeDb?.ToArray(),
            RtaCaptureResolution = rtaRes,
            PhaseFrequenciesHz = dto.PhaseFrequenciesHz?.ToArray(),
            PhaseDegrees = dto.PhaseDegrees?.ToArray(),
            RawPointCount = dto.RawPointCount,
            DisplayPointCount = dto.DisplayPointCount
        };
    }

    /// <summary>
    /// Inverse of ToMeasurementSnapshot. A non-blank displayName overrides the snapshot's own name.
    /// The resolution enum is stored by its name, and Enum.TryParse reads that name back on load.
    /// The Id is copied unchanged.
    /// </summary>
    private static WorkingMeasurementSnapshotDto ToWorkingSnapshotDto(MeasurementSnapshot snap, string? displayName)
    {
        return new WorkingMeasurementSnapshotDto
        {
            Id = snap.Id,
            Name = string.IsNullOrWhiteSpace(displayName) ? snap.Name : displayName,
            TimestampUtc = snap.TimestampUtc,
            ColorArgb = snap.ColorArgb,
            IsVisible = snap.IsVisible,
            MeasurementMode = snap.MeasurementMode,
            DelayMs = snap.DelayMs,
            PolarityLine = snap.PolarityLine,
            Correlation = snap.Correlation,
            MagnitudeFrequenciesHz = snap.MagnitudeFrequenciesHz.ToList(),
            MagnitudeDb = snap.MagnitudeDb.ToList(),
            RawMagnitudeFrequenciesHz = snap.RawMagnitudeFrequenciesHz?.ToList(),
            RawMagnitudeDb = snap.RawMagnitudeDb?.ToList(),
            RtaCaptureResolution = snap.RtaCaptureResolution?.ToString(),
            PhaseFrequenciesHz = snap.PhaseFrequenciesHz?.ToList(),
            PhaseDegrees = snap.PhaseDegrees?.ToList(),
            RawPointCount = snap.RawPointCount,
            DisplayPointCount = snap.DisplayPointCount
        };
    }

    /// <summary>
    /// Best-effort stop at shutdown: a running measurement is toggled off through the hotkey path,
    /// then the method waits MonitorHandoffForceRetryMs. Any exception is swallowed so shutdown
    /// continues.
    /// </summary>
    private async Task TryAbortMeasureForShutdownAsync()
    {
        try
        {
            if (IsMeasuring)
                MeasureToggleFromHotkey();
            // ConfigureAwait(true) resumes on the captured context, so code after the await stays
            // on the UI thread.
            await Task.Delay(MonitorHandoffForceRetryMs).ConfigureAwait(true);
        }
        catch { /* best-effort */ }
    }

    private void ApplyStoredSessionDocument(GalbevelSessionDocument doc)
    {
        ApplySessionDocument(doc);
    }

    /// <summary>
    /// Exceptions from Cancel, such as on an already disposed source, are ignored. The reason is
    /// logged whether or not cancellation succeeded.
    /// </summary>
    private void CancelBetaIoCheckInternal(string reason)
    {
        try { _betaIoCheckCts?.Cancel(); }
        catch { }
        MineLix.Services.Diagnostics.DiagnosticLog.AudioShutdown("beta_io_check_cancel reason=" + reason);
    }

    /// <summary>
    /// Rebuilds every status bar string from the current view-model state. Device names are
    /// ellipsized to 28 characters, and an empty name is shown as "—".
    /// </summary>
    private void RefreshStatusBarSummaries(bool refreshSafeShell = true)
    {
        StatusBarEngineLine = $"{SampleRateDisplay} · {BufferDisplay} · {AudioEngineMode}";
        var mic = EllipsizeDeviceName(SelectedMic?.DisplayName, 28);
        var outp = EllipsizeDeviceName(SelectedOutput?.DisplayName, 28);
        StatusBarIoLine = $"IN {mic} · OUT {outp}";
        StatusBarSignalLine = $"REF {RefStatusLabel} · MIC {MicStatusLabel}";
        StatusBarAnalysisModeLine = SelectedAnalysisModeItem?.DisplayName ?? "—";
        StatusBarMeasureStateDisplay = IsMeasuring ? "Đang đo" : "Chờ";
        StatusBarSampleRatePill = SampleRateDisplay;
        StatusBarBufferPill = BufferDisplay;
        StatusBarInputDeviceDisplay = string.IsNullOrEmpty(mic) ? "—" : mic;
        StatusBarOutputDeviceDisplay = string.IsNullOrEmpty(outp) ? "—" : outp;
        ApplyStatusBarMeterLines();
        // In Galbevel triple-sweep mode this line shows the workflow status; otherwise it shows
        // the analysis mode name, as StatusBarAnalysisModeLine does.
        StatusBarGalbevelModeLine = IsGalbevelTripleSweepMode
            ? GalbevelWorkflowStatusLine
            : SelectedAnalysisModeItem?.DisplayName ?? "—";
        // Passing false skips the safe-shell IO refresh for callers that only need the status bar
        // text.
        if (refreshSafeShell)
            RefreshSafeShellIoDisplay();
    }

    /// <summary>
    /// Limits meter text updates to one per UiPerformance.StatusIntervalMs, measured with the
    /// millisecond tick count. For example, with a 100 ms interval and a last refresh at tick 1000,
    /// a call at 1050 returns early and a call at 1100 applies the update and records 1100.
    /// </summary>
    private void RefreshStatusBarMeterSummariesThrottled()
    {
        var intervalMs = UiPerformance.StatusIntervalMs;
        var now = Environment.TickCount64;
        if (now - _lastStatusBarMeterRefreshTicks < intervalMs)
            return;
        _lastStatusBarMeterRefreshTicks = now;
        ApplyStatusBarMeterLines();
    }

    /// <summary>
    /// The lamp tags are written to both the status bar properties and the panel display properties
    /// so the two stay in step. An internal ref meter shows "internal" instead of a dB value.
    /// </summary>
    private void ApplyStatusBarMeterLines()
    {
        StatusBarRefDbCompact = RefLevelDbText;
        StatusBarMicDbCompact = MicLevelDbText;
        StatusBarRefLampTag = FormatRefLampTag(RefMeterIsInternal, RefLiveBand);
        StatusBarMicLampTag = FormatMicLampTag(MicLiveBand);
        RefLampTagDisplay = StatusBarRefLampTag;
        MicLampTagDisplay = StatusBarMicLampTag;
        StatusBarRefPillText = RefMeterIsInternal
            ? "REF · " + StatusBarRefLampTag + " · internal"
            : "REF · " + StatusBarRefLampTag + " · " + RefLevelDbText;
        StatusBarMicPillText = "MIC · " + StatusBarMicLampTag + " · " + MicLevelDbText;
    }
    /// <summary>
    /// True only when the operator UI policy allows the panel and operator mode is on.
    /// ShowSubAlignPanel is an alias of this value.
    /// </summary>
    public bool ShowSubAlignFlyoutContent =>
        CleanOperatorUiPolicy.ShowSubAlignPanel && IsOperatorMode;

    public bool ShowSubAlignPanel => ShowSubAlignFlyoutContent;

    /// <summary>
    /// The step is taken from the most advanced non-null field. Any analysis result means Analyzed,
    /// even before the trace checks run; otherwise a sub trace means SubCaptured, a full trace
    /// means FullCaptured, and with none of them the step is Idle.
    /// </summary>
    public SubAlignWorkflowStep SubAlignWorkflowStep
    {
        get
        {
            if (_subAlignAnalysisResult is not null)
                return SubAlignWorkflowStep.Analyzed;
            if (_subAlignSubTrace is not null)
                return SubAlignWorkflowStep.SubCaptured;
            if (_subAlignFullTrace is not null)
                return SubAlignWorkflowStep.FullCaptured;
            return SubAlignWorkflowStep.Idle;
        }
    }

    public bool HasSubAlignFullTrace => _subAlignFullTrace is not null;
    public bool HasSubAlignSubTrace => _subAlignSubTrace is not null;

    /// <summary>
    /// Previewing needs a usable analysis and no capture, analysis or measurement in progress. The
    /// command re-reads this value only when RefreshSubAlignUi raises NotifyCanExecuteChanged.
    /// </summary>
    public bool CanApplySubAlignVirtualDelay =>
        HasValidPhaseMatchAnalysis
        && !_isPhaseMatchBusy
        && !_isPhaseMatchAnalyzing
        && _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None
        && !IsMeasuring;

    /// <summary>
    /// A result whose status is InsufficientData exists but is not treated as valid.
    /// </summary>
    public bool HasValidPhaseMatchAnalysis =>
        _subAlignAnalysisResult is not null && _subAlignAnalysisResult.Status != SubAlignMatchStatus.InsufficientData;

    public bool ShowSubAlignResultCard => HasValidPhaseMatchAnalysis;

    /// <summary>
    /// The "measuring" text is shown only while the full capture is the active target and work is
    /// busy or a measurement is running. Otherwise it shows the captured delay, or a prompt to
    /// measure.
    /// </summary>
    public string SubAlignStep1Status
    {
        get
        {
            if (_phaseMatchCaptureTarget == PhaseMatchCaptureTarget.Full && (_isPhaseMatchBusy || IsMeasuring))
                return Loc.T("PhaseMatch_Step1_Measuring");
            if (_subAlignFullTrace is not null)
                return Loc.T("PhaseMatch_Step1_Captured", FormatSubAlignDelay(_subAlignFullTrace.DelayMs));
            return Loc.T("PhaseMatch_Step1_Measure");
        }
    }

    /// <summary>
    /// With no sub trace, the prompt depends on the full trace: without one, the user is told to
    /// measure full first.
    /// </summary>
    public string SubAlignStep2Status
    {
        get
        {
            if (_phaseMatchCaptureTarget == PhaseMatchCaptureTarget.Sub && (_isPhaseMatchBusy || IsMeasuring))
                return Loc.T("PhaseMatch_Step2_Measuring");
            if (_subAlignSubTrace is not null)
                return Loc.T("PhaseMatch_Step2_Captured", FormatSubAlignDelay(_subAlignSubTrace.DelayMs));
            if (_subAlignFullTrace is not null)
                return Loc.T("PhaseMatch_Step2_Measure");
            return Loc.T("PhaseMatch_Step2_MeasureAfterFull");
        }
    }

    /// <summary>
    /// Fixed 80–120 Hz, the same band that ResolvePhaseMatchAlignBand returns.
    /// </summary>
    public string SubAlignCrossoverBandLine => $"Crossover Band: {80d:0}–{120d:0} Hz";

    /// <summary>
    /// A NaN or infinite frequency is shown as "—" instead of being formatted.
    /// </summary>
    public string SubAlignMatchFrequencyLine =>
        _subAlignAnalysisResult is { } r && double.IsFinite(r.MatchFrequencyHz)
            ? $"Match Frequency: {r.MatchFrequencyHz:0} Hz"
            : "Match Frequency: —";

    /// <summary>
    /// The "+0;-0;0" format always shows a sign. For example, 35.4 becomes "+35°", -12.6 becomes
    /// "-13°", and 0 becomes "0°".
    /// </summary>
    public string SubAlignFullPhaseLine =>
        _subAlignAnalysisResult is { } r && double.IsFinite(r.FullPhaseDeg)
            ? $"Phase FULL: {r.FullPhaseDeg:+0;-0;0}°"
            : "Phase FULL: —";

    public string SubAlignSubPhaseLine =>
        _subAlignAnalysisResult is { } r && double.IsFinite(r.SubPhaseDeg)
            ? $"Phase SUB: {r.SubPhaseDeg:+0;-0;0}°"
            : "Phase SUB: —";

    /// <summary>
    /// Only the size of the difference is shown. Both -40 and +40 display as "40°".
    /// </summary>
    public string SubAlignPhaseDifferenceLine =>
        _subAlignAnalysisResult is { } r && double.IsFinite(r.PhaseDifferenceDeg)
            ? $"Phase Difference: {Math.Abs(r.PhaseDifferenceDeg):0}°"
            : "Phase Difference: —";

    public string SubAlignRecommendedDelayLine =>
        _subAlignAnalysisResult is { } r
            ? FormatRecommendedDelayLine(r)
            : "Recommended Delay: —";

    /// <summary>
    /// A null result, or any recommendation other than the two listed, shows "—".
    /// </summary>
    public string SubAlignPolarityLine =>
        _subAlignAnalysisResult?.PolarityRecommendation switch
        {
            SubAlignPolarityRecommendation.Normal => "Polarity: Normal",
            SubAlignPolarityRecommendation.InvertSub => "Polarity: Invert SUB recommended",
            _ => "Polarity: —"
        };

    /// <summary>
    /// Returns an empty string for a missing or blank summary, which ShowSubAlignAlternativeLine
    /// uses to hide the line.
    /// </summary>
    public string SubAlignAlternativeLine =>
        !string.IsNullOrWhiteSpace(_subAlignAnalysisResult?.AlternativeSummary)
            ? _subAlignAnalysisResult!.AlternativeSummary
            : string.Empty;

    /// <summary>
    /// Gain uses a signed format with one decimal, so 2.4 shows as "+2.4" and -1 as "-1.0". The
    /// current and predicted sums are unsigned.
    /// </summary>
    public string SubAlignExpectedSumLine =>
        _subAlignAnalysisResult is { } r
            ? $"Expected Sum Improvement: {r.SumGainDb:+0.0;-0.0;0.0} dB (current {r.CurrentSumDb:0.0} dB → predicted {r.PredictedSumDb:0.0} dB)"
            : "Expected Sum Improvement: —";

    public string SubAlignStatusLine =>
        _subAlignAnalysisResult?.Status switch
        {
            SubAlignMatchStatus.Good => "Status: GOOD",
            SubAlignMatchStatus.NeedDelay => "Status: NEED DELAY",
            SubAlignMatchStatus.CheckPolarity => "Status: CHECK POLARITY",
            SubAlignMatchStatus.InsufficientData => "Status: INSUFFICIENT DATA",
            _ => "Status: —"
        };

    public string SubAlignConfidenceLine =>
        _subAlignAnalysisResult is { } r
            ? $"Confidence: {r.Confidence} · {r.ConfidenceReason}"
            : string.Empty;

    public string SubAlignRecommendationDetailLine =>
        _subAlignAnalysisResult?.RecommendationSummary is { Length: > 0 } rec
            ? rec
            : string.Empty;

    public bool ShowSubAlignAlternativeLine => !string.IsNullOrWhiteSpace(SubAlignAlternativeLine);
    public bool ShowSubAlignConfidenceLine => _subAlignAnalysisResult is not null;

    /// <summary>
    /// The RelayCommand source generator creates ApplySubAlignVirtualDelayCommand, enabled through
    /// CanApplySubAlignVirtualDelay.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplySubAlignVirtualDelay))]
    private async Task ApplySubAlignVirtualDelayAsync()
    {
        if (_subAlignFullTrace is null || _subAlignSubTrace is null || _subAlignAnalysisResult is null)
            return;

        // The fields are copied to locals so the background work uses the values present at the
        // start, even if the session is cleared while it runs.
        var full = _subAlignFullTrace;
        var sub = _subAlignSubTrace;
        var result = _subAlignAnalysisResult;

        try
        {
            // The analyzer runs on the thread pool and receives the results of CloneForAnalysis,
            // not the stored trace fields. ConfigureAwait(true) brings control back to the UI
            // context before fields are written and property changes are raised.
            var updated = await Task.Run(() =>
            {
                var f = SubAlignTraceCaptureHelper.CloneForAnalysis(full);
                var s = SubAlignTraceCaptureHelper.CloneForAnalysis(sub);
                return SubAlignAnalyzer.ApplyVirtualDelay(
                    f,
                    s,
                    result,
                    result.RecommendedDelayMs,
                    result.RecommendedDelayTarget,
                    result.PolarityRecommendation);
            }).ConfigureAwait(true);

            _subAlignAnalysisResult = updated;
            // This path always previews the recommended delay, target and polarity; the status
            // shows the previewed result.
            SetPhaseMatchRecommendationStatus(updated);
            // The flag must be set before SyncSubAlignChartOverlay, which removes the overlay
            // whenever the flag is false.
            ShowSubAlignOverlay = true;
            SyncSubAlignChartOverlay();
            ShowPhaseMatchResultOverlay();
            RefreshSubAlignUi();
            LogAutoPhaseOverlayAction("preview_virtual_delay", updated);
        }
        catch (Exception ex)
        {
            // The stored result is replaced only after success, so after a failure the panel keeps
            // the previous analysis.
            MineLix.Services.Audio.ZenveTecDiag.LogException(ex, "[PhaseMatch] previewVirtualDelay");
            PushToast(Loc.T("PhaseMatch_Toast_PreviewFailed"));
        }
    }

    /// <summary>
    /// Synchronous variant that runs on the caller's thread and passes the stored traces directly.
    /// With useRecommendation false, it re-applies the delay, target and polarity already held in
    /// the result's virtual fields. It does not refresh bindings or the chart overlay.
    /// </summary>
    internal void ApplyPhaseMatchVirtualDelayPreview(bool useRecommendation = true)
    {
        if (_subAlignFullTrace is null || _subAlignSubTrace is null || _subAlignAnalysisResult is null
            || _subAlignAnalysisResult.Status == SubAlignMatchStatus.InsufficientData)
            return;

        var r = _subAlignAnalysisResult;
        var delayMs = useRecommendation ? r.RecommendedDelayMs : r.VirtualDelayMs;
        var target = useRecommendation ? r.RecommendedDelayTarget : r.VirtualDelayTarget;
        var polarity = useRecommendation ? r.PolarityRecommendation : r.VirtualPolarity;
        _subAlignAnalysisResult = SubAlignAnalyzer.ApplyVirtualDelay(
            _subAlignFullTrace,
            _subAlignSubTrace,
            r,
            delayMs,
            target,
            polarity);
    }

    /// <summary>
    /// Clears the three state fields before RefreshSubAlignUi runs, so every computed property
    /// reads the empty state. ClearSubAlignSessionForReset runs the same steps without a command.
    /// </summary>
    [RelayCommand]
    private void ClearSubAlignSession()
    {
        _subAlignFullTrace = null;
        _subAlignSubTrace = null;
        _subAlignAnalysisResult = null;
        ShowSubAlignOverlay = false;
        SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
        ResetPhaseMatchWorkflowState(logReset: true);
        ResetPhaseMatchOverlayLayoutForClear();
        RefreshSubAlignUi();
    }

    internal void ClearSubAlignSessionForReset()
    {
        _subAlignFullTrace = null;
        _subAlignSubTrace = null;
        _subAlignAnalysisResult = null;
        ShowSubAlignOverlay = false;
        SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
        ResetPhaseMatchWorkflowState(logReset: true);
        ResetPhaseMatchOverlayLayoutForClear();
        RefreshSubAlignUi();
    }

    /// <summary>
    /// Raises the visibility properties. When the panel is hidden, the overlay is also switched off
    /// and removed from both plots, so no sub-align traces stay on the charts.
    /// </summary>
    internal void RefreshSubAlignPanelVisibility()
    {
        OnPropertyChanged(nameof(ShowSubAlignPanel));
        OnPropertyChanged(nameof(ShowSubAlignFlyoutContent));
        OnPropertyChanged(nameof(ShowSubAlignPanelInSidebar));
        if (!ShowSubAlignPanel)
        {
            ShowSubAlignOverlay = false;
            SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
        }
    }

    /// <summary>
    /// The panel's properties are computed and raise no change events of their own, so this must
    /// run after any change to the traces, the result or the phase match flags.
    /// </summary>
    private void RefreshSubAlignUi()
    {
        OnPropertyChanged(nameof(SubAlignWorkflowStep));
        OnPropertyChanged(nameof(HasSubAlignFullTrace));
        OnPropertyChanged(nameof(HasSubAlignSubTrace));
        OnPropertyChanged(nameof(CanMeasurePhaseMatchFull));
        OnPropertyChanged(nameof(CanMeasurePhaseMatchSub));
        OnPropertyChanged(nameof(CanAnalyzePhaseMatch));
        OnPropertyChanged(nameof(CanApplySubAlignVirtualDelay));
        OnPropertyChanged(nameof(HasValidPhaseMatchAnalysis));
        OnPropertyChanged(nameof(ShowSubAlignResultCard));
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
        OnPropertyChanged(nameof(IsPhaseMatchBusy));
        OnPropertyChanged(nameof(IsPhaseMatchAnalyzing));
        OnPropertyChanged(nameof(IsPhaseMatchMeasurePending));
        OnPropertyChanged(nameof(IsPhaseMatchFullButtonLit));
        OnPropertyChanged(nameof(IsPhaseMatchSubButtonLit));
        OnPropertyChanged(nameof(SubAlignHighlightStep2Sub));
        OnPropertyChanged(nameof(SubAlignStep1Status));
        OnPropertyChanged(nameof(SubAlignStep2Status));
        OnPropertyChanged(nameof(PhaseMatchAutoBandLine));
        OnPropertyChanged(nameof(ShowPhaseMatchAnalyzeButton));
        OnPropertyChanged(nameof(SubAlignCrossoverBandLine));
        OnPropertyChanged(nameof(SubAlignMatchFrequencyLine));
        OnPropertyChanged(nameof(SubAlignFullPhaseLine));
        OnPropertyChanged(nameof(SubAlignSubPhaseLine));
        OnPropertyChanged(nameof(SubAlignPhaseDifferenceLine));
        OnPropertyChanged(nameof(SubAlignRecommendedDelayLine));
        OnPropertyChanged(nameof(SubAlignPolarityLine));
        OnPropertyChanged(nameof(SubAlignAlternativeLine));
        OnPropertyChanged(nameof(SubAlignExpectedSumLine));
        OnPropertyChanged(nameof(SubAlignStatusLine));
        OnPropertyChanged(nameof(SubAlignConfidenceLine));
        OnPropertyChanged(nameof(SubAlignRecommendationDetailLine));
        OnPropertyChanged(nameof(ShowSubAlignAlternativeLine));
        OnPropertyChanged(nameof(ShowSubAlignConfidenceLine));

        // Command enablement is re-evaluated here as well, because button states come from
        // CanExecute and not from the properties above.
        MeasurePhaseMatchFullCommand.NotifyCanExecuteChanged();
        MeasurePhaseMatchSubCommand.NotifyCanExecuteChanged();
        AnalyzePhaseMatchCommand.NotifyCanExecuteChanged();
        ApplySubAlignVirtualDelayCommand.NotifyCanExecuteChanged();
        NotifyPhaseMatchOverlayChanged();
    }

    /// <summary>
    /// The overlay is drawn only when both the panel and the overlay flag are on; otherwise any
    /// existing overlay is removed from both plots.
    /// </summary>
    private void SyncSubAlignChartOverlay()
    {
        if (!ShowSubAlignPanel || !ShowSubAlignOverlay)
        {
            SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
            return;
        }

        SubAlignChartOverlayHelper.Apply(AnalysisPlot, AnalysisPhasePlot, _subAlignAnalysisResult, visible: true);
    }

    /// <summary>
    /// Always the fixed 80–120 Hz band; the label uses the same en dash format as
    /// SubAlignCrossoverBandLine.
    /// </summary>
    private SubAlignAnalyzer.BandPreset ResolvePhaseMatchAlignBand()
    {
        var lo = 80d;
        var hi = 120d;
        return new SubAlignAnalyzer.BandPreset($"{lo:0}–{hi:0} Hz", lo, hi);
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal separator is always a period. "0.##" drops
    /// trailing zeros: 2.5 becomes "2.5 ms", 3.456 becomes "3.46 ms", and 4 becomes "4 ms".
    /// </summary>
    private static string FormatSubAlignDelay(double delayMs)
    {
        if (!double.IsFinite(delayMs))
            return "—";
        return $"{delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms";
    }

    /// <summary>
    /// Cases are checked in order: matched shows "keep current", an applied preview shows the
    /// previewed and remaining delay, and otherwise the headline delay is shown. A target that is
    /// not Full is labelled "SUB".
    /// </summary>
    private static string FormatRecommendedDelayLine(SubAlignAnalysisResult result)
    {
        var delay = AutoPhaseDelayRecommendationHelper.ResolveFromResult(result);
        var targetLabel = delay.TargetChannelToDelay == SubAlignDelayTarget.Full
            ? "FULL/TOP"
            : "SUB";
        if (delay.IsMatched)
            return "Recommended Delay: aligned — keep current";
        if (delay.PreviewApplied)
        {
            return $"Recommended Delay: preview {delay.PreviewAppliedDelayMs:0.##} ms on {targetLabel}, " +
                   $"remaining {delay.RemainingDelayToAddMs:0.##} ms";
        }

        return $"Recommended Delay: +{delay.HeadlineDelayMs:0.##} ms to {targetLabel}";
    }

    /// <summary>
    /// Any earlier session is cancelled first, with a null reason so nothing is logged or shown as
    /// cancelled. Then a new cancellation source and stopwatch are created, the timing log is
    /// cleared and the session counter is incremented. The stopwatch given out through wallClock is
    /// the same instance kept in the field.
    /// </summary>
    internal CancellationToken BeginSweepAnalysisSession(out Stopwatch wallClock)
    {
        CancelSweepAnalysis(reason: null);
        _sweepAnalysisCts = new CancellationTokenSource();
        _sweepAnalysisStopwatch = Stopwatch.StartNew();
        _sweepAnalysisTimingLog.Clear();
        _sweepAnalysisSessionId++;
        IsSweepAnalysisRunning = true;
        wallClock = _sweepAnalysisStopwatch;
        SetAnalysisStage("Preparing buffers");
        return _sweepAnalysisCts.Token;
    }

    /// <summary>
    /// A null or blank reason cancels silently; a real reason is logged and shown as "Cancelled".
    /// The stopwatch is stopped before the field is cleared, so a caller's wallClock reference
    /// stops too.
    /// </summary>
    internal void CancelSweepAnalysis(string? reason)
    {
        try { _sweepAnalysisCts?.Cancel(); } catch { }
        if (!string.IsNullOrWhiteSpace(reason))
        {
            LogAnalysisStage(reason);
            AnalysisStageDisplay = "Cancelled";
        }

        IsSweepAnalysisRunning = false;
        _sweepAnalysisStopwatch?.Stop();
        _sweepAnalysisStopwatch = null;
        RefreshSafeShellIoDisplay();
        RefreshSubAlignUi();
    }
}
