/*
 * Drives a two-stage plot update after a sweep measurement. A fast pass paints magnitude and a
 * phase preview at once; then a cancellable deep pass builds the transfer-function phase off the
 * UI thread and applies it on the dispatcher. The shared _measurementDisplaySeq counter marks the
 * current measurement, and each deferred step compares its captured seq with it and drops stale
 * work. _fastMagnitudePlotApplied carries the fast-pass outcome into the deep pass so the
 * magnitude stays visible. The file also holds the precision-sweep level indicator and a
 * reference-path diagnostic that logs its checks and raises a once-per-session warning.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Models.Diagnostics;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MathNet.Numerics.LinearAlgebra.Double;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OxyColors = OxyPlot.OxyColors;
using OxyMarkerType = OxyPlot.MarkerType;
using OxyRect = OxyPlot.OxyRect;
namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Token source for the deep display pass in progress. It is replaced each time a new pass is
    /// queued.
    /// </summary>
    private CancellationTokenSource? _deepDisplayCts;
    /// <summary>
    /// Set at the end of the fast pass. The deep pass steps make the measured magnitude visible
    /// again only when it is true.
    /// </summary>
    private bool _fastMagnitudePlotApplied;
    /// <summary>
    /// Starts true, so the UI reads as ready before any measurement. It is set false when a deep
    /// pass is queued and back to true when that pass applies or throws.
    /// </summary>
    private bool _isDeepMeasurementDisplayReady = true;
    public bool IsDeepMeasurementDisplayReady => _isDeepMeasurementDisplayReady;

    private PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot TryBuildFastMagnitudeSnapshot(
        SweepMeasurementResult result,
        double[] displayFreq,
        double[] displayDbSmoothed,
        IReadOnlyList<double>? coherenceGamma2,
        out string missingReason)
    {
        missingReason = null;

        // Sources are tried in order and the first usable one wins: the display arrays passed in,
        // then the last stored display arrays, then the last raw arrays resampled on the pre-armed
        // grid, then the result's own arrays resampled. The first two need no arming; the last two
        // require IsArmed. missingReason is filled only when every source fails.
        if (displayFreq.Length > 0 && displayFreq.Length == displayDbSmoothed.Length)
            return PreArmedMeasurementDisplayPipeline.FromPreparedDisplay(displayFreq, displayDbSmoothed, coherenceGamma2);

        if (_lastMeasuredFreq is { Length: > 0 } measuredFreq
            && _lastMeasuredDb is { Length: > 0 } measuredDb
            && measuredFreq.Length == measuredDb.Length)
        {
            // Stored coherence wins when its length matches the stored frequencies. Otherwise the
            // caller's coherence is passed on, and FromPreparedDisplay drops it if its length
            // differs.
            var gamma = _lastMeasuredCoherenceGamma2 is { Length: > 0 } g && g.Length == measuredFreq.Length
                ? g
                : coherenceGamma2;
            return PreArmedMeasurementDisplayPipeline.FromPreparedDisplay(measuredFreq, measuredDb, gamma);
        }

        if (_lastMeasuredRawFreq is { Length: > 0 } measuredRawFreq
            && _lastMeasuredRawDb is { Length: > 0 } measuredRawDb
            && measuredRawFreq.Length == measuredRawDb.Length
            && _preArmedDisplayPipeline.IsArmed)
        {
            // The result's coherence is resampled along with magnitude only when its length equals
            // the raw frequency count. Otherwise a magnitude-only snapshot is built.
            var raw = result.MagnitudeCoherenceGamma2.Length == measuredRawFreq.Length
                ? result.MagnitudeCoherenceGamma2
                : null;
            return raw == null
                ? _preArmedDisplayPipeline.BuildFastMagnitudeDisplay(measuredRawFreq, measuredRawDb)
                : _preArmedDisplayPipeline.BuildFastMagnitudeWithCoherence(measuredRawFreq, measuredRawDb, raw);
        }

        if (result.FrequenciesHz.Length > 0
            && result.MagnitudeDb.Length == result.FrequenciesHz.Length
            && _preArmedDisplayPipeline.IsArmed)
        {
            return _preArmedDisplayPipeline.BuildFastMagnitudeDisplay(result.FrequenciesHz, result.MagnitudeDb);
        }

        missingReason = "no matching frequency/magnitude pair";
        return PreArmedMeasurementDisplayPipeline.FastDisplaySnapshot.Empty;
    }

    private bool TryApplyFastPlotAfterMeasurement(
        double[] displayFreq,
        double[] displayDbSmoothed,
        IReadOnlyList<double>? coherenceGamma2,
        SweepMeasurementResult result,
        int rawPointCount,
        int displayPointCount)
    {
        var plotSw = Stopwatch.StartNew();
        var magnitudePoints = 0;
        var phasePoints = 0;
        var magnitudeApplied = false;
        var phaseApplied = false;
        string? fastLastFailDiagExtra = null;

        try
        {
            // The chart may be created here. If it is still null, the failure is recorded and
            // neither magnitude nor phase is attempted.
            EnsureAnalysisPlotInitialized();
            if (AnalysisPlot == null)
            {
                RecordLastSweepPlotFailure(SweepPlotStageName, "AnalysisPlot null");
                return false;
            }

            ApplySweepMeasureDefaultOctaveDisplay();

            // The series for the user's selected octave mode is tried first. The snapshot path
            // runs only when that series is missing or fails validation.
            if (TryGetSweepMagnitudeSeriesForSelectedMode(
                    out var userMagFreq,
                    out var userMagDb,
                    out var userCoherence)
                && SpectrumPlotValidation.TryFilter(userMagFreq, userMagDb, out var userPlotFreq, out var userPlotDb, out var userPlotReport))
            {
                // Coherence from the user series wins; the caller's coherence fills in when it is
                // null.
                var coh = userCoherence ?? coherenceGamma2;
                magnitudeApplied = TryUpdateMeasuredSpectrumOnChart(
                    userPlotFreq,
                    userPlotDb,
                    true,
                    MeasuredSeriesSourceKind.SweepMeasured,
                    coh,
                    useLightInvalidation: true);
                magnitudePoints = userPlotFreq.Length;
                if (magnitudeApplied)
                {
                    DiagnosticLog.Ui("sweep_plot validate ok (fast mag user-octave): " + userPlotReport.FormatSummary());
                    LogAnalysisStage($"{SweepPlotStageName} OK (fast) · raw={rawPointCount} · display={displayPointCount} · smooth={SelectedSweepDisplaySmoothing}");
                }
                else
                {
                    fastLastFailDiagExtra = "TryUpdateMeasuredSpectrumOnChart returned false";
                }
            }
            else
            {
                // The snapshot builder writes its failure reason straight into the diagnostic text
                // logged below.
                var snapshot = TryBuildFastMagnitudeSnapshot(
                    result,
                    displayFreq,
                    displayDbSmoothed,
                    coherenceGamma2,
                    out fastLastFailDiagExtra);

                // The snapshot is painted only if it has points and passes the same validation
                // filter as the user series.
                if (snapshot.HasPoints
                    && SpectrumPlotValidation.TryFilter(
                        snapshot.FrequenciesHz,
                        snapshot.MagnitudeDb,
                        out var fastPlotFreq,
                        out var fastPlotDb,
                        out var fastPlotReport))
                {
                    magnitudeApplied = TryUpdateMeasuredSpectrumOnChart(
                        fastPlotFreq,
                        fastPlotDb,
                        true,
                        MeasuredSeriesSourceKind.SweepMeasured,
                        snapshot.CoherenceGamma2,
                        useLightInvalidation: true);
                    magnitudePoints = fastPlotFreq.Length;

                    if (magnitudeApplied)
                    {
                        DiagnosticLog.Ui("sweep_plot validate ok (fast mag fallback): " + fastPlotReport.FormatSummary());
                        LogAnalysisStage($"{SweepPlotStageName} OK (fast) · raw={rawPointCount} · display={displayPointCount} points");
                    }
                    else
                    {
                        fastLastFailDiagExtra = "TryUpdateMeasuredSpectrumOnChart returned false";
                    }
                }
                else if (snapshot.HasPoints
                         && SpectrumPlotValidation.TryFilter(
                             snapshot.FrequenciesHz,
                             snapshot.MagnitudeDb,
                             out _,
                             out _,
                             out var fastRejectedReport))
                {
                    fastLastFailDiagExtra = fastRejectedReport.FormatSummary();
                }
            }

            // A missing magnitude is logged with its recorded reason and shown in the status bar,
            // but the phase attempt below still runs.
            if (!magnitudeApplied)
            {
                ZenveTecDiag.Log(
                    "[FastPlot] magnitude missing reason=" + (fastLastFailDiagExtra ?? "empty snapshot"));
                StatusMessage = "Magnitude display unavailable — check measurement result.";
            }

            phaseApplied = TryApplyFastPhasePlotFromRaw(result, out phasePoints);

            // The phase smoothing refresh is queued only when magnitude was painted.
            if (magnitudeApplied)
                QueueSweepPhaseOnlySmoothingRefresh("post-measure smooth=" + SelectedSweepDisplaySmoothing);

            // Series visibility follows the fast outcome, and coherence display depends on whether
            // magnitude was painted.
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                magnitudeApplied,
                ShouldShowSweepCoherenceOnChart(magnitudeApplied));
            if (magnitudeApplied)
                AnalysisPlotFactory.EnsureMeasuredMagnitudeVisible(AnalysisPlot);
            // The series are already set, so the charts are redrawn without re-reading data.
            AnalysisPlot?.InvalidatePlot(updateData: false);
            AnalysisPhasePlot?.InvalidatePlot(updateData: false);
            EnsurePostMeasureChartVisibility();
            // The layout refresh is queued at Normal priority, so it runs after this method
            // returns control to the dispatcher.
            Application.Current.Dispatcher.InvokeAsync(
                RefreshAnalysisChartLayout,
                DispatcherPriority.Normal);

            // A negative value means no sweep end is available, so the time since sweep end is
            // logged only when it is zero or more.
            var idleMs = _measureDisplayTiming.MillisecondsSinceSweepEnd();
            ZenveTecDiag.Log($"[FastPlot] magnitude_points={magnitudePoints} phase_points={phasePoints}");
            ZenveTecDiag.Log($"[FastPlot] magnitude_visible={magnitudeApplied} phase_visible={phaseApplied}");
            ZenveTecDiag.Log($"[FastPlot] applied in {plotSw.ElapsedMilliseconds} ms");
            if (idleMs >= 0)
                ZenveTecDiag.Log($"[FastPlot] applied after sweep_end {idleMs:0} ms");
            if (plotSw.ElapsedMilliseconds > 200)
                ZenveTecDiag.Log($"[UI] no blocking section over {plotSw.ElapsedMilliseconds} ms (FastPlot)");

            // The outcome is stored for the deep pass. The method reports success when either
            // chart was painted.
            _fastMagnitudePlotApplied = magnitudeApplied;
            return magnitudeApplied || phaseApplied;
        }
        catch (Exception plotEx)
        {
            var failureMessage = SpectrumPlotValidation.FormatExceptionPlotDiagnostics(plotEx, displayFreq, displayDbSmoothed);
            RecordLastSweepPlotFailure(SweepPlotStageName, failureMessage);
            ZenveTecDiag.Log($"[FastPlot] warning: {plotEx.Message}");
            // After an exception only a phase success counts. phaseApplied is still false if the
            // throw came before the phase attempt.
            return phaseApplied;
        }
    }

    private bool TryApplyFastPhasePlotFromRaw(SweepMeasurementResult result, out int pointCount)
    {
        pointCount = 0;
        // Requires a phase chart and phase samples paired one to one with the result's
        // frequencies.
        if (AnalysisPhasePlot == null
            || result.PhaseRadians.Length == 0
            || result.PhaseRadians.Length != result.FrequenciesHz.Length)
        {
            return false;
        }

        // In "Magnitude only" mode the phase chart is cleared, with null series and a ±180° axis.
        // The method then returns false, so the caller does not count phase as painted.
        if (string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", StringComparison.Ordinal))
        {
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                null,
                null,
                false,
                null,
                -180d,
                180d);
            return false;
        }

        // In operator mode with an inserted delay, the full TF phase build runs synchronously
        // here. If that leaves no stored phase data, the code falls through to the fast preview
        // below.
        if (IsOperatorMode && IsOperatorDelayInsertedForTfDisplay()
            && TryCreatePhaseDisplayBuildInput(out var phaseInput))
        {
            var phaseBuilt = TransferFunctionPhaseDisplayBuilder.Build(phaseInput);
            ApplyTfPhaseBuildResult(phaseBuilt);
            if (_lastSweepPhaseFreq is { Length: > 0 } solverFreq && _lastSweepPhaseDegrees is { Length: > 0 })
            {
                pointCount = _lastSweepPhaseFreq.Length;
                // Axis limits and the finite phase series come from the TF build result just
                // applied, not from a fixed ±180° range.
                var (requestedMin, requestedMax, finiteDisplayPhase) = BuildAnalysisPhaseChartSeriesForPlot();
                var plotQuality = ResolveSweepDisplayQuality();
                var plotSampleRate = ResolveSweepDisplaySampleRateHz();
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    _lastSweepPhaseFreq,
                    finiteDisplayPhase,
                    true,
                    ResolvePhaseChartAxisTitle(),
                    requestedMin,
                    requestedMax,
                    null,
                    false,
                    true,
                    false,
                    false,
                    1d,
                    isFrequencyVisible: freq => AudioMeasurementDisplayFrequencyPolicy.IsSweepFrequencyVisible(
                        freq,
                        plotQuality,
                        plotSampleRate));
                return true;
            }
        }

        // Fast preview: wrapped phase on the pre-armed grid. An unarmed pipeline gives Empty,
        // which ends here with false.
        var fastPhase = _preArmedDisplayPipeline.BuildFastWrappedPhase(result.FrequenciesHz, result.PhaseRadians);
        if (fastPhase.FrequenciesHz.Length == 0)
            return false;

        pointCount = fastPhase.FrequenciesHz.Length;
        // The preview is stored as the current sweep phase and marked as not coming from the TF
        // pipeline.
        _lastSweepPhaseFreq = fastPhase.FrequenciesHz;
        _lastSweepPhaseDegrees = fastPhase.PhaseDegrees;
        _lastSweepPhaseUsesTfPipeline = false;
        SweepPhaseDisplayLabel = "Phase (fast preview)";

        var quality = ResolveSweepDisplayQuality();
        var sampleRate = ResolveSweepDisplaySampleRateHz();
        AnalysisPlotFactory.UpdateAnalysisPhaseChart(
            AnalysisPhasePlot,
            fastPhase.FrequenciesHz,
            fastPhase.PhaseDegrees,
            true,
            SweepPhaseDisplayLabel,
            -180d,
            180d,
            null,
            false,
            true,
            false,
            false,
            1d,
            isFrequencyVisible: freq => AudioMeasurementDisplayFrequencyPolicy.IsSweepFrequencyVisible(
                freq,
                quality,
                sampleRate));
        return true;
    }

    private void QueueDeepMeasurementDisplayRefresh(int seq, SweepMeasurementResult result, string reason)
    {
        // The previous source is cancelled before it is disposed, so an in-flight pass sees
        // cancellation at its next await or check. The new source belongs to this pass only.
        _deepDisplayCts?.Cancel();
        _deepDisplayCts?.Dispose();
        _deepDisplayCts = new CancellationTokenSource();
        var token = _deepDisplayCts.Token;
        // Readiness drops to false, and listeners are told, before the new pass starts.
        _isDeepMeasurementDisplayReady = false;
        OnPropertyChanged(nameof(IsDeepMeasurementDisplayReady));
        ZenveTecDiag.Log($"[DeepDisplay] queued seq={seq} reason={reason}");
        // Started without awaiting; RunDeepMeasurementDisplayAsync catches its own exceptions.
        _ = RunDeepMeasurementDisplayAsync(seq, result, reason, token);
    }

    private async Task RunDeepMeasurementDisplayAsync(
        int seq,
        SweepMeasurementResult result,
        string reason,
        CancellationToken token)
    {
        var buildSw = Stopwatch.StartNew();
        Services.Analysis.TransferFunctionPhaseDisplayBuilder.BuildResult? tfBuilt = null;
        Services.Analysis.TransferFunctionPhaseDisplayBuilder.BuildInput? buildInput = null;
        try
        {
            // A cancellable 150 ms delay. If another pass is queued within that time, this one
            // ends in the cancellation handler without building anything.
            await Task.Delay(150, token).ConfigureAwait(false);

            // The build input is read on the UI thread at Send priority. It is skipped when the
            // pass is cancelled or stale, which leaves buildInput null and skips the background
            // build.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                    return;
                TryCreatePhaseDisplayBuildInput(out buildInput);
            }, DispatcherPriority.Send);

            if (buildInput != null)
            {
                // Copied into a local so the thread-pool lambda captures one fixed reference.
                var captured = buildInput;
                // The expensive TF build runs on the thread pool, and the token is checked before
                // it starts.
                tfBuilt = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    return Services.Analysis.TransferFunctionPhaseDisplayBuilder.Build(captured);
                }, token).ConfigureAwait(false);
            }

            buildSw.Stop();
            ZenveTecDiag.Log($"[DeepDisplay] background build {buildSw.ElapsedMilliseconds} ms seq={seq}");

            var tfSnap = tfBuilt;
            // Applied at Background priority. Cancellation and seq are checked again, because a
            // newer measurement may have started during the build.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested || seq != Volatile.Read(ref _measurementDisplaySeq))
                {
                    ZenveTecDiag.Log($"[DeepDisplay] cancelled stale seq={seq}");
                    return;
                }

                var applySw = Stopwatch.StartNew();
                ApplyDeepMeasurementDisplayOnUi(seq, result, tfSnap);
                applySw.Stop();
                ZenveTecDiag.Log($"[DeepDisplay] UI apply {applySw.ElapsedMilliseconds} ms seq={seq}");
                ZenveTecDiag.Log("[DeepDisplay] completed");
                // Readiness returns to true only after a successful apply.
                _isDeepMeasurementDisplayReady = true;
                OnPropertyChanged(nameof(IsDeepMeasurementDisplayReady));
                DisplayPipelineStatus = "Analysis ready";
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // Cancellation does not change the readiness flag; the pass that replaced this one
            // sets it again.
            ZenveTecDiag.Log($"[DeepDisplay] cancelled seq={seq}");
        }
        catch (Exception ex)
        {
            ZenveTecDiag.Log($"[DeepDisplay] warning seq={seq}: {ex.Message}");
            // Any other failure sets readiness back to true on the UI thread, so the display does
            // not stay in a not-ready state.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _isDeepMeasurementDisplayReady = true;
                OnPropertyChanged(nameof(IsDeepMeasurementDisplayReady));
            }, DispatcherPriority.Background);
        }
    }

    private void ApplyDeepMeasurementDisplayOnUi(
        int seq,
        SweepMeasurementResult result,
        Services.Analysis.TransferFunctionPhaseDisplayBuilder.BuildResult? tfBuilt)
    {
        // Dropped if a newer measurement started after this apply was queued.
        if (seq != _measurementDisplaySeq)
            return;

        var thinSw = Stopwatch.StartNew();
        // Preference-change handling is suppressed while these setters run. finally clears the
        // flag even if one of them throws.
        _suppressSweepDisplayPreferenceChanges = true;
        try
        {
            if (_lastSweepUsedAcousticTfPath)
                ApplyAcousticTfDisplayPreferencesSilent();
            EnsurePostMeasureMagnitudePhaseViewMode();
        }
        finally
        {
            _suppressSweepDisplayPreferenceChanges = false;
        }

        // A build from the current state, after the preference changes above, takes precedence.
        // The background result is applied only when no input can be created now.
        if (TryCreatePhaseDisplayBuildInput(out var phaseInput))
        {
            var builtTf = TransferFunctionPhaseDisplayBuilder.Build(phaseInput);
            ApplyTfPhaseBuildResult(builtTf);
        }
        else if (tfBuilt != null)
        {
            ApplyTfPhaseBuildResult(tfBuilt);
        }

        if (_fastMagnitudePlotApplied && AnalysisPlot != null)
            AnalysisPlotFactory.EnsureMeasuredMagnitudeVisible(AnalysisPlot);
        AnalysisPlot?.InvalidatePlot(updateData: false);
        AnalysisPhasePlot?.InvalidatePlot(updateData: false);

        thinSw.Stop();
        ZenveTecDiag.Log($"[DeepDisplay] thin UI apply {thinSw.ElapsedMilliseconds} ms seq={seq}");

        // Overlays and the phase chart refresh are queued instead of run inline, so this apply
        // returns quickly.
        QueueDeepDisplayOverlaysAsync(seq);
        QueueDeepPhaseChartRefresh(seq);
    }

    private void QueueDeepPhaseChartRefresh(int seq)
    {
        // ContextIdle runs after higher-priority dispatcher work, including the Background apply.
        // The seq check drops the refresh if a newer measurement started.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (seq != _measurementDisplaySeq)
                return;

            var sw = Stopwatch.StartNew();
            RefreshAnalysisChartLayout();
            TryApplyCachedPhaseChartThin();
            if (_fastMagnitudePlotApplied && AnalysisPlot != null)
                AnalysisPlotFactory.EnsureMeasuredMagnitudeVisible(AnalysisPlot);
            AnalysisPhasePlot?.InvalidatePlot(updateData: false);
            sw.Stop();
            ZenveTecDiag.Log($"[DeepDisplay] phase chart refresh {sw.ElapsedMilliseconds} ms seq={seq}");
        }, DispatcherPriority.ContextIdle);
    }

    private void EnsurePostMeasureMagnitudePhaseViewMode()
    {
        // Acts only when the last measurement has phase data. "Phase only" and "Magnitude only"
        // are switched to "Magnitude + Phase" with phase shown; any other mode is left alone.
        if (_lastSweepMeasurementResult?.PhaseRadians is not { Length: > 0 })
            return;

        if (!string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Phase only", StringComparison.Ordinal)
            && !string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", StringComparison.Ordinal))
        {
            return;
        }

        // The guard flag is raised only around these two setters and cleared in finally.
        _applyingSweepMagnitudePhaseDisplayMode = true;
        try
        {
            SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
            ShowSweepPhase = true;
        }
        finally
        {
            _applyingSweepMagnitudePhaseDisplayMode = false;
        }
    }

    internal void ApplyAcousticTfDisplayPreferencesSilent()
    {
        // Both flags are raised for the whole preset and cleared together in finally, even on
        // failure.
        _suppressSweepDisplayPreferenceChanges = true;
        _applyingSweepComparisonModePreset = true;
        try
        {
            ApplySweepMeasureDefaultOctaveDisplay();
            IsSweepDisplayMicCalibrationEnabled = false;
            ShowRawMeasuredOverlay = false;
            ShowSolverMeasuredOverlay = false;
            EnsureSweepSmoothingMatchesChartOctaveSelection();
            // "Off" is first replaced with the label mapped from the RTA resolution. If that
            // mapping also gives "Off", the default label is used, so smoothing never ends as
            // "Off" here.
            if (string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal))
            {
                SelectedSweepDisplaySmoothing = MineLix.Services.Analysis.RtaDisplayResolutionHelper.ToSweepSmoothingLabel(
                    SelectedRtaDisplayResolution);
            }

            if (string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal))
                SelectedSweepDisplaySmoothing = MineLix.Services.Analysis.RtaDisplayResolutionHelper
                    .DefaultSweepSmoothingLabel;

            // The comparison mode is forced to "Smoothed" only when neither comparison mode nor
            // the compare view is active.
            if (!IsSweepComparisonModeEnabled
                && !IsSmaartCompareViewActive
                && !string.Equals(SelectedSweepDisplayComparisonMode, "Smoothed", StringComparison.Ordinal))
            {
                SelectedSweepDisplayComparisonMode = "Smoothed";
            }
        }
        finally
        {
            _applyingSweepComparisonModePreset = false;
            _suppressSweepDisplayPreferenceChanges = false;
        }
    }

    /// <summary>
    /// Requires both technician and operator mode, and a signal type equal to "Sweep" ignoring
    /// case.
    /// </summary>
    public bool ShowOperatorPrecisionSweepLevelLine =>
        IsTechnicianMode && IsOperatorMode
        && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);

    public string OperatorPrecisionSweepLevelLine =>
        PrecisionSweepLevelDisplayHelper.FormatOperatorLine(ShowOperatorPrecisionSweepLevelLine);

    public string OperatorPrecisionSweepLevelTooltip =>
        "Precision sweep playback uses a fixed internal peak (NormalizePeak 0.85) for repeatable TF measurements. " +
        "MeasureLevelDbfs in session/settings is legacy display metadata and does not change sweep output. " +
        "Cable Test applies its own fixed level separately.";

    private void NotifyPrecisionSweepLevelUi()
    {
        // All three properties are raised together, although the tooltip text is constant.
        OnPropertyChanged(nameof(ShowOperatorPrecisionSweepLevelLine));
        OnPropertyChanged(nameof(OperatorPrecisionSweepLevelLine));
        OnPropertyChanged(nameof(OperatorPrecisionSweepLevelTooltip));
    }

    internal SweepRefMicSpectrumDiagnostic? LastRefMicSpectrumDiagnostic => _lastRefMicSpectrumDiagnostic;

    internal void TryRunRefPathDiagnostic(SweepMeasurementResult result)
    {
        // Runs only for a valid sweep, at most once per run id, and never after a failed quality
        // verdict.
        if (!LastSweepValid)
            return;

        if (_repeatSweepRunId == _lastRefPathDiagnosticRunId)
            return;
        // The run id is recorded before the quality check, so a run that fails quality is not
        // checked again.
        _lastRefPathDiagnosticRunId = _repeatSweepRunId;

        if (_lastMeasurementQualitySnapshot.Kind == LastMeasurementQualityKind.Fail)
            return;

        RefMicSpectrumAnalyzer.Result? refMicSpectrumAnalysis = null;
        // Cleared first, so a failed build does not leave an earlier run's spectrum diagnostic in
        // place.
        _lastRefMicSpectrumDiagnostic = null;
        // The spectrum analysis is optional. When this build fails, the reference-path analysis
        // runs with a null spectrum result.
        if (SweepRefMicSpectrumDiagnosticBuilder.TryBuild(
                _lastSweepDebugCaptureBundle,
                _lastMeasureSweepDurationSeconds,
                _signalGenerator,
                _measurePlaybackChannels,
                result,
                ResolveFinalAnalysisModeForDisplay(),
                BuildBetaIoRoutingLogText(),
                _repeatSweepRunId,
                out var spectrumDiagnostic)
            && spectrumDiagnostic != null)
        {
            _lastRefMicSpectrumDiagnostic = spectrumDiagnostic;
            refMicSpectrumAnalysis = RefMicSpectrumAnalyzer.Analyze(spectrumDiagnostic);
            foreach (var specLine in RefMicSpectrumLogFormatter.BuildLogLines(spectrumDiagnostic, refMicSpectrumAnalysis))
                DiagnosticLog.Measure(specLine);
        }

        var refPathInput = BuildRefPathDiagnosticInput(result, refMicSpectrumAnalysis);
        var analysis = RefPathDiagnosticAnalyzer.Analyze(refPathInput);
        foreach (var line in RefPathDiagnosticAnalyzer.BuildLogLines(refPathInput, analysis, _repeatSweepRunId))
            DiagnosticLog.Measure(line);

        var warning = analysis.UserWarning;
        // No warning clears any warning already shown; otherwise the warning is emitted.
        if (warning == null)
        {
            ClearRefPathFilteredWarning();
            return;
        }

        EmitRefPathFilteredWarning(warning);
    }

    private RefPathDiagnosticAnalyzer.Input BuildRefPathDiagnosticInput(
        SweepMeasurementResult result,
        RefMicSpectrumAnalyzer.Result? spectrumAnalysis)
    {
        // Alignment correlation comes from the external TF metrics when they have one, and from
        // the result otherwise.
        var alignmentCorr = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                            ?? result.AlignmentCorrelation;
        var delayTrusted = DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorr);
        var betaFp = BuildBetaIoCheckRoutingFingerprint();
        // Routing matches only when a stored fingerprint exists, is not blank, and equals the
        // freshly built one.
        var betaFingerprintOk = !string.IsNullOrWhiteSpace(_betaIoCheckRoutingFingerprint)
                                && string.Equals(_betaIoCheckRoutingFingerprint, betaFp, StringComparison.Ordinal);

        var refVsGenCorr = _lastExternalTfMetrics?.RefVsGeneratedSweep;
        var micVsGenCorr = _lastExternalTfMetrics?.MicVsGeneratedSweep;
        var rawRefMicCorr = _lastExternalTfMetrics?.RawRefVsMicCorrelation;
        var sweepDiag = _lastSweepCorrelationDiagnostics;
        // Sweep correlation diagnostics only fill values the external metrics left null, and only
        // when that diagnostic succeeded. For the raw reference-to-mic value, the after-best-delay
        // correlation is preferred over the raw one.
        if (sweepDiag is { Success: true })
        {
            refVsGenCorr ??= sweepDiag.RefVsGeneratedSweepCorrelation;
            micVsGenCorr ??= sweepDiag.MicVsGeneratedSweepCorrelation;
            rawRefMicCorr ??= sweepDiag.RefVsMicCorrelationAfterBestDelay ?? sweepDiag.RefVsMicCorrelationRaw;
        }

        // The inputs include median dB in fixed bands, such as 80–150, 1000–8000 and 80–12000 Hz.
        // The spectrum-available flag is true only when both mid-band levels exist.
        return new RefPathDiagnosticAnalyzer.Input(
            ResolveFinalAnalysisModeForDisplay(),
            _betaIoCheckState,
            delayTrusted,
            LastSweepValid,
            result.FrequenciesHz,
            result.MagnitudeDb,
            RepeatSweepDiagnosticsService.ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 80, 150),
            RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
                result.FrequenciesHz,
                result.MagnitudeDb,
                AutoEqPreflightRampMs,
                1000),
            RepeatSweepDiagnosticsService.ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 1000, 8000),
            RepeatSweepDiagnosticsService.ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 80, 12000),
            result.TotalMeasuredDelayMs,
            alignmentCorr,
            refVsGenCorr,
            micVsGenCorr,
            rawRefMicCorr,
            BuildBetaIoRoutingLogText(),
            betaFingerprintOk,
            spectrumAnalysis is { Bands: { RefMidBandDb: not null, MicMidBandDb: not null } },
            spectrumAnalysis?.Verdict,
            spectrumAnalysis?.Bands,
            spectrumAnalysis?.Reason);
    }

    private void EmitRefPathFilteredWarning(Models.UserFacingError warning)
    {
        // Warnings are de-duplicated per session by code. A repeated code is ignored until
        // ResetRefPathWarningSession; a different code replaces it.
        if (string.Equals(_lastRefPathWarningCodeForSession, warning.Code, StringComparison.Ordinal))
            return;

        _lastRefPathWarningCodeForSession = warning.Code;
        RememberUserFacingError(warning);
        DiagnosticLog.Measure(UserFacingErrorLogFormatter.Format(warning));
        // Besides the remembered error and the log line, the warning also appears as a toast and
        // as an on-screen banner text with its visibility flag.
        PushToast("ROUTING-007: REF có thể đang đi qua filter — nếu đo HPF/crossover, hãy lấy REF dry trước DSP.");
        RefPathFilteredWarningText =
            "REF may be filtered: HPF/crossover can cancel in TF = MIC/REF.";
        ShowRefPathFilteredWarning = true;
    }

    private void ClearRefPathFilteredWarning()
    {
        ShowRefPathFilteredWarning = false;
        RefPathFilteredWarningText = string.Empty;
    }

    internal void ResetRefPathWarningSession()
    {
        // Clearing the stored code lets warnings appear again. The run id −1 lets
        // TryRunRefPathDiagnostic run again for any run id other than −1.
        _lastRefPathWarningCodeForSession = null;
        _lastRefPathDiagnosticRunId = -1;
        _lastRefMicSpectrumDiagnostic = null;
    }
}
