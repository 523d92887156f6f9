/*
 * Runs the two-capture phase-match workflow: the user measures a FULL sweep, then a SUB sweep, and
 * a finished SUB capture queues an analysis of both traces automatically; in technician mode it
 * can also be started by hand. _isPhaseMatchBusy and _phaseMatchCaptureTarget act as a shared
 * gate. RunPhaseMatchMeasureAsync sets them before a sweep, HandlePhaseMatchSweepCompleted
 * consumes the finished sweep and clears them, and the Can* properties read them to enable
 * buttons. A new FULL capture discards the SUB trace and any result, which keeps the FULL-then-SUB
 * order. The user-facing status comes from one of three sources, chosen in
 * PhaseMatchWorkflowStatus and each written by its own setter.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.SubAlign;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public string PhaseMatchWorkflowStatus
    {
        get
        {
            // Precedence is literal text, then the recommendation snapshot, then the localized key
            // with its arguments. SetPhaseMatchStatus clears both higher sources, and each of the
            // other two setters clears the other source, so the most recent setter's source wins.
            var status = !string.IsNullOrWhiteSpace(_phaseMatchStatusLiteral)
                ? _phaseMatchStatusLiteral
                : _phaseMatchRecommendationSnapshot is { } recommendation
                    ? BuildPhaseMatchRecommendationStatus(recommendation)
                    : Loc.T(_phaseMatchStatusKey, _phaseMatchStatusArgs);

            // The preview-failed suffix is joined with " · " to whichever source won. Every setter
            // resets the flag, so the suffix lasts only until the next status change.
            if (_phaseMatchOverlayPreviewFailed)
                status = $"{status} · {Loc.T(L10nKeys.PhaseMatch_Status_OverlayPreviewFailed)}";

            return status;
        }
    }

    /// <summary>
    /// Both band bounds are fixed constants here, not values from ResolvePhaseMatchAlignBand. They
    /// are formatted as whole numbers with the invariant culture, so the digits are the same under
    /// any locale.
    /// </summary>
    public string PhaseMatchAutoBandLine =>
        Loc.T(L10nKeys.PhaseMatch_AutoBand, 80d.ToString("0", CultureInfo.InvariantCulture), 120d.ToString("0", CultureInfo.InvariantCulture));

    /// <summary>
    /// The arguments are kept and passed to Loc.T on every read of PhaseMatchWorkflowStatus, so
    /// they are formatted lazily rather than once.
    /// </summary>
    private void SetPhaseMatchStatus(string key, bool terminal = false, params object[] args)
    {
        _phaseMatchStatusKey = key;
        _phaseMatchStatusArgs = args;
        _phaseMatchStatusLiteral = null;
        _phaseMatchRecommendationSnapshot = null;
        _phaseMatchWorkflowTerminal = terminal;
        _phaseMatchOverlayPreviewFailed = false;
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
    }

    private void SetPhaseMatchStatusLiteral(string text, bool terminal)
    {
        _phaseMatchStatusLiteral = text;
        _phaseMatchRecommendationSnapshot = null;
        _phaseMatchWorkflowTerminal = terminal;
        _phaseMatchOverlayPreviewFailed = false;
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
    }

    private void SetPhaseMatchRecommendationStatus(SubAlignAnalysisResult result, bool terminal = true)
    {
        _phaseMatchRecommendationSnapshot = result;
        _phaseMatchStatusLiteral = null;
        _phaseMatchWorkflowTerminal = terminal;
        _phaseMatchOverlayPreviewFailed = false;
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
    }

    private void MarkPhaseMatchOverlayPreviewFailed()
    {
        _phaseMatchOverlayPreviewFailed = true;
        OnPropertyChanged(nameof(PhaseMatchWorkflowStatus));
    }

    /// <summary>
    /// Matches the English reason by case-insensitive substring, tests each phrase in order and
    /// returns on the first hit; an unknown reason is returned unchanged. Both overlap phrases map
    /// to one message that carries the band. For example, "Not enough valid crossover-band bins"
    /// with bounds 80.4 and 119.6 yields FailedOverlap with "80" and "120".
    /// </summary>
    private static string LocalizePhaseMatchFailureReason(string reason, double bandLowHz, double bandHighHz)
    {
        if (reason.Contains("Not enough FULL/SUB overlap", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("Not enough valid crossover-band bins", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedOverlap, bandLowHz.ToString("0", CultureInfo.InvariantCulture), bandHighHz.ToString("0", CultureInfo.InvariantCulture));
        }

        if (reason.Contains("analysis returned no result", StringComparison.OrdinalIgnoreCase))
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedNoResult);

        if (reason.Contains("check crossover band", StringComparison.OrdinalIgnoreCase))
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedCheckBand);

        if (reason.Contains("analysis timeout", StringComparison.OrdinalIgnoreCase))
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedTimeout);

        if (reason.Contains("missing FULL or SUB trace", StringComparison.OrdinalIgnoreCase))
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedMissingTraces);

        if (reason.Contains("analysis did not complete", StringComparison.OrdinalIgnoreCase))
            return Loc.T(L10nKeys.PhaseMatch_Status_FailedIncomplete);

        return reason;
    }

    private void PublishPhaseMatchAnalysisFailure(
        string reason,
        double? bandLowHz = null,
        double? bandHighHz = null)
    {
        // Clears the result, the analyzing flag, both overlays and the chart annotations before
        // writing the status, so no stale result stays visible next to the failure text.
        _subAlignAnalysisResult = null;
        _isPhaseMatchAnalyzing = false;
        ShowSubAlignOverlay = false;
        HidePhaseMatchResultOverlay();
        SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
        // Bounds passed by the caller win. Any bound not given is filled separately from the
        // current align band.
        var band = ResolvePhaseMatchAlignBand();
        var low = bandLowHz ?? band.LowHz;
        var high = bandHighHz ?? band.HighHz;
        var localized = LocalizePhaseMatchFailureReason(reason.Trim(), low, high);
        // Prevents a doubled prefix: text that already starts with the localized failure prefix is
        // used as is, and anything else gets the prefix plus a space. The comparison is ordinal,
        // so the prefix must match exactly.
        if (localized.StartsWith(Loc.T(L10nKeys.PhaseMatch_Status_FailedPrefix), StringComparison.Ordinal))
            SetPhaseMatchStatusLiteral(localized, terminal: true);
        else
            SetPhaseMatchStatusLiteral($"{Loc.T(L10nKeys.PhaseMatch_Status_FailedPrefix)} {localized}", terminal: true);
        // The log records the raw reason, not the localized text.
        LogPhaseMatch($"analyzeFail reason={reason}");
        RefreshSubAlignUi();
    }

    private string BuildPhaseMatchRecommendationStatus(SubAlignAnalysisResult result)
    {
        // A null result and an InsufficientData result both produce the incomplete text.
        if (result is null || result.Status == SubAlignMatchStatus.InsufficientData)
            return Loc.T(L10nKeys.PhaseMatch_Status_Incomplete);

        var primary = PhaseMatchOverlayPresentationHelper.FormatWorkflowStatusLine(result);
        // The alternative is appended only when both the summary and its formatted line are
        // non-blank.
        if (string.IsNullOrWhiteSpace(result.AlternativeSummary))
            return primary;

        var alt = PhaseMatchOverlayPresentationHelper.FormatAlternativeBodyLine(result);
        return string.IsNullOrWhiteSpace(alt) ? primary : $"{primary} · {alt}";
    }

    public bool IsPhaseMatchBusy => _isPhaseMatchBusy;

    public bool IsPhaseMatchAnalyzing => _isPhaseMatchAnalyzing;

    /// <summary>
    /// Either flag counts, so the pending state covers a capture from its start until
    /// HandlePhaseMatchSweepCompleted or the start-failure path resets both flags.
    /// </summary>
    public bool IsPhaseMatchMeasurePending =>
        _isPhaseMatchBusy || _phaseMatchCaptureTarget != PhaseMatchCaptureTarget.None;

    public bool SubAlignHighlightStep2Sub => CanMeasurePhaseMatchSub;

    public bool IsPhaseMatchFullButtonLit => _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.Full;

    public bool IsPhaseMatchSubButtonLit => _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.Sub;

    /// <summary>
    /// In noise-TF operator mode the sweep-readiness check is skipped, because clicks in that mode
    /// only change presets and never start a sweep.
    /// </summary>
    public bool CanMeasurePhaseMatchFull =>
        ShowSubAlignPanel &&
        !_isPhaseMatchBusy &&
        _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None &&
        (IsNoiseTfOperatorMode() || CanMeasurePhaseMatchSweep());

    /// <summary>
    /// Outside noise-TF mode, SUB also needs a captured FULL trace; this is where the
    /// FULL-before-SUB order is enforced for the buttons.
    /// </summary>
    public bool CanMeasurePhaseMatchSub =>
        ShowSubAlignPanel &&
        !_isPhaseMatchBusy &&
        _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None &&
        (IsNoiseTfOperatorMode()
         || (_subAlignFullTrace is not null && CanMeasurePhaseMatchSweep()));

    /// <summary>
    /// Analysis needs both traces and no capture, analysis or measurement in progress.
    /// AnalyzePhaseMatchAsync checks the traces again, because state can change between CanExecute
    /// and execution.
    /// </summary>
    public bool CanAnalyzePhaseMatch =>
        IsTechnicianMode &&
        _subAlignFullTrace is not null &&
        _subAlignSubTrace is not null &&
        !_isPhaseMatchBusy &&
        !_isPhaseMatchAnalyzing &&
        _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None &&
        !IsMeasuring &&
        !IsMeasureRunGateBusy;

    public bool ShowPhaseMatchAnalyzeButton => IsTechnicianMode;

    [RelayCommand(CanExecute = nameof(CanMeasurePhaseMatchFull))]
    private async Task MeasurePhaseMatchFullAsync()
    {
        LogPhaseMatch("click=FULL");
        // The preset and the polarity hint are set before the mode check, so they change even in
        // noise-TF mode, where no sweep starts.
        SetNoiseTfOperatorPreset(NoiseTfOperatorPreset.Full, "phase_match_full_click");
        SetSweepPolarityAutoHintFromPreset(SweepPolarityAutoHint.FullTwoWay, "phase_match_full_click");

        if (IsNoiseTfOperatorMode())
        {
            SetNoiseTfOperatorPreset(NoiseTfOperatorPreset.Full, "phase_match_full_click_noise_tf_noop");
            StatusMessage = "Noise TF — dùng Capture để lưu FULL/SUB. Delay không đổi theo preset.";
            RefreshSubAlignUi();
            return;
        }

        await RunPhaseMatchMeasureAsync(PhaseMatchCaptureTarget.Full).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanMeasurePhaseMatchSub))]
    private async Task MeasurePhaseMatchSubAsync()
    {
        LogPhaseMatch("click=SUB");
        // A SUB click still sets the Full operator preset, logged as ignored, while the polarity
        // hint uses Sub.
        SetNoiseTfOperatorPreset(NoiseTfOperatorPreset.Full, "phase_match_sub_click_ignored");
        SetSweepPolarityAutoHintFromPreset(SweepPolarityAutoHint.Sub, "phase_match_sub_click");

        if (IsNoiseTfOperatorMode())
        {
            StatusMessage = "Noise TF — không còn mode SUB. Capture snapshot sau khi đổi loa trên DSP.";
            RefreshSubAlignUi();
            return;
        }

        await RunPhaseMatchMeasureAsync(PhaseMatchCaptureTarget.Sub).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanAnalyzePhaseMatch))]
    private async Task AnalyzePhaseMatchAsync()
    {
        if (_subAlignFullTrace is null)
        {
            SetPhaseMatchStatus(L10nKeys.PhaseMatch_Status_MeasureFullFirst);
            PushToast(Loc.T(L10nKeys.PhaseMatch_Toast_MeasureFullFirst));
            RefreshSubAlignUi();
            return;
        }

        if (_subAlignSubTrace is null)
        {
            SetPhaseMatchStatus(L10nKeys.PhaseMatch_Status_MeasureSubFirst);
            PushToast(Loc.T(L10nKeys.PhaseMatch_Toast_MeasureSubFirst));
            RefreshSubAlignUi();
            return;
        }

        // A manual analysis; the automatic run after a SUB capture is logged as autoTriggered.
        await RunPhaseMatchAnalysisAsync(autoTriggered: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Runs when a sweep finishes and does nothing unless a phase-match capture is pending, so
    /// ordinary measurements never touch the traces. The target is copied first so the finally
    /// block can tell whether the gate still belongs to this capture.
    /// </summary>
    internal void HandlePhaseMatchSweepCompleted()
    {
        if (_phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None)
            return;

        var target = _phaseMatchCaptureTarget;
        var quality = _lastMeasurementQualitySnapshot.Kind;

        try
        {
            LogPhaseMatch(target == PhaseMatchCaptureTarget.Full
                ? $"fullSweepComplete quality={quality}"
                : $"subSweepComplete quality={quality}");

            // Quality is checked first. A rejected sweep leaves the existing traces and result
            // untouched.
            if (!IsPhaseMatchCaptureQualityAcceptable())
            {
                SetPhaseMatchStatus(
                    target == PhaseMatchCaptureTarget.Full
                        ? L10nKeys.PhaseMatch_Status_FullFailed
                        : L10nKeys.PhaseMatch_Status_SubFailed);
                LogPhaseMatch(target == PhaseMatchCaptureTarget.Full
                    ? "fullCapture rejected reason=quality_or_invalid_sweep"
                    : $"subCapture rejected reason=quality_or_invalid_sweep detail={_lastMeasurementQualitySnapshot.SummaryLine}");
                return;
            }

            var sweep = _lastSweepMeasurementResult;
            if (sweep is null || !SubAlignTraceCaptureHelper.CanCapture(sweep))
            {
                SetPhaseMatchStatus(
                    target == PhaseMatchCaptureTarget.Full
                        ? L10nKeys.PhaseMatch_Status_FullFailed
                        : L10nKeys.PhaseMatch_Status_SubFailed);
                return;
            }

            // The device name falls back to "FULL" or "SUB" when no analysis mode item is
            // selected.
            var deviceName = SelectedAnalysisModeItem?.DisplayName
                             ?? (target == PhaseMatchCaptureTarget.Full ? "FULL" : "SUB");
            var ir = FormatDelayFinderIrPolarityLine(sweep, sweep.AlignmentCorrelation);
            // The quality kind is resolved again for the capture itself, so it can differ from the
            // snapshot kind logged above.
            quality = ResolvePhaseMatchCaptureQualityKind();

            if (target == PhaseMatchCaptureTarget.Full)
            {
                var trace = SubAlignTraceCaptureHelper.Capture(sweep, "FULL", deviceName, ir, quality);
                if (trace is null)
                {
                    SetPhaseMatchStatus(L10nKeys.PhaseMatch_Status_FullFailed);
                    return;
                }

                // A new FULL trace invalidates the SUB trace and the result, because analysis
                // pairs the two. SUB must be measured again, and CanMeasurePhaseMatchSub now
                // allows it.
                _subAlignFullTrace = trace;
                _subAlignSubTrace = null;
                _subAlignAnalysisResult = null;
                HidePhaseMatchResultOverlay();
                ShowSubAlignOverlay = false;
                SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
                _restrictSweepPhaseToSubBand = false;
                SetPhaseMatchStatus(L10nKeys.PhaseMatch_Status_FullCaptured);
                LogPhaseMatch(
                    $"fullCaptured bins={trace.ValidBinCount} delayMs={FormatSubAlignDelay(trace.DelayMs)} polarity={ShortPolarityForLog(trace.PolarityLine)} quality={quality} autoNext=SUB");
            }
            else
            {
                var trace = SubAlignTraceCaptureHelper.Capture(sweep, "SUB", deviceName, ir, quality);
                if (trace is null)
                {
                    SetPhaseMatchStatus(L10nKeys.PhaseMatch_Status_SubFailed);
                    return;
                }

                _subAlignSubTrace = trace;
                _subAlignAnalysisResult = null;
                // Set to true after a SUB capture; a FULL capture sets it to false.
                _restrictSweepPhaseToSubBand = true;
                HidePhaseMatchResultOverlay();
                ShowSubAlignOverlay = false;

                var band = ResolvePhaseMatchAlignBand();
                // Not terminal, because an analysis follows. The band bounds are formatted as
                // whole numbers for the message.
                SetPhaseMatchStatus(
                    L10nKeys.PhaseMatch_Status_SubCapturedAnalyzing,
                    false,
                    band.LowHz.ToString("0", CultureInfo.InvariantCulture),
                    band.HighHz.ToString("0", CultureInfo.InvariantCulture));
                LogPhaseMatch(
                    $"subCaptured bins={trace.ValidBinCount} delayMs={FormatSubAlignDelay(trace.DelayMs)} polarity={ShortPolarityForLog(trace.PolarityLine)} quality={quality} autoAnalyze=true");

                // Queues the automatic analysis. When called from the UI thread it starts at once.
                SchedulePhaseMatchAnalysisAfterSubCapture();
            }
        }
        catch (Exception ex)
        {
            LogPhaseMatch($"error exception={ex.Message}");
            ZenveTecDiag.LogException(ex, "[PhaseMatch] sweepComplete");
            SetPhaseMatchStatus(
                target == PhaseMatchCaptureTarget.Full
                    ? L10nKeys.PhaseMatch_Status_FullFailed
                    : L10nKeys.PhaseMatch_Status_SubFailed);
        }
        finally
        {
            // The gate is released only if no other capture has taken it since this handler began.
            if (_phaseMatchCaptureTarget == target)
            {
                SetPhaseMatchBusy(false, PhaseMatchCaptureTarget.None);
                UpdatePhaseMatchButtonStates();
            }
        }
    }

    private async Task RunPhaseMatchMeasureAsync(PhaseMatchCaptureTarget target)
    {
        // Checked again here because the command may run after its CanExecute was evaluated.
        if (_isPhaseMatchBusy || _phaseMatchCaptureTarget != PhaseMatchCaptureTarget.None)
        {
            LogPhaseMatch($"measureBlocked target={target} busy={_isPhaseMatchBusy} captureTarget={_phaseMatchCaptureTarget}");
            return;
        }

        if (!CanMeasurePhaseMatchSweep())
        {
            LogPhaseMatch($"measureBlocked target={target} measuring={IsMeasuring} gateBusy={IsMeasureRunGateBusy} canMeasure={CanMeasure()}");
            // Chooses the wait-for-gate status when the measure gate is busy, otherwise the
            // check-I/O status. The toast then shows that freshly set status text.
            SetPhaseMatchStatus(
                IsMeasureRunGateBusy
                    ? L10nKeys.PhaseMatch_Status_WaitGate
                    : L10nKeys.PhaseMatch_Status_CheckIo);
            PushToast(PhaseMatchWorkflowStatus);
            RefreshSubAlignUi();
            return;
        }

        try
        {
            // The busy flag and capture target are set before the measurement starts, so the
            // buttons disable and HandlePhaseMatchSweepCompleted recognises the sweep as a
            // phase-match capture.
            StopStartupMicRtaMonitor("phase_match_measure");
            SetPhaseMatchBusy(true, target);
            _subAlignAnalysisResult = null;
            HidePhaseMatchResultOverlay();
            ShowSubAlignOverlay = false;
            SubAlignChartOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
            SetPhaseMatchStatus(target == PhaseMatchCaptureTarget.Full ? L10nKeys.PhaseMatch_Status_MeasuringFull : L10nKeys.PhaseMatch_Status_MeasuringSub);
            LogPhaseMatch(target == PhaseMatchCaptureTarget.Full ? "fullSweepStart" : "subSweepStart");
            UpdatePhaseMatchButtonStates();

            // Forces the sweep signal, because a capture is built from
            // _lastSweepMeasurementResult.
            if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                SelectedSignalType = "Sweep";

            await StartMeasureAsync(silentSweepWarmup: false).ConfigureAwait(true);
            // IsMeasuring being false after the await is treated as a failed start.
            if (!IsMeasuring)
                HandlePhaseMatchMeasureStartFailed(target);
        }
        catch (Exception ex)
        {
            LogPhaseMatch($"error exception={ex.Message}");
            ZenveTecDiag.LogException(ex, "[PhaseMatch] measureStart");
            HandlePhaseMatchMeasureStartFailed(target, ex.Message);
        }
        finally
        {
            // While a sweep is still running the gate stays held, and
            // HandlePhaseMatchSweepCompleted releases it later. It is released here only if
            // nothing is measuring and the target is still this one.
            if (!IsMeasuring && _phaseMatchCaptureTarget == target)
            {
                SetPhaseMatchBusy(false, PhaseMatchCaptureTarget.None);
                UpdatePhaseMatchButtonStates();
            }
        }
    }

    private void HandlePhaseMatchMeasureStartFailed(PhaseMatchCaptureTarget target, string? detail = null)
    {
        // Only the log line depends on the detail; the failure status and the toast are always
        // issued.
        if (!string.IsNullOrWhiteSpace(detail))
            LogPhaseMatch($"measureStartFailed target={target} detail={detail}");

        SetPhaseMatchStatus(
            target == PhaseMatchCaptureTarget.Full
                ? L10nKeys.PhaseMatch_Status_FullFailed
                : L10nKeys.PhaseMatch_Status_SubFailed);
        PushToast(PhaseMatchWorkflowStatus);
        RefreshSubAlignUi();
    }

    private void SchedulePhaseMatchAnalysisAfterSubCapture()
    {
        LogPhaseMatch("analyzeTaskCreated");
        // Off the UI thread, the method posts itself to the UI dispatcher at Background priority
        // and returns, so the analysis task is always created on the UI thread.
        // "analyzeTaskCreated" is logged on each entry, so it appears twice in that case.
        if (!UiAppDispatcher.CheckAccess())
        {
            UiAppDispatcher.BeginInvoke(new Action(SchedulePhaseMatchAnalysisAfterSubCapture), DispatcherPriority.Background);
            return;
        }

        // The task is stored in a field and handed to ObservePhaseMatchAnalysisTask rather than
        // awaited, so this method returns at once.
        _phaseMatchAnalysisTask = RunPhaseMatchAnalysisAsync(autoTriggered: true);
        ObservePhaseMatchAnalysisTask(_phaseMatchAnalysisTask);
    }
}
