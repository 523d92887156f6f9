/*
 * Drives the Full-versus-Sub phase alignment tool on the analysis phase chart, plus helpers that
 * apply a stronger FIR preview and reset FIR verify state. A band drag runs Begin, then Update,
 * then Complete; Complete turns the Hz range into _fullSubAlignSelection and runs the analysis.
 * The analysis picks the Full and Sub snapshots from visible noise-TF snapshots, by display role
 * first and by measurement profile as a fallback. The service result is kept in
 * _fullSubAlignResult and rendered into localized overlay, advice and compare text. The Preview
 * and Copy commands read that field and act only when it holds a successful result; the role
 * commands clear a role from every other snapshot before assigning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Alignment;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>Full⇄Sub phase alignment: polarity and delay recommendation for a selected band.</summary>
public partial class MainViewModel
{
    /// <summary>
    /// Shows a stronger FIR plan as the active preview: it scores the plan, copies the safety lines
    /// into the bound status properties, draws the predicted phase overlay, then reports the
    /// message. It does nothing when the auto-FIR trust context cannot be built.
    /// </summary>
    private void ApplyStrongerFirPreview(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        int taps,
        double sampleRateHz,
        bool meaningful,
        string message)
    {
        // Without trust there is no export or gate information to feed the evaluator, so no
        // preview state is touched at all.
        if (!TryBuildAutoFirTrust(out var trust))
            return;

        // The quality report must exist before Evaluate, which takes it as an input; it is also
        // kept in a field for later readers.
        _autoFirPreviewQualityReport = AutoFirPreviewSafetyEvaluator.EvaluateQuality(plan, region);
        AutoFirPreviewQualityPass = _autoFirPreviewQualityReport.PreviewPass;
        var gateReason = ResolveAutoFirGateReason(trust);
        // The four trailing nulls leave the evaluator's optional inputs unset for this retry path.
        _autoFirPreviewSafety = AutoFirPreviewSafetyEvaluator.Evaluate(
            plan,
            region,
            _autoFirPreviewQualityReport,
            trust.CanExportAutoFir,
            plan.DelayTrusted,
            gateReason,
            taps,
            sampleRateHz,
            null,
            null,
            null,
            null);

        var safety = _autoFirPreviewSafety;
        // The badge is kept in a field as well as turned into a display label, so later code can
        // read the raw badge value.
        _autoFirMagnitudeBadge = AutoFirPreviewSafetyEvaluator.ToMagnitudeBadge(safety.MagnitudeSafetyStatus);
        AutoFirMagnitudeSafetyBadge = FirExportFlowHelper.ResolveMagnitudeBadgeLabel(_autoFirMagnitudeBadge);
        AutoFirDelayGateStatusLine = safety.DelayGateTrustLine;
        AutoFirMagnitudeStatusLine = safety.MagnitudeSafetyLine;
        AutoFirPhaseImprovementStatusLine = safety.PhaseImprovementLine;
        AutoFirPhasePreviewStatusLine = safety.PhaseChartLine;
        AutoFirExportStatusLine = safety.ExportChartLine;
        AutoFirUserSummaryLine = safety.UserSummaryLine;
        AutoFirPreviewStatsLine = safety.CombinedSummaryLine;
        AutoFirPreviewActive = true;
        // A retry preview always switches the phase chart to the region-relative view; the label
        // property is raised by hand because it derives from that mode.
        AutoFirPhaseChartViewMode = AutoFirPhaseChartViewMode.RelativeRegion;
        OnPropertyChanged(nameof(AutoFirPhaseViewModeLabel));
        // The preview counts as untrusted whenever the export status is anything other than the
        // enum's default value.
        AutoFirPreviewUntrusted = safety.ExportStatus != default;

        var preview = PhaseFirZeroDegreeBuilder.FromPlan(plan);
        // Chart overlay and zoom are applied only when the phase plot exists, but the sweep
        // display, dialog state and status message below are refreshed either way.
        if (AnalysisPhasePlot != null)
        {
            AnalysisPlotFactory.UpdatePhaseFirPreviewOverlay(
                AnalysisPhasePlot,
                preview.FrequenciesHz,
                preview.PredictedPhaseDegrees,
                region,
                true,
                true,
                AnalysisPlotFactory.BuildSafetyOverlay(safety),
                plan);
            AnalysisPlotFactory.ApplyAutoFirPreviewPhaseAxisZoom(AnalysisPhasePlot, true);
            RefreshVerifiedAfterChartOverlay();
        }

        RefreshSweepPhaseDisplay();
        RefreshAutoFirDialogState();
        StatusMessage = message;
        PushToast(message);
        NotifyPhaseOperatorHintChanged();
        // The log line records whether the stronger FIR made a meaningful change or stayed
        // latency-only, along with taps and region, rounded to whole Hz.
        ZenveTecDiag.Log(
            $"[FirVerify] Retry Stronger FIR {(meaningful ? "meaningful" : "still latency-only")} taps={taps} region={region.LowHz:0}-{region.HighHz:0}");
    }

    /// <summary>
    /// Raises change notifications for the retry button's visibility and enabled state and
    /// re-queries its command, so a bound button updates after the verify state changes.
    /// </summary>
    internal void NotifyRetryStrongerFirStateChanged()
    {
        OnPropertyChanged(nameof(ShowRetryStrongerFirButton));
        OnPropertyChanged(nameof(CanRetryStrongerFir));
        RetryStrongerFirCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// One fan-out point for FIR verify state changes: it raises every dependent property, then
    /// asks each related command to re-evaluate CanExecute. Measure is included, so its enabled
    /// state is re-checked whenever verify state changes.
    /// </summary>
    internal void NotifyFirVerifyStateChanged()
    {
        OnPropertyChanged(nameof(IsFirVerifyRunning));
        OnPropertyChanged(nameof(CanVerifyFir));
        OnPropertyChanged(nameof(CanCancelVerifyFir));
        OnPropertyChanged(nameof(CanExportVerifiedPresetPack));
        VerifyFirCommand.NotifyCanExecuteChanged();
        MiniToolbarVerifyFirCommand.NotifyCanExecuteChanged();
        CancelVerifyFirCommand.NotifyCanExecuteChanged();
        ExportVerifiedPresetPackCommand.NotifyCanExecuteChanged();
        MeasureCommand.NotifyCanExecuteChanged();
        NotifyAllPhaseToolsCommandsCanExecuteChanged();
        NotifyRetryStrongerFirStateChanged();
        NotifyOperatorAutoToolsStateChanged();
        NotifyResetSessionAvailability();
    }

    /// <summary>
    /// Drops the whole verify session and its pending or multi-pass follow-ups, then blanks every
    /// result text. Notifications come last, so the UI re-reads the state only after it has been
    /// fully cleared.
    /// </summary>
    internal void ClearFirVerifySession()
    {
        _firVerifySession = null;
        _pendingFirVerifyAfterMeasure = false;
        // The official verify result is invalidated with a reason text rather than silently
        // discarded.
        InvalidateFirOfficialVerifyState("Verify invalidated: verify session cleared.");
        _scheduleFirVerifyNextPass = false;
        _firVerifyMultiPassRun = null;
        ClearVerifiedAfterPhaseState();
        ShowFirVerifyResultPanel = false;
        FirVerifyResultPanelText = string.Empty;
        FirVerifyRecommendationLine = string.Empty;
        FirVerifyHealthChecklistLine = string.Empty;
        FirVerifyStatusBadge = string.Empty;
        FirVerifyProgressLine = string.Empty;
        NotifyFirVerifyStateChanged();
        NotifyRetryStrongerFirStateChanged();
    }

    /// <summary>Labels for the overlay action buttons.</summary>
    public string FullSubAlignPreviewButtonText => Loc.T("FullSubAlign_Preview");
    public string FullSubAlignCopyButtonText => Loc.T("FullSubAlign_Copy");
    public string FullSubAlignClearButtonText => Loc.T("FullSubAlign_Clear");
    public string FullSubAlignClearBandButtonText => Loc.T("FullSubAlign_ClearBand");
    /// <summary>
    /// This text depends on FullSubAlignShowCompare, so whoever changes that flag must also raise
    /// this property's notification, as FullSubAlignToggleCompare and FullSubAlignClearResult do.
    /// </summary>
    public string FullSubAlignCompareButtonText =>
        FullSubAlignShowCompare
            ? Loc.T("FullSubAlign_HideCompare")
            : Loc.T("FullSubAlign_ShowCompare");

    public string FullSubAlignSetFullRoleText => Loc.T("FullSubAlign_SetFullRef");
    public string FullSubAlignSetSubRoleText => Loc.T("FullSubAlign_SetSubAdjust");
    public string FullSubAlignClearRoleText => Loc.T("FullSubAlign_ClearRole");

    /// <summary>Selection allowed only on the analysis Phase chart (not profile phase board).</summary>
    public bool CanFullSubPhaseAlignBandSelect()
    {
        // All three conditions must hold: noise-TF operator mode, a visible analysis phase chart
        // row, and a phase plot that exists.
        return IsNoiseTfOperatorMode()
               && IsAnalysisPhaseChartRowVisible
               && AnalysisPhasePlot != null;
    }

    /// <summary>Live drag band preview (does not compute overlay).</summary>
    public void BeginFullSubAlignBandDrag(double startHz)
    {
        // A non-finite start Hz is rejected here; the later update and complete steps do not check
        // for it.
        if (!CanFullSubPhaseAlignBandSelect() || !double.IsFinite(startHz))
            return;
        // Starting a drag discards the committed band, so the previous selection no longer applies
        // once a new drag begins.
        _fullSubAlignSelection = null;
        ClearFullSubAlignBandAnnotation();
        RemovePhaseAlignCrossoverBandAnnotation();
        // The first highlight has zero width, from startHz to startHz, and grows as
        // UpdateFullSubAlignBandDrag reports the moving end.
        UpdateFullSubAlignBandAnnotation(startHz, startHz, showHint: true);
    }

    /// <summary>
    /// Only redraws the highlight with a hint while dragging; it neither stores a selection nor
    /// runs the analysis.
    /// </summary>
    public void UpdateFullSubAlignBandDrag(double startHz, double endHz)
    {
        if (!CanFullSubPhaseAlignBandSelect())
            return;
        RemovePhaseAlignCrossoverBandAnnotation();
        UpdateFullSubAlignBandAnnotation(startHz, endHz, showHint: true);
    }

    /// <summary>Commit selected Hz band, lock highlight, and run overlay (explicit Analyze).</summary>
    public void CompleteFullSubAlignBandDrag(double startHz, double endHz)
    {
        // The band drag steps all rely on this guard, so selection stops as soon as the phase
        // chart is unavailable.
        if (!CanFullSubPhaseAlignBandSelect())
            return;

        // TryCreate returns null for a band it rejects; this path reports that case as too narrow
        // and puts back the crossover band annotation.
        var selection = FullSubPhaseAlignSelection.TryCreate(startHz, endHz);
        if (selection == null)
        {
            PushToast(Loc.T("FullSubAlign_Err_BandTooNarrow"));
            ClearFullSubAlignBandAnnotation();
            RefreshPhaseAlignCrossoverBandAnnotation();
            return;
        }

        _fullSubAlignSelection = selection;
        ClearFullSubAlignBandAnnotation();
        RemovePhaseAlignCrossoverBandAnnotation();
        // The highlight is redrawn from the selection's own LowHz and HighHz rather than the raw
        // drag ends, so it matches the band that is analysed.
        UpdateFullSubAlignBandAnnotation(selection.LowHz, selection.HighHz, showHint: false);
        RunFullSubPhaseAlignAnalysis(selection);
    }

    /// <summary>
    /// Restores the committed band's highlight without a hint if one exists; otherwise it just
    /// removes the drag highlight.
    /// </summary>
    public void CancelFullSubAlignBandDrag()
    {
        if (_fullSubAlignSelection == null)
        {
            ClearFullSubAlignBandAnnotation();
            return;
        }

        UpdateFullSubAlignBandAnnotation(
            _fullSubAlignSelection.LowHz,
            _fullSubAlignSelection.HighHz,
            showHint: false);
    }

    [RelayCommand]
    private void FullSubAlignSetFullReference(MeasurementSnapshotItemViewModel? item)
    {
        // When no item is passed, the selected snapshot is used; snapshots that are not noise-TF
        // snapshots are ignored.
        item ??= SelectedMeasurementSnapshot;
        if (item == null || !NoiseTfSnapshotFactory.IsNoiseTfSnapshot(item.Payload))
            return;

        // The role is cleared from every other snapshot first, so this command leaves at most one
        // snapshot marked as the Full reference.
        foreach (var snap in MeasurementSnapshots)
        {
            if (snap.Payload.DisplayRole == SnapshotDisplayRole.FullReference)
                snap.Payload.DisplayRole = SnapshotDisplayRole.None;
        }

        item.Payload.DisplayRole = SnapshotDisplayRole.FullReference;
        // The profile is filled in only when it is Unknown, so an explicitly set Sub or Full
        // profile is never overwritten.
        if (item.Payload.MeasurementProfile == SnapshotMeasurementProfile.Unknown)
            item.Payload.MeasurementProfile = SnapshotMeasurementProfile.Full;
        PushToast(Loc.T("FullSubAlign_Toast_FullSet", item.DisplayName));
    }

    [RelayCommand]
    private void FullSubAlignSetSubAdjust(MeasurementSnapshotItemViewModel? item)
    {
        // Mirrors FullSubAlignSetFullReference for the Sub role, with the same default-to-selected
        // and noise-TF rules.
        item ??= SelectedMeasurementSnapshot;
        if (item == null || !NoiseTfSnapshotFactory.IsNoiseTfSnapshot(item.Payload))
            return;

        foreach (var snap in MeasurementSnapshots)
        {
            if (snap.Payload.DisplayRole == SnapshotDisplayRole.SubAdjust)
                snap.Payload.DisplayRole = SnapshotDisplayRole.None;
        }

        item.Payload.DisplayRole = SnapshotDisplayRole.SubAdjust;
        if (item.Payload.MeasurementProfile == SnapshotMeasurementProfile.Unknown)
            item.Payload.MeasurementProfile = SnapshotMeasurementProfile.Sub;
        PushToast(Loc.T("FullSubAlign_Toast_SubSet", item.DisplayName));
    }

    [RelayCommand]
    private void FullSubAlignClearRole(MeasurementSnapshotItemViewModel? item)
    {
        // Unlike the set commands, clearing a role does not check that the snapshot is a noise-TF
        // snapshot.
        item ??= SelectedMeasurementSnapshot;
        if (item == null)
            return;
        item.Payload.DisplayRole = SnapshotDisplayRole.None;
    }

    [RelayCommand]
    private void FullSubAlignPreview()
    {
        // _fullSubAlignResult can hold a failed result, because the analysis stores it before
        // checking Success, so the pattern guards against that as well as against null.
        var result = _fullSubAlignResult;
        if (result is not { Success: true })
            return;

        // If the Sub snapshot has been removed since the analysis ran, nothing is previewed.
        var subItem = MeasurementSnapshots.FirstOrDefault(s => s.Id == result.SubSnapshotId);
        if (subItem == null)
            return;

        _phaseAlignPreview.ReferenceTraceId = PhaseAlignTraceId.Snapshot(result.FullSnapshotId);
        _phaseAlignPreview.AdjustedTraceId = PhaseAlignTraceId.Snapshot(result.SubSnapshotId);

        // Preview overlay only; the shift is shown on the Sub trace. The preview advances Sub's
        // captured phase by the advised delay on Full, less the arrival prior the two captures
        // already differ by. For example, RecommendedDelayMs −1.5 (1.50 ms on Full) with no prior
        // advances Sub by 1.50 ms, which keeps the same relative offset between the two traces.
        double previewMs = -result.RecommendedDelayMs - (result.ArrivalPriorMs ?? 0);
        _phaseAlignPreview.SetPreviewDelayMs(
            PhaseAlignTraceId.Snapshot(result.SubSnapshotId),
            previewMs);
        _phaseAlignPreview.PreviewInvertPolarity =
            result.Polarity == FullSubPolarityRecommendation.CheckInvert;

        // Snapshot overlays are reapplied before relabelling, so the Sub series carrying the
        // preview shift exists when its title is set.
        ReapplyAllMeasurementSnapshotOverlays();
        ApplyFullSubPreviewSeriesLabel(result.SubSnapshotId, previewMs,
            _phaseAlignPreview.PreviewInvertPolarity);
        RefreshPhaseAlignPreviewDisplay();
        PushToast(_phaseAlignPreview.PreviewInvertPolarity
            ? Loc.T("FullSubAlign_Toast_PreviewInvert", previewMs)
            : Loc.T("FullSubAlign_Toast_Preview", previewMs));
    }

    [RelayCommand]
    private void FullSubAlignToggleCompare()
    {
        FullSubAlignShowCompare = !FullSubAlignShowCompare;
        OnPropertyChanged(nameof(FullSubAlignCompareButtonText));
    }

    /// <summary>
    /// Renames the Sub phase series to show the preview delay and polarity, matching it by the
    /// snapshot tag with ordinal comparison.
    /// </summary>
    private void ApplyFullSubPreviewSeriesLabel(Guid subId, double previewMs, bool invert)
    {
        if (AnalysisPhasePlot == null)
            return;
        var subTag = MeasurementSnapshotOverlayHelper.SnapshotTag(subId, "phase");
        // Non-negative values get an explicit plus sign, so 1.5 becomes "+1.50", 0 becomes "+0.00"
        // and -0.25 becomes "-0.25".
        var ms = previewMs >= 0
            ? $"+{previewMs:0.00}"
            : $"{previewMs:0.00}";
        var label = invert
            ? Loc.T("FullSubAlign_PreviewSeriesLabelInvert", ms)
            : Loc.T("FullSubAlign_PreviewSeriesLabel", ms);
        foreach (var ls in AnalysisPhasePlot.Series.OfType<LineSeries>())
        {
            if (ls.Tag is string tag && tag.Equals(subTag, StringComparison.Ordinal))
            {
                ls.Title = label;
                // The tracker text repeats the label, then shows X as whole Hz and Y with one
                // decimal in degrees.
                ls.TrackerFormatString = label + "\n{X:0} Hz\n{Y:0.0}°";
            }
        }
        // InvalidatePlot(false) redraws the plot without asking it to refresh its data.
        AnalysisPhasePlot.InvalidatePlot(false);
    }

    [RelayCommand]
    private void FullSubAlignCopy()
    {
        var result = _fullSubAlignResult;
        if (result is not { Success: true })
            return;

        // The result's own practical advice line is preferred; the add-to-Full or add-to-Sub text
        // is built only when that line is blank.
        var advice = result.PracticalAdviceLine;
        if (string.IsNullOrWhiteSpace(advice))
        {
            advice = result.ApplyDelayToFullInstead
                ? Loc.T("FullSubAlign_Advice_AddToFull", result.ApplyDelayMs)
                : Loc.T("FullSubAlign_Advice_AddToSub", result.ApplyDelayMs);
        }

        // Any exception from clipboard access is caught and ignored, so a failed copy simply shows
        // no toast.
        try
        {
            Clipboard.SetText(advice);
            PushToast(Loc.T("FullSubAlign_Toast_Copied"));
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void FullSubAlignClearResult()
    {
        // Hides the overlay, disables preview and collapses the compare view, then resets the
        // phase-align preview only when it is active.
        _fullSubAlignResult = null;
        IsFullSubPhaseAlignOverlayVisible = false;
        FullSubAlignCanPreview = false;
        FullSubAlignShowCompare = false;
        FullSubAlignCompareText = "";
        OnPropertyChanged(nameof(FullSubAlignCompareButtonText));

        if (_phaseAlignPreview.IsActive)
            PhaseAlignResetPreview();
    }

    [RelayCommand]
    private void FullSubAlignClearBand()
    {
        // The selection is dropped before the result is cleared; the crossover band annotation the
        // drag had removed is then shown again.
        _fullSubAlignSelection = null;
        ClearFullSubAlignBandAnnotation();
        FullSubAlignClearResult();
        RefreshPhaseAlignCrossoverBandAnnotation();
    }

    private void RunFullSubPhaseAlignAnalysis(FullSubPhaseAlignSelection selection)
    {
        // When snapshot resolution fails, the specific missing-Full or missing-Sub key is shown,
        // with a generic fallback if no key was set.
        if (!TryResolveFullSubSnapshots(out var full, out var sub, out var errKey))
        {
            PushToast(Loc.T(errKey ?? "FullSubAlign_Err_InsufficientPhase"));
            IsFullSubPhaseAlignOverlayVisible = false;
            return;
        }

        var result = FullSubPhaseAlignService.Analyze(full, sub, selection);
        // The result is stored even on failure, which is why every consumer checks Success rather
        // than null.
        _fullSubAlignResult = result;

        if (!result.Success)
        {
            PushToast(Loc.T(result.ErrorKey ?? "FullSubAlign_Err_InsufficientPhase"));
            IsFullSubPhaseAlignOverlayVisible = false;
            return;
        }

        PublishFullSubAlignOverlay(result);
    }

    /// <summary>
    /// Resolution has two passes over visible noise-TF snapshots. Explicit display roles come
    /// first; the fallback pass fills only the still-missing side, using the first snapshot with a
    /// Full or Sub measurement profile.
    /// </summary>
    private bool TryResolveFullSubSnapshots(
        out MeasurementSnapshot? full,
        out MeasurementSnapshot? sub,
        out string? errKey)
    {
        full = null;
        sub = null;
        errKey = null;

        MeasurementSnapshot? explicitFull = null;
        MeasurementSnapshot? explicitSub = null;

        foreach (var item in MeasurementSnapshots)
        {
            if (!item.IsVisible || !NoiseTfSnapshotFactory.IsNoiseTfSnapshot(item.Payload))
                continue;
            // If several visible snapshots hold the same role, the last one in list order wins
            // this pass.
            if (item.Payload.DisplayRole == SnapshotDisplayRole.FullReference)
                explicitFull = item.Payload;
            else if (item.Payload.DisplayRole == SnapshotDisplayRole.SubAdjust)
                explicitSub = item.Payload;
        }

        if (explicitFull == null || explicitSub == null)
        {
            foreach (var item in MeasurementSnapshots)
            {
                if (!item.IsVisible || !NoiseTfSnapshotFactory.IsNoiseTfSnapshot(item.Payload))
                    continue;
                // The null checks make the first matching profile win, and they never replace a
                // snapshot already found by role.
                if (explicitFull == null
                    && item.Payload.MeasurementProfile == SnapshotMeasurementProfile.Full)
                    explicitFull = item.Payload;
                if (explicitSub == null
                    && item.Payload.MeasurementProfile == SnapshotMeasurementProfile.Sub)
                    explicitSub = item.Payload;
            }
        }

        // Missing Full is reported before missing Sub, so when both are absent the user sees the
        // Full error.
        if (explicitFull == null)
        {
            errKey = "FullSubAlign_Err_MissingFull";
            return false;
        }
        if (explicitSub == null)
        {
            errKey = "FullSubAlign_Err_MissingSub";
            return false;
        }

        full = explicitFull;
        sub = explicitSub;
        return true;
    }

    private void PublishFullSubAlignOverlay(FullSubPhaseAlignResult result)
    {
        // Any polarity value other than Keep or CheckInvert is labelled as uncertain.
        var polarityLabel = result.Polarity switch
        {
            FullSubPolarityRecommendation.Keep => Loc.T("FullSubAlign_Polarity_Keep"),
            FullSubPolarityRecommendation.CheckInvert => Loc.T("FullSubAlign_Polarity_Invert"),
            _ => Loc.T("FullSubAlign_Polarity_Uncertain")
        };

        var confidenceLabel = Loc.T(
            FullSubPhaseAlignConfidencePolicy.LocKeyForTier(result.ConfidenceTier));

        var adviceCore = result.ApplyDelayToFullInstead
            ? Loc.T("FullSubAlign_Advice_AddToFull", result.ApplyDelayMs)
            : Loc.T("FullSubAlign_Advice_AddToSub", result.ApplyDelayMs);

        // Here the default branch maps unlisted values to the Keep wording, while Uncertain has
        // its own text.
        var primaryAdvice = result.Polarity switch
        {
            FullSubPolarityRecommendation.CheckInvert =>
                Loc.T("FullSubAlign_Primary_Invert"),
            FullSubPolarityRecommendation.Uncertain =>
                Loc.T("FullSubAlign_Primary_Uncertain"),
            _ => Loc.T("FullSubAlign_Primary_Keep")
        };

        // With an invert recommendation, the delay advice is wrapped in after-inverting wording,
        // because the delay assumes the flip has been made.
        var practicalLine = result.Polarity == FullSubPolarityRecommendation.CheckInvert
            ? Loc.T("FullSubAlign_AfterInvertDelay", adviceCore)
            : adviceCore;

        var reason = string.IsNullOrWhiteSpace(result.ReasonKey)
            ? ""
            : Loc.T(result.ReasonKey!);

        FullSubAlignTitleText = Loc.T("FullSubAlign_Title");
        // The body is joined with newlines; the empty strings become blank lines between the
        // range, recommendation and statistics blocks.
        FullSubAlignBodyText = string.Join("\n",
            Loc.T("FullSubAlign_RangeLine", result.LowHz, result.HighHz),
            "",
            Loc.T("FullSubAlign_RecommendHeader"),
            primaryAdvice,
            practicalLine,
            "",
            Loc.T("FullSubAlign_DiffLine",
                result.MeanAbsDiffBeforeDeg,
                result.MeanAbsDiffAfterDeg),
            Loc.T("FullSubAlign_ConfidenceLine", result.ConfidencePercent, confidenceLabel));

        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(reason))
            details.Add(reason);
        // A very large delay warning replaces the plain large delay warning, and the plain one is
        // shown only when polarity is Keep.
        if (result.VeryLargeDelayWarning)
            details.Add(Loc.T("FullSubAlign_Warn_VeryLargeDelay"));
        else if (result.LargeDelayWarning
                 && result.Polarity == FullSubPolarityRecommendation.Keep)
            details.Add(Loc.T("FullSubAlign_Warn_LargeDelay"));
        if (result.HasCycleAmbiguity)
            details.Add(Loc.T("FullSubAlign_AmbiguousCycles"));
        if (result.DiffersFromDelayPrior)
            details.Add(Loc.T("FullSubAlign_PriorMismatch"));
        // The verify hint is always added, so the details text is never empty.
        details.Add(Loc.T("FullSubAlign_VerifyHint"));
        if (result.Polarity is FullSubPolarityRecommendation.CheckInvert
            or FullSubPolarityRecommendation.Uncertain)
        {
            details.Add(Loc.T("FullSubAlign_VerifyPolarityHint"));
        }

        FullSubAlignAdviceText = adviceCore;
        FullSubAlignVerifyText = string.Join("\n", details);
        FullSubAlignCompareText = BuildFullSubCompareText(result, polarityLabel);
        // Preview is enabled only here, after a successful publish; FullSubAlignClearResult turns
        // it off again.
        FullSubAlignCanPreview = true;
        IsFullSubPhaseAlignOverlayVisible = true;
        OnPropertyChanged(nameof(FullSubAlignPreviewButtonText));
        OnPropertyChanged(nameof(FullSubAlignCopyButtonText));
        OnPropertyChanged(nameof(FullSubAlignClearButtonText));
        OnPropertyChanged(nameof(FullSubAlignCompareButtonText));
    }

    /// <summary>
    /// Builds the compare panel text: a header, the polarity line, optional normal and inverted
    /// candidate lines, the arrival prior, alternates, and a closing 180° note.
    /// </summary>
    private static string BuildFullSubCompareText(FullSubPhaseAlignResult result, string polarityLabel)
    {
        var lines = new List<string>
        {
            Loc.T("FullSubAlign_CompareHeader"),
            Loc.T("FullSubAlign_PolarityLine", polarityLabel)
        };

        if (result.NormalCandidate is { } normal)
        {
            lines.Add(Loc.T("FullSubAlign_CompareNormal",
                normal.DelayMs, normal.MeanAbsDiffDeg, normal.PracticalCost));
        }

        if (result.InvertCandidate is { } invert)
        {
            lines.Add(Loc.T("FullSubAlign_CompareInvert",
                invert.DelayMs, invert.MeanAbsDiffDeg, invert.PracticalCost));
        }

        if (result.ArrivalPriorMs is { } prior)
            lines.Add(Loc.T("FullSubAlign_ComparePrior", prior));

        // Alternates are listed only when there are more than two top candidates, and only the
        // first three are shown.
        if (result.TopCandidates.Count > 2)
        {
            lines.Add(Loc.T("FullSubAlign_CompareAlternates"));
            foreach (var alt in result.TopCandidates.Take(3))
            {
                var pol = alt.InvertPolarity ? "INV" : "N";
                // The +0.00;-0.00 format always shows a sign, so -1.234 ms prints as "-1.23" and
                // 0.5 as "+0.50". Degrees are rounded to whole numbers and cost has three
                // decimals.
                lines.Add($"  {pol} · {alt.DelayMs:+0.00;-0.00} ms · {alt.MeanAbsDiffDeg:0}° · cost {alt.PracticalCost:0.000}");
            }
        }

        lines.Add(Loc.T("FullSubAlign_PolarityNote180"));
        return string.Join("\n", lines);
    }
}
