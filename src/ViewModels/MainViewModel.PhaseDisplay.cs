/*
 * Builds and refreshes the sweep phase chart of the analysis view. TryCreatePhaseDisplayBuildInput
 * gathers the last sweep's phase, display frequencies, operator delay, display mode, smoothing and
 * region into a builder input. ApplyTfPhaseBuildResult stores the builder's output in the
 * _lastSweepPhase* cache and the diagnostic lines, and BuildAnalysisPhaseChartPresentation turns
 * that cache into plotted degrees and axis limits. Toolbar changes go through a keyed, debounced
 * queue: a new CancellationTokenSource and an incremented generation supersede any earlier
 * refresh. The builder runs on the thread pool, and results are applied on the dispatcher only
 * while their generation is still current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Raises change notifications for every layout-related property so bindings re-read row
    /// visibility and heights, then reapplies the chart seam; the IR chart is rebuilt only when its
    /// row is shown.
    /// </summary>
    internal void RefreshAnalysisChartLayout()
    {
        OnPropertyChanged(nameof(IsAnalysisPhaseChartRowVisible));
        OnPropertyChanged(nameof(IsAnalysisMagnitudeChartRowVisible));
        OnPropertyChanged(nameof(IsAnalysisIrChartRowVisible));
        OnPropertyChanged(nameof(ShowPolarityTechnicalDiagnostics));
        OnPropertyChanged(nameof(ShowChartSweepPolarityMiniCard));
        OnPropertyChanged(nameof(AnalysisTopChartRowHeight));
        OnPropertyChanged(nameof(ShowSweepChartViewSelector));
        OnPropertyChanged(nameof(ShowRtaBandScreenshotLabelOnPlot));
        OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
        OnPropertyChanged(nameof(AnalysisPhaseChartRowHeight));
        OnPropertyChanged(nameof(AnalysisMagnitudeChartRowHeight));
        OnPropertyChanged(nameof(AnalysisIrChartRowHeight));
        OnPropertyChanged(nameof(AnalysisChartCursorSeamRowHeight));
        OnPropertyChanged(nameof(ShowAnalysisChartCursorSeamReadoutRow));
        OnPropertyChanged(nameof(ShowIrChartZoomButtons));
        RefreshStackedAnalysisChartSeam();
        if (IsAnalysisIrChartRowVisible)
        {
            RefreshAnalysisIrChartFromLastSweep();
        }
    }

    /// <summary>Magnitude/IR plot padding + left gutter destaco com forma de onda fase visível.</summary>
    internal void RefreshStackedAnalysisChartSeam()
    {
        // A false result from the factory skips the redraw; on true both plots are redrawn with
        // InvalidatePlot(false), which repaints without re-reading series data.
        if (!AnalysisPlotFactory.ApplyStackedAnalysisChartSeam(
                AnalysisPhasePlot,
                AnalysisPlot,
                IsAnalysisPhaseChartRowVisible))
        {
            return;
        }

        AnalysisPhasePlot?.InvalidatePlot(false);
        AnalysisPlot?.InvalidatePlot(false);
    }

    /// <summary>
    /// Noise TF operator mode always shows phase. Otherwise phase is shown when the last sweep used
    /// the external or acoustic TF path or produced a non-empty phase array; with no result, the
    /// null comparison yields false and "Magnitude only" is chosen.
    /// </summary>
    private void ApplyDefaultSweepMagnitudePhaseDisplayMode()
    {
        if (IsNoiseTfOperatorMode())
        {
            SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
            return;
        }

        var hasPhase = _lastSweepUsedExternalTfPath
                       || _lastSweepUsedAcousticTfPath
                       || _lastSweepMeasurementResult?.PhaseRadians?.Length > 0;
        SelectedSweepMagnitudePhaseDisplayMode = hasPhase
            ? "Magnitude + Phase"
            : "Magnitude only";
    }

    private double ResolveSweepDisplaySmoothingHalfWidthOct()
        => OctaveSmoothingHelper.ResolveHalfWidthOct(SelectedSweepDisplaySmoothing);

    /// <summary>
    /// A TF diagnostic that is null, empty or whitespace falls back to the delay-compensation
    /// diagnostic.
    /// </summary>
    internal string? PhaseDelayCompensationStatusLine =>
        string.IsNullOrWhiteSpace(TfPhaseDisplayDiagnosticLine)
            ? _phaseDelayCompensationDiagnostic
            : TfPhaseDisplayDiagnosticLine;

    /// <summary>
    /// Returns false with a null input when there is no sweep result, its phase array is empty,
    /// phase and raw frequency lengths differ, or the display frequency grid is missing or empty.
    /// The display grid (_lastMeasuredFreq) is passed separately from the raw frequencies of the
    /// result.
    /// </summary>
    internal bool TryCreatePhaseDisplayBuildInput(
        out TransferFunctionPhaseDisplayBuilder.BuildInput? input)
    {
        input = null;
        var result = _lastSweepMeasurementResult;
        var freqs  = _lastMeasuredFreq;
        if (result is null || result.PhaseRadians.Length == 0
            || result.PhaseRadians.Length != result.FrequenciesHz.Length
            || freqs is null || freqs.Length == 0)
            return false;

        // The phase source label follows which TF path the last sweep took.
        var phaseSource = PhaseDisplayHelper.ResolvePhaseSource(
            _lastSweepUsedExternalTfPath, _lastSweepUsedAcousticTfPath);

        var operatorDelayMs = ResolveOperatorCurrentDelaySettingMs(result);
        var displayMode     = ResolveTfPhaseDisplayMode();
        // Locking needs a delay-compensating mode (Delay-Comp or Zero-Ref) and a finite delay;
        // a NaN or infinite operator delay leaves it false.
        var sweepLooksLockedToActiveD =
            displayMode is TfPhaseDisplayMode.DelayCompensated or TfPhaseDisplayMode.ZeroReference
            && double.IsFinite(operatorDelayMs);

        var smoothingHalfWidthOct = OctaveSmoothingHelper.ResolveHalfWidthOct(
            SelectedSweepDisplaySmoothing);
        // An invalid region is passed as null, so the builder never sees unusable bounds.
        var regionBounds =
            _phaseRegionBounds is not null && _phaseRegionBounds.IsValid
                ? _phaseRegionBounds
                : null;
        // The band restriction is on when the operator enabled it, or when a valid region lies
        // wholly in the low range. Example: 40–120 Hz gives HighHz 120 ≤ 140 and LowHz 40 ≤ 90, so
        // it is restricted; 60–200 Hz fails the 140 Hz test and is restricted only by the toggle.
        var restrictToBand =
            _restrictSweepPhaseToSubBand
            || (regionBounds is not null
                && regionBounds.IsValid
                && regionBounds.HighHz <= 140
                && regionBounds.LowHz <= 90);
        // Polarity falls back to Unknown when no polarity report exists.
        input = new TransferFunctionPhaseDisplayBuilder.BuildInput(
            DisplayFrequenciesHz: freqs,
            RawPhaseRadians: result.PhaseRadians,
            RawFrequenciesHz: result.FrequenciesHz,
            MagnitudeDb: result.MagnitudeDb,
            CurrentDelaySettingMs: operatorDelayMs,
            IsDelayInserted: sweepLooksLockedToActiveD,
            DisplayMode: displayMode,
            SmoothingHalfWidthOct: smoothingHalfWidthOct,
            SelectedRegion: regionBounds,
            PhaseSource: phaseSource,
            PhaseConvention: PhaseDisplayConvention,
            MeasuredPolarity: _lastMeasuredPolarityReport?.Kind
                              ?? MeasuredPolarityKind.Unknown,
            MagnitudeCoherenceGamma2: result.MagnitudeCoherenceGamma2,
            RestrictPhaseDisplayToSubBand: restrictToBand);
        return true;
    }

    /// <summary>
    /// A result without phase clears the whole cache instead of keeping stale arrays from an
    /// earlier build.
    /// </summary>
    internal void ApplyTfPhaseBuildResult(TransferFunctionPhaseDisplayBuilder.BuildResult tfBuilt)
    {
        if (!tfBuilt.PhaseAvailable)
        {
            ClearSweepPhaseDisplayCache();
            return;
        }

        _lastSweepPhaseUsesTfPipeline = true;
        _lastSweepPhaseDisplayMeta = new PhaseDisplayHelper.BuildResult(
            tfBuilt.ChartPhaseDegrees,
            true,
            tfBuilt.PhaseSource,
            tfBuilt.DelayCompensationApplied,
            tfBuilt.DelayMsUsed,
            tfBuilt.AxisTitle,
            tfBuilt.DelayCompensationApplied);
        _lastSweepPhaseChartAxisTitle = tfBuilt.AxisTitle;
        _lastSweepPhaseZeroAnchorApplied = tfBuilt.ZeroAnchorApplied;
        // The arrays are cloned so the polarity preview step below edits the cached copy rather
        // than the builder's own arrays.
        _lastSweepPhaseFreq = (double[])tfBuilt.ChartFrequenciesHz.Clone();
        _lastSweepPhaseDegrees = (double[])tfBuilt.ChartPhaseDegrees.Clone();
        ApplyPhasePreviewPolarityToDegrees(_lastSweepPhaseDegrees);
        TfPhaseDisplayDiagnosticLine = tfBuilt.DiagnosticLine;
        _phaseDelayCompensationDiagnostic = tfBuilt.DiagnosticLine;
        SweepPhaseDisplayLabel = tfBuilt.AxisTitle;
        // The fine residual overlay is drawn only when fine phase is active and enabled in its
        // view state; otherwise it is cleared so no overlay from an earlier build remains.
        if (IsFinePhaseActive && _finePhaseViewState.IsFineEnabled)
            RefreshTfFineResidualOverlay();
        else
            ClearTfFineResidualOverlay();

        // Notifies the diagnostic, availability and status bindings that depend on the fields just
        // set.
        OnPropertyChanged(nameof(TfPhaseDisplayDiagnosticLine));
        OnPropertyChanged(nameof(ShowTfPhaseDisplayDiagnosticLine));
        OnPropertyChanged(nameof(IsSweepPhaseDisplayAvailable));
        OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
        OnPropertyChanged(nameof(PhaseDelayCompensationStatusLine));
    }

    /// <summary>
    /// Synchronous rebuild on the calling thread; a missing input clears the cache, the same as an
    /// unavailable result.
    /// </summary>
    private void RebuildLastSweepPhaseDisplaySeries()
    {
        if (!TryCreatePhaseDisplayBuildInput(out var input))
        {
            ClearSweepPhaseDisplayCache();
            return;
        }

        ApplyTfPhaseBuildResult(TransferFunctionPhaseDisplayBuilder.Build(input!));
    }

    /// <summary>
    /// The point count is the cached chart frequency count, 0 after a clear. The delay comes from
    /// the cached metadata, then from the measured total delay, then 0.
    /// </summary>
    internal string? BuildPhaseDisplayReportSection()
    {
        var meta = _lastSweepPhaseDisplayMeta;
        int filteredResultShown = _lastSweepPhaseFreq?.Length ?? 0;

        return PhaseDisplayHelper.FormatPhaseReportSection(
            phaseAvailable: meta?.PhaseAvailable == true,
            phaseSource: meta?.PhaseSource ?? "—",
            delayCompensationOn: meta?.DelayCompensationApplied == true,
            delayMsUsed: meta?.DelayMsUsed ?? (_lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? 0.0),
            displayPointCount: filteredResultShown,
            delayTrusted: meta?.DelayTrusted == true,
            displayMode: "separate chart");
    }

    /// <summary>Diagnostic from last phase chart degree build (Fine Phase, display normalization).</summary>
    internal string? PhaseChartDisplayDiagnostic => _phaseChartDisplayDiagnostic;

    /// <summary>
    /// Resets the chart diagnostic on every call, then picks the first matching case. TF pipeline
    /// without Auto FIR preview: raw ±180°, or a −180°-centered view for negative polarity. Auto
    /// FIR preview: raw ±180°. Local unwrap candidate: data-driven axis. Otherwise the series is
    /// normalized to a fixed ±180° axis.
    /// </summary>
    internal (double[] Degrees, double AxisMin, double AxisMax) BuildAnalysisPhaseChartPresentation(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> internalPhaseDegrees)
    {
        _phaseChartDisplayDiagnostic = null;

        if (_lastSweepPhaseUsesTfPipeline && !AutoFirPreviewActive)
        {
            if (_lastMeasuredPolarityReport?.Kind == MeasuredPolarityKind.Negative)
            {
                // Negative measured polarity is continuized on the −180° rail, and the viewport is
                // built from −180 and 360, so an inverted trace is not split at the wrap edge.
                var continuousNeg180 =
                    PhaseDisplayPolarityNormalizer.ContinuizeOnNegative180Rail(internalPhaseDegrees);
                var centered = NoiseTfPhasePolarityDisplay.BuildCenteredViewport(-180, 360);
                _phaseChartDisplayDiagnostic =
                    "Phase View Auto: centered on −180° (Inverted)";
                return (continuousNeg180, centered.MinimumDeg, centered.MaximumDeg);
            }

            return (internalPhaseDegrees.ToArray(), -180, 180);
        }

        if (AutoFirPreviewActive)
        {
            const double phaseMin = -180;
            const double phaseMax = 180;
            return (internalPhaseDegrees.ToArray(), phaseMin, phaseMax);
        }

        // The data-driven axis is used only when unwrap is on, fine phase is off, delay
        // compensation is not applied to the chart, and the input is neither detected as already
        // unwrapped (720 passed as the limit) nor showing a runaway range.
        var localCandidate = PhaseUnwrapEnabled
                             && !IsFinePhaseActive
                             && !ShouldApplyDelayCompensationToPhaseChart()
                             && !PhaseDisplayNormalizer.DetectsUnwrappedDisplayInput(internalPhaseDegrees, 720)
                             && !PhaseDisplayNormalizer.DetectsRunawayAxisRange(internalPhaseDegrees);

        if (localCandidate)
        {
            // The axis range is resolved from the data in the 500–16 000 Hz band, with 540 passed
            // as the range limit.
            var (phaseMin, phaseMax) = PhaseDisplayHelper.ResolvePhaseAxisRange(
                internalPhaseDegrees,
                true,
                frequenciesHz,
                500,
                16_000,
                540);
            return (internalPhaseDegrees.ToArray(), phaseMin, phaseMax);
        }

        // && binds tighter than ||, so this reads as (fine phase active and its display zero
        // anchor applied) or the last TF build applied a zero anchor.
        var maintainFineAnchor =
            IsFinePhaseActive && _finePhaseViewState.DisplayZeroAnchorApplied
            || _lastSweepPhaseZeroAnchorApplied;

        // Zero-reference normalization is chosen when an anchor must be kept, delay compensation
        // applies to the chart, or fine phase is active; every other case is plain wrapped
        // display.
        var normalizationMode = maintainFineAnchor
                              || ShouldApplyDelayCompensationToPhaseChart()
                              || IsFinePhaseActive
            ? PhaseDisplayNormalizer.PhaseDisplayMode.ZeroReference
            : PhaseDisplayNormalizer.PhaseDisplayMode.Wrapped;

        var anchorBand = ResolvePhaseChartAnchorBand();

        var normalized = PhaseDisplayNormalizer.NormalizeForChart(
            frequenciesHz,
            internalPhaseDegrees,
            normalizationMode,
            anchorBand,
            maintainFineAnchor);

        // The diagnostic is set only when the normalizer actually changed the series, so an
        // unchanged series leaves it null after the reset above.
        if (normalized.NormalizationApplied)
            _phaseChartDisplayDiagnostic = normalized.DiagnosticMessage;

        // One wrapped scale for every sweep — never switch to ±1000+ continuous axis on
        // FIR zero-phase or broadband grouping artifacts.
        return (normalized.ChartDegrees, -180, 180);
    }

    /// <summary>
    /// Always returns a band. The fine phase band comes first, then a valid operator region, then a
    /// default of 500–8000 Hz.
    /// </summary>
    private (double low, double high)? ResolvePhaseChartAnchorBand()
    {
        if (IsFinePhaseActive)
            return (_finePhaseViewState.FineBandLowHz, _finePhaseViewState.FineBandHighHz);
        if (_phaseRegionBounds is { IsValid: true } region)
            return (region.LowHz, region.HighHz);
        return (500, 8000);
    }

    /// <summary>
    /// The null-forgiving operators make a filled phase cache a precondition; call this only after
    /// ApplyTfPhaseBuildResult has stored both arrays.
    /// </summary>
    private (double AxisMin, double AxisMax, double[] Degrees) BuildAnalysisPhaseChartSeriesForPlot()
    {
        var (chartDeg, axisMin, axisMax) = BuildAnalysisPhaseChartPresentation(
            _lastSweepPhaseFreq!,
            _lastSweepPhaseDegrees!);
        return (axisMin, axisMax, chartDeg);
    }

    /// <summary>
    /// Discontinuity breaking for wrapped ±180° phase when smoothing is active.
    /// </summary>
    private (IReadOnlyList<double> FrequenciesHz, IReadOnlyList<double> PhaseDegrees)
        ComposeSweepPhasePlotSeries(
            IReadOnlyList<double> frequenciesHz,
            IReadOnlyList<double> phaseDegrees)
    {
        // The input is returned unchanged when it is empty, the lengths differ, smoothing is off
        // (half-width ≤ 0 octave) or measured polarity is negative.
        if (frequenciesHz.Count == 0
            || phaseDegrees.Count != frequenciesHz.Count
            || ResolveSweepDisplaySmoothingHalfWidthOct() <= 0
            || _lastMeasuredPolarityReport?.Kind == MeasuredPolarityKind.Negative)
        {
            return (frequenciesHz, phaseDegrees);
        }

        // The wrap boundaries are expanded at ±180° so a smoothed trace crossing the wrap is
        // broken rather than drawn as a vertical jump across the chart.
        PhaseWrapDiscontinuityBreaker.ExpandWrapBoundaries(
            frequenciesHz,
            phaseDegrees,
            out var expandedF,
            out var expandedP,
            180);

        // The expanded arrays are used only when they are non-empty and of equal length; otherwise
        // the original series is kept.
        if (expandedF.Length > 0 && expandedF.Length == expandedP.Length)
            return (expandedF, expandedP);

        return (frequenciesHz, phaseDegrees);
    }

    /// <summary>
    /// The noise-style trace is tied to whether the cached phase came from the TF pipeline.
    /// </summary>
    private bool ShouldUseNoiseStyleSweepPhaseTrace()
        => _lastSweepPhaseUsesTfPipeline;

    /// <summary>
    /// Resets every cached phase field and flag, notifies the dependent bindings, and blanks the
    /// phase chart with null series on a ±180° axis.
    /// </summary>
    internal void ClearSweepPhaseDisplayCache()
    {
        _lastSweepPhaseFreq = null;
        _lastSweepPhaseDegrees = null;
        _lastSweepPhaseDisplayMeta = null;
        _lastSweepPhaseChartAxisTitle = string.Empty;
        _lastSweepPhaseZeroAnchorApplied = false;
        _lastSweepPhaseUsesTfPipeline = false;
        _phaseDelayCompensationDiagnostic = null;
        TfPhaseDisplayDiagnosticLine = string.Empty;
        ClearTfFineResidualOverlay();
        SweepPhaseDisplayLabel = string.Empty;
        OnPropertyChanged(nameof(TfPhaseDisplayDiagnosticLine));
        OnPropertyChanged(nameof(ShowTfPhaseDisplayDiagnosticLine));
        OnPropertyChanged(nameof(IsSweepPhaseDisplayAvailable));
        OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
        if (AnalysisPhasePlot is not null)
        {
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                null,
                null,
                false,
                null,
                -180,
                180,
                null,
                false,
                false,
                false,
                false,
                1,
                null);
        }
    }

    /// <summary>
    /// Nothing is queued during initialization, session restore, operator delay insertion or while
    /// display preference changes are suppressed.
    /// </summary>
    private void QueuePhaseDisplayToolbarRefresh(string reason, PhaseDisplayToolbarRefreshKind kind)
    {
        if (_mainViewModelInitializing || _restoringSession || _operatorDelayInsertInProgress)
            return;
        if (_suppressSweepDisplayPreferenceChanges)
            return;

        // The key combines the refresh kind with every toolbar setting; a key equal to the last
        // applied one means nothing changed and the refresh is skipped.
        var key = BuildPhaseDisplayToolbarRefreshKey(kind);
        if (string.Equals(key, _lastAppliedPhaseDisplayRefreshKey, StringComparison.Ordinal))
        {
            ZenveTecDiag.Log($"[PhaseDisplay] Refresh skipped (unchanged): {reason} key={key}");
            return;
        }

        // The previous refresh is cancelled before a new source replaces it; its captured token
        // still reports cancellation after Dispose.
        _phaseDisplayChartRefreshCts?.Cancel();
        _phaseDisplayChartRefreshCts?.Dispose();
        _phaseDisplayChartRefreshCts = new CancellationTokenSource();
        var token = _phaseDisplayChartRefreshCts.Token;
        // The generation lets checks on the dispatcher drop any refresh that a newer one has
        // superseded, even when the token check races.
        var generation = Interlocked.Increment(ref _phaseDisplayChartRefreshGeneration);

        ZenveTecDiag.Log($"[PhaseDisplay] {reason} — refresh queued key={key} gen={generation}");
        // Fire-and-forget; RunPhaseDisplayToolbarRefreshAsync logs its own failures.
        _ = RunPhaseDisplayToolbarRefreshAsync(reason, key, kind, generation, token);
    }

    /// <summary>
    /// Invariant culture keeps the key text stable across locales, so a stored key compares equal
    /// only when the settings truly match.
    /// </summary>
    private string BuildPhaseDisplayToolbarRefreshKey(PhaseDisplayToolbarRefreshKind kind)
    {
        var phaseMode = SelectedSweepMagnitudePhaseDisplayMode;
        var tfMode = SelectedTfPhaseDisplayMode;
        var smoothing = SelectedSweepDisplaySmoothing;
        var unwrap = PhaseUnwrapEnabled;
        var regionPart = FormatPhaseRegionBoundsRefreshKeySuffix();
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{kind}|{phaseMode}|{tfMode}|{smoothing}|{unwrap}|{regionPart}");
    }

    /// <summary>
    /// "none" stands for no valid region. Otherwise the bounds appear with up to three decimals,
    /// e.g. 40–120.5 Hz becomes "40-120.5".
    /// </summary>
    private string FormatPhaseRegionBoundsRefreshKeySuffix()
    {
        if (_phaseRegionBounds is not { IsValid: true } region)
            return "none";
        return $"{region.LowHz:0.###}-{region.HighHz:0.###}";
    }

    /// <summary>After user changes the sweep phase sub-band region — shared TF debounce + async rebuild.</summary>
    internal void QueuePhaseRegionPhaseDisplayRefresh()
        => QueuePhaseDisplayToolbarRefresh("phase region changed", PhaseDisplayToolbarRefreshKind.PhaseRegionChanged);

    /// <summary>
    /// Waits for the debounce; a cancel during the wait lands in the OperationCanceledException
    /// handler.
    /// </summary>
    private async Task RunPhaseDisplayToolbarRefreshAsync(
        string reason,
        string key,
        PhaseDisplayToolbarRefreshKind kind,
        int generation,
        CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        // The short 150 ms debounce applies while preferences are suppressed or the deep
        // measurement display is not ready; otherwise PhaseDisplayChartRefreshDebounceMs is used.
        var debounceMs = _suppressSweepDisplayPreferenceChanges || !IsDeepMeasurementDisplayReady ? 150 : PhaseDisplayChartRefreshDebounceMs;
        try
        {
            await Task.Delay(debounceMs, token).ConfigureAwait(false);

            TransferFunctionPhaseDisplayBuilder.BuildInput? capturedInput = null;
            TransferFunctionPhaseDisplayBuilder.BuildResult? tfBuilt = null;

            // Only TF mode, smoothing and region changes need a new builder result; the other
            // kinds reuse cached data.
            if (kind is PhaseDisplayToolbarRefreshKind.TfPhaseModeChanged
                or PhaseDisplayToolbarRefreshKind.SmoothingChanged
                or PhaseDisplayToolbarRefreshKind.PhaseRegionChanged)
            {
                // The input is captured on the UI thread because it reads view-model state; it
                // stays null when the refresh is stale or no input can be made.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested || generation != _phaseDisplayChartRefreshGeneration)
                        return;
                    if (TryCreatePhaseDisplayBuildInput(out var input))
                        capturedInput = input;
                }, DispatcherPriority.DataBind);

                if (capturedInput is not null)
                {
                    var buildInput = capturedInput;
                    // The build runs on the thread pool; a cancel raises
                    // OperationCanceledException here instead of applying an old result.
                    tfBuilt = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        return TransferFunctionPhaseDisplayBuilder.Build(buildInput);
                    }, token).ConfigureAwait(false);
                }
            }

            // The result is applied at Background priority, after the DataBind work queued above;
            // tfBuilt stays null for kinds that need no build.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ApplyPhaseDisplayToolbarRefreshOnUiThread(
                    kind,
                    tfBuilt,
                    reason,
                    key,
                    generation,
                    token,
                    sw);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the delay, the build or the token check ends quietly with a log
            // line.
            ZenveTecDiag.Log($"[PhaseDisplay] Previous refresh cancelled: {reason}");
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, so a failed refresh never reaches the
            // fire-and-forget caller.
            ZenveTecDiag.Log($"[PhaseDisplay] Refresh warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the UI thread. A cancelled or superseded generation is dropped before any state
    /// changes.
    /// </summary>
    private void ApplyPhaseDisplayToolbarRefreshOnUiThread(
        PhaseDisplayToolbarRefreshKind kind,
        TransferFunctionPhaseDisplayBuilder.BuildResult? tfBuilt,
        string reason,
        string key,
        int generation,
        CancellationToken token,
        Stopwatch sw)
    {
        if (token.IsCancellationRequested || generation != _phaseDisplayChartRefreshGeneration)
        {
            ZenveTecDiag.Log($"[PhaseDisplay] Previous refresh cancelled before apply (gen={generation})");
            return;
        }

        try
        {
            switch (kind)
            {
                case PhaseDisplayToolbarRefreshKind.SmoothingChanged:
                    // Applies the new phase, if built, and reapplies the magnitude display mode
                    // without rescaling the dB axis.
                    if (tfBuilt is not null)
                        ApplyTfPhaseBuildResult(tfBuilt);
                    ApplySweepMagnitudeDisplayModeToChart(adjustDbAxis: false);
                    break;

                case PhaseDisplayToolbarRefreshKind.TfPhaseModeChanged:
                    // With no builder result, a separate async rebuild is queued; it does nothing
                    // when no sweep result or input exists.
                    if (tfBuilt is not null)
                        ApplyTfPhaseBuildResult(tfBuilt);
                    else
                        QueueAsyncPhaseRebuildFromToolbar(reason);
                    OnPropertyChanged(nameof(ShowTfPhaseDisplayDiagnosticLine));
                    break;

                case PhaseDisplayToolbarRefreshKind.PhaseRegionChanged:
                    if (tfBuilt is not null)
                        ApplyTfPhaseBuildResult(tfBuilt);
                    else
                        QueueAsyncPhaseRebuildFromToolbar(reason);
                    // A region change also refreshes the sweep phase display after the TF state is
                    // updated.
                    RefreshSweepPhaseDisplay();
                    OnPropertyChanged(nameof(ShowTfPhaseDisplayDiagnosticLine));
                    break;

                // A view mode change needs no rebuild: the layout is refreshed, the cached phase
                // chart redrawn and overlays requeued.
                case PhaseDisplayToolbarRefreshKind.ViewModeChanged:
                    RefreshAnalysisChartLayout();
                    TryApplyCachedPhaseChartThin();
                    AnalysisPhasePlot?.InvalidatePlot(false);
                    QueueMeasurementChartOverlaysRefresh(reason);
                    break;

                // The unwrap change only redraws the cached chart; the presentation step applies
                // the unwrap setting.
                case PhaseDisplayToolbarRefreshKind.UnwrapChanged:
                    QueueAsyncPhaseChartRefreshFromToolbar(reason);
                    break;
            }

            // The key is recorded only after the switch completes without an exception, so a
            // failed refresh is not skipped as unchanged next time.
            _lastAppliedPhaseDisplayRefreshKey = key;
            ZenveTecDiag.Log($"[PhaseDisplay] Refresh completed in {sw.ElapsedMilliseconds} ms: {reason}");
        }
        catch (Exception ex)
        {
            ZenveTecDiag.Log($"[PhaseDisplay] Refresh warning: {ex.Message}");
        }
    }

    /// <summary>
    /// An empty key matches no built key, so the next queued refresh runs even with unchanged
    /// settings.
    /// </summary>
    internal void InvalidatePhaseDisplayToolbarRefreshCache()
    {
        _lastAppliedPhaseDisplayRefreshKey = string.Empty;
    }

    /// <summary>
    /// Does nothing without a sweep result. ConfigureAwait(true) resumes on the dispatcher, so
    /// ApplyTfPhaseBuildResult runs on the UI thread after the pool build.
    /// </summary>
    private void QueueAsyncPhaseRebuildFromToolbar(string reason)
    {
        if (_lastSweepMeasurementResult is null)
            return;

        ZenveTecDiag.Log($"[PhaseDisplay] async TF rebuild queued: {reason}");
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            if (!TryCreatePhaseDisplayBuildInput(out var input))
                return;

            var tfBuilt = await Task.Run(() =>
                TransferFunctionPhaseDisplayBuilder.Build(input!)).ConfigureAwait(true);
            ApplyTfPhaseBuildResult(tfBuilt);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Redraws the phase chart from cached data at Background priority without rebuilding the TF
    /// result.
    /// </summary>
    private void QueueAsyncPhaseChartRefreshFromToolbar(string reason)
    {
        ZenveTecDiag.Log($"[PhaseDisplay] async phase chart refresh queued: {reason}");
        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            TryApplyCachedPhaseChartThin();
            AnalysisPhasePlot?.InvalidatePlot(false);
        }, DispatcherPriority.Background);
    }

    /// <summary>Smoothing tem peso próprio no Phase — nunca auto-sincronizado com Magnitude/IR.</summary>
    private void QueueSweepPhaseOnlySmoothingRefresh(string reason)
    {
        // Uses the same guards as the toolbar queue.
        if (_mainViewModelInitializing || _restoringSession || _operatorDelayInsertInProgress)
            return;
        if (_suppressSweepDisplayPreferenceChanges)
            return;

        // No comparison against the last applied key: this path always queues. It shares the
        // CancellationTokenSource and generation counter with the toolbar queue, so either path
        // supersedes a pending refresh from the other.
        var key = BuildPhaseDisplayToolbarRefreshKey(PhaseDisplayToolbarRefreshKind.SmoothingChanged);
        _phaseDisplayChartRefreshCts?.Cancel();
        _phaseDisplayChartRefreshCts?.Dispose();
        _phaseDisplayChartRefreshCts = new CancellationTokenSource();
        var token = _phaseDisplayChartRefreshCts.Token;
        var generation = Interlocked.Increment(ref _phaseDisplayChartRefreshGeneration);

        ZenveTecDiag.Log($"[PhaseDisplay] {reason} — phase-only async gen={generation} key={key}");
        _ = RunSweepPhaseOnlySmoothingRefreshAsync(reason, key, generation, token);
    }
}
