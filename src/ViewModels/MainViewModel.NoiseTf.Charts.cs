/*
 * Renders the live noise transfer-function charts and manages their axes, trims, level meters and
 * some operator-panel display state. TryUpdateNoiseTfChartsCore takes raw frequency, magnitude,
 * phase and coherence arrays. While the pipeline runs it decimates them toward 512 points and
 * smooths magnitude and phase. It then applies trims and phase compensation and paints only the
 * charts that should be painted, invalidating each plot last. The magnitude axis views cache the
 * last applied bounds, so a repeat within 0.05 dB is skipped unless forced. A 33 ms dispatcher
 * timer eases the mic and ref meters toward their targets and stops itself once operator mode is
 * left, and RefreshOperatorAutoPanelUi raises change notifications for the operator panel
 * properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using WpfControls = System.Windows.Controls;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Returns false when there is no magnitude plot, or when the measured spectrum update fails or
    /// leaves no points. In every other case it returns true, including when both charts are
    /// hidden. Decimated, smoothed, trimmed and coherence buffers live in fields, are handed in by
    /// ref or as outputs, and are reused across frames.
    /// </summary>
    private bool TryUpdateNoiseTfChartsCore(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> magDb,
        IReadOnlyList<double> phaseDeg,
        IReadOnlyList<double> coh,
        bool applyTrimAndPhase,
        IReadOnlyList<double>? coherenceDisplay,
        double phaseSeriesOpacity)
    {
        var plot = AnalysisPlot;
        if (plot is null)
            return false;

        // Decimation happens only while the pipeline is active and the decimator reports that the
        // bin count needs reducing for a 512-point target.
        if (IsNoiseTfPipelineActive()
            && NoiseTfLivePlotDecimator.NeedsDecimation(freq.Count, 512))
        {
            int[]? indices = null;
            // Cached indices are reused only when the source bin count is unchanged; with a steady
            // 4096-bin input they are built once and reused every frame. If building fails,
            // indices stays null and the full-resolution arrays pass through unchanged.
            if (_noiseTfLivePlotIndices is { Length: > 0 } cached
                && _noiseTfLivePlotSourceCount == freq.Count)
            {
                indices = _noiseTfLivePlotIndices;
            }
            else if (NoiseTfLivePlotDecimator.TryBuildIndices(freq, 512,
                         out var builtIndices))
            {
                _noiseTfLivePlotIndices = builtIndices;
                _noiseTfLivePlotSourceCount = freq.Count;
                indices = builtIndices;
            }

            if (indices is { Length: > 0 })
            {
                // The display coherence source is chosen before freq is replaced, because the
                // length check compares it with the original, undecimated bin count.
                var cohSource = coherenceDisplay is { Count: > 0 } cohD && cohD.Count == freq.Count
                    ? cohD
                    : coh;
                // Each series is mapped through the same indices, so all the decimated arrays,
                // including the display coherence, stay equal in length and aligned to the
                // decimated frequencies.
                freq = NoiseTfLivePlotDecimator.MapInto(freq, indices, ref _noiseTfLiveDecimatedFreq);
                magDb = NoiseTfLivePlotDecimator.MapInto(magDb, indices, ref _noiseTfLiveDecimatedMag);
                phaseDeg = NoiseTfLivePlotDecimator.MapInto(phaseDeg, indices, ref _noiseTfLiveDecimatedPhase);
                coh = NoiseTfLivePlotDecimator.MapInto(coh, indices, ref _noiseTfLiveDecimatedCoh);
                coherenceDisplay = NoiseTfLivePlotDecimator.MapInto(cohSource, indices, ref _noiseTfLiveDecimatedCohDisplay);
            }
        }

        if (IsNoiseTfPipelineActive())
        {
            // Smoothing state is carried across frames in the ref fields, and the previous output
            // arrays are passed back in so the smoother can write into them.
            var (smoothMag, smoothPhase) = NoiseTfLiveDisplaySmoother.Apply(
                magDb,
                phaseDeg,
                ref _noiseTfLiveSmoothMag,
                ref _noiseTfLiveSmoothPhase,
                0.28,
                _noiseTfLiveSmoothOutMag,
                _noiseTfLiveSmoothOutPhase);
            // The outputs are stored so the next call can hand them back as output buffers.
            _noiseTfLiveSmoothOutMag = smoothMag;
            _noiseTfLiveSmoothOutPhase = smoothPhase;
            magDb = smoothMag;
            phaseDeg = smoothPhase;
        }

        var magSeries = magDb;
        if (applyTrimAndPhase)
        {
            // Trimmed values go into a separate buffer sized to magDb, so the smoothed magnitude
            // itself is left untrimmed.
            EnsureNoiseTfDisplayMagBuffer(magDb.Count);
            NoiseTfMicDigitalTrimPolicy.ApplyTfMagnitudeTrimInto(
                magDb,
                NoiseTfMicDigitalTrimDb,
                NoiseTfRefDigitalTrimDb,
                _noiseTfDisplayMagDb);
            magSeries = _noiseTfDisplayMagDb;
        }

        var paintMagnitude = ShouldPaintNoiseTfMagnitudeChart();
        var paintPhase = ShouldPaintLivePhaseChart();
        // With neither chart painted, the frame still counts as handled: a skipped render is
        // recorded and true is returned.
        if (!paintMagnitude && !paintPhase)
        {
            RecordHiddenTabRenderSkippedIf(true);
            return true;
        }

        if (paintMagnitude)
        {
            // Failing here returns before any phase work or invalidation, so neither plot is
            // redrawn for this frame.
            if (!AnalysisPlotFactory.UpdateMeasuredSpectrum(plot, freq, magSeries)
                || !AnalysisPlotFactory.MeasuredMagnitudeSeriesHasPoints(plot))
            {
                return false;
            }

            AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(plot, true);
            ApplyNoiseTfMagnitudeAxisView();
            IReadOnlyList<double> cohForOverlay;
            // Display coherence is used only when its length matches coh; both went through the
            // same decimation, so normally they match.
            if (coherenceDisplay is { Count: > 0 } cohD && cohD.Count == coh.Count)
            {
                cohForOverlay = cohD;
            }
            else
            {
                // The scratch array is reallocated only when the length changes. The create
                // counter gets the size in bytes at 8 per double, so 512 bins records 4096.
                if (_noiseTfCohDisplayScratch is null || _noiseTfCohDisplayScratch.Length != coh.Count)
                {
                    _noiseTfCohDisplayScratch = new double[coh.Count];
                    UiPerformanceCounters.RecordCoherenceBufferCreate(coh.Count * 8L);
                }
                else
                {
                    UiPerformanceCounters.RecordCoherenceBufferReuse();
                }

                NoiseTfCoherenceDisplayPolicy.BuildDisplayValuesInto(coh, _noiseTfCohDisplayScratch, NoiseTfCoherenceDisplayMode);
                cohForOverlay = _noiseTfCohDisplayScratch;
            }

            AnalysisPlotFactory.ApplyNoiseTfCoherenceOverlay(
                plot,
                freq,
                cohForOverlay,
                IsNoiseTfCoherenceOverlayVisible);
        }
        else
        {
            RecordHiddenTabRenderSkippedIf(true);
        }

        // The phase chart keeps its own x source because wrap expansion below can make the phase
        // arrays longer than freq.
        var phaseSeries = phaseDeg;
        var phaseXSource = freq;
        if (paintPhase)
        {
            if (applyTrimAndPhase)
            {
                // With trims applied, delay compensation is built first and the phase-align
                // preview goes on top of it; otherwise only the preview is applied. The convention
                // falls back to AddDelayPhase when none has been inserted.
                var tracePhaseConvention = NoiseTfDelayState.InsertConvention ?? PhaseCompensationConvention.AddDelayPhase;
                phaseSeries = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
                    freq,
                    phaseDeg,
                    NoiseTfPhaseCompensationDelayMs,
                    tracePhaseConvention);
                phaseSeries = ApplyPhaseAlignPreviewIfNeeded(PhaseAlignTraceId.Live, freq, phaseSeries, tracePhaseConvention);
            }
            else
            {
                var tracePhaseConvention = NoiseTfDelayState.InsertConvention ?? PhaseCompensationConvention.AddDelayPhase;
                phaseSeries = ApplyPhaseAlignPreviewIfNeeded(PhaseAlignTraceId.Live, freq, phaseSeries, tracePhaseConvention);
            }

            // Wrap expansion runs only for matched lengths with more than one point. Its result is
            // used only if it is non-empty and both arrays agree in length; otherwise the
            // unexpanded phase stays.
            if (phaseSeries.Count == freq.Count && phaseSeries.Count > 1)
            {
                PhaseWrapDiscontinuityBreaker.ExpandWrapBoundaries(
                    freq,
                    phaseSeries,
                    out var graphFrequencies,
                    out var graphPhases);
                if (graphFrequencies.Length > 0 && graphFrequencies.Length == graphPhases.Length)
                {
                    phaseXSource = graphFrequencies;
                    phaseSeries = graphPhases;
                }
            }
        }

        if (AnalysisPhasePlot is not null && paintPhase)
        {
            // The axis is fixed to -180..180 and invalidation is deferred; the actual redraw is
            // requested further down, together with the magnitude plot.
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                phaseXSource,
                phaseSeries,
                visible: true,
                phaseAxisTitle: null,
                phaseAxisMinimum: -180,
                phaseAxisMaximum: 180,
                fineResidualDegrees: null,
                showFineResidual: false,
                useLightInvalidation: true,
                deferPlotInvalidation: true,
                smaartBoldLivePhase: IsNoiseTfBoldPhaseTraceEnabled,
                seriesOpacity: phaseSeriesOpacity);
            ApplyNoiseTfPhaseAxisView(force: false);
            ApplyNoiseTfFrequencyFocusAxis();
            if (IsPhaseAlignPreviewActive)
            {
                HighlightPhaseAlignAdjustedSeries();
            }

            if (IsNoiseTfSubProfileActive || IsPhaseAlignPreviewActive)
            {
                RefreshPhaseAlignCrossoverBandAnnotation();
            }
        }
        else if (AnalysisPhasePlot is not null)
        {
            RecordHiddenTabRenderSkippedIf(true);
        }

        // Invalidation comes after every series and axis update, so each plot is redrawn once per
        // frame with consistent data.
        if (paintMagnitude)
        {
            InvalidatePlotWithTelemetry(plot, fullRedraw: false, UiPlotInvalidateKind.NoiseTfMagnitude);
            NoiseTfPerformanceCounters.RecordPlotInvalidate();
        }

        if (AnalysisPhasePlot is not null && paintPhase)
        {
            InvalidatePlotWithTelemetry(AnalysisPhasePlot, fullRedraw: false, UiPlotInvalidateKind.NoiseTfPhase);
            NoiseTfPerformanceCounters.RecordPlotInvalidate();
        }

        if (paintMagnitude)
        {
            // Coherence diagnostics are published only when the magnitude plot, which carries the
            // overlay, was painted.
            PublishNoiseTfCoherenceRenderDiagnostics(plot);
        }

        return true;
    }

    /// <summary>
    /// Resolves the visible dB range from the scroll offset and skips the work when both bounds are
    /// within 0.05 dB of the applied ones, unless forced. Otherwise it restores the default style,
    /// sets the range, refocuses the frequency axis and re-ensures the axis key and coherence axis.
    /// </summary>
    internal void ApplyNoiseTfMagnitudeAxisView(bool force = false)
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        var dbAxis = DbAxis;
        if (dbAxis is null)
        {
            return;
        }

        var (visMin, visMax) = NoiseTfMagnitudeViewportPolicy.ResolveVisibleRange(_rtaMagnitudeAxisScrollDb);
        if (!force
            && Math.Abs(_rtaMagnitudeAxisAppliedMin - visMin) < 0.05
            && Math.Abs(_rtaMagnitudeAxisAppliedMax - visMax) < 0.05)
        {
            return;
        }

        AnalysisPlotFactory.RestoreDefaultMagnitudeAxisStyle(AnalysisPlot);
        AnalysisPlotFactory.ApplyLinearAxisViewRange(dbAxis, visMin, visMax);
        ApplyNoiseTfFrequencyFocusAxis();
        AnalysisPlotFactory.EnsureMagnitudeFrequencyAxisKey(AnalysisPlot);
        AnalysisPlotFactory.EnsureNoiseTfCoherenceAxis(AnalysisPlot);
        // The applied bounds are recorded only after the axis changes, so the skip check always
        // compares against what is on screen.
        _rtaMagnitudeAxisAppliedMin = visMin;
        _rtaMagnitudeAxisAppliedMax = visMax;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
    }

    /// <summary>
    /// Clears the scroll offset, then always applies the RTA style and chrome before the skip
    /// check. Here the check only decides whether the cached bounds are updated and notifications
    /// raised, and a true waitingStyle result forces that.
    /// </summary>
    internal void ApplyNoiseTfWaitingRtaAxisView(bool force = false)
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        _rtaMagnitudeAxisScrollDb = 0;
        var waitingStyle = AnalysisPlotFactory.TryApplyRtaMagnitudeAxisStyle(
            AnalysisPlot,
            SelectedRtaDisplayLevelMode,
            _rtaMagnitudeAxisScrollDb,
            out var visMin,
            out var visMax,
            useSmaartBarsLevelScale: true,
            axisScaleOverride: RtaChartAxisScaleHelper.ResolveLiveRtaSplSpectrumScale());
        AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, true);
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "NoiseTF-Wait");
        AnalysisPlotFactory.EnsureMagnitudeFrequencyAxisKey(AnalysisPlot);
        AnalysisPlotFactory.EnsureNoiseTfCoherenceAxis(AnalysisPlot);
        if (!force
            && Math.Abs(_rtaMagnitudeAxisAppliedMin - visMin) < 0.05
            && Math.Abs(_rtaMagnitudeAxisAppliedMax - visMax) < 0.05
            && !waitingStyle)
        {
            return;
        }

        _rtaMagnitudeAxisAppliedMin = visMin;
        _rtaMagnitudeAxisAppliedMax = visMax;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
    }

    /// <summary>
    /// Picks the noise TF viewport when its context holds, and the waiting RTA view otherwise.
    /// </summary>
    internal void ApplyNoiseTfOrWaitingRtaMagnitudeAxis(bool force = false)
    {
        if (IsNoiseTfMagnitudeViewportContext())
        {
            ApplyNoiseTfMagnitudeAxisView(force);
            return;
        }

        ApplyNoiseTfWaitingRtaAxisView(force);
    }

    /// <summary>
    /// Does nothing outside operator mode or without a magnitude plot; it re-ensures the coherence
    /// axis and reapplies the overlay visibility.
    /// </summary>
    private void RefreshNoiseTfCoherenceOverlayAfterViewportChange()
    {
        if (AnalysisPlot is null || !IsNoiseTfOperatorMode())
        {
            return;
        }

        AnalysisPlotFactory.EnsureNoiseTfCoherenceAxis(AnalysisPlot);
        AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(
            AnalysisPlot,
            IsNoiseTfCoherenceOverlayVisible);
    }

    /// <summary>
    /// True only in operator mode with the sidebar RTA monitor inactive, and when the pipeline or
    /// RTA underlay is active or the measured series comes from a noise TF measurement.
    /// </summary>
    internal bool IsNoiseTfMagnitudeViewportContext() =>
        IsNoiseTfOperatorMode()
        && !IsSidebarLiveRtaMonitorActive()
        && (IsNoiseTfPipelineActive()
            || IsNoiseTfRtaUnderlayActive()
            || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured);

    /// <summary>
    /// The step size depends on the held modifier keys. The scroll offset moves by that step, the
    /// axis is applied with force so the 0.05 dB skip cannot swallow it, and a toast shows the
    /// step, for example "Y view ▲ 3 dB" for a 3 dB step.
    /// </summary>
    internal void NudgeNoiseTfMagnitudeViewportVisual(bool moveViewUp, ModifierKeys modifiers = ModifierKeys.None)
    {
        if (AnalysisPlot is null
            || !IsNoiseTfMagnitudeViewportContext())
        {
            return;
        }

        var stepDb = ResolveMagnitudeAxisScrollStepDb(modifiers);
        _rtaMagnitudeAxisScrollDb = moveViewUp
            ? NoiseTfMagnitudeViewportPolicy.MoveViewUp(_rtaMagnitudeAxisScrollDb, stepDb)
            : NoiseTfMagnitudeViewportPolicy.MoveViewDown(_rtaMagnitudeAxisScrollDb, stepDb);
        ApplyNoiseTfMagnitudeAxisView(force: true);
        AnalysisPlot.InvalidatePlot(false);
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
        var arrow = moveViewUp ? "▲" : "▼";
        PushToast($"Y view {arrow} {stepDb:0} dB");
    }

    internal void ResetNoiseTfMagnitudeViewport(bool showToast = true)
    {
        if (AnalysisPlot is null
            || !IsNoiseTfMagnitudeViewportContext())
        {
            return;
        }

        // Resetting also clears the vertical display offset, so the view returns fully to its
        // default.
        _rtaMagnitudeAxisScrollDb = NoiseTfMagnitudeViewportPolicy.ResetPan();
        _chartVerticalDisplayOffsetDb = 0;
        ApplyNoiseTfMagnitudeAxisView(force: true);
        AnalysisPlot.InvalidatePlot(false);
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
        if (showToast)
        {
            PushToast("Y axis reset");
        }
    }

    [RelayCommand]
    private void NudgeNoiseTfMicDigitalTrim(object? parameter)
    {
        // The default step is 0.5 dB. A string parameter is parsed with the invariant culture, so
        // "-0.5" lowers the trim, while anything else unparseable keeps 0.5. The sum is passed
        // through NormalizeTrimDb before it is stored.
        var delta = 0.5;
        if (parameter is string text
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            delta = parsed;
        }

        NoiseTfMicDigitalTrimDb = NoiseTfMicDigitalTrimPolicy.NormalizeTrimDb(NoiseTfMicDigitalTrimDb + delta);
    }

    [RelayCommand]
    private void NudgeNoiseTfRefDigitalTrim(object? parameter)
    {
        // Same parsing and normalization as the mic trim, applied to the reference channel.
        var delta = 0.5;
        if (parameter is string text
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            delta = parsed;
        }

        NoiseTfRefDigitalTrimDb = NoiseTfMicDigitalTrimPolicy.NormalizeTrimDb(NoiseTfRefDigitalTrimDb + delta);
    }

    [RelayCommand(CanExecute = nameof(CanResetNoiseTfMicDigitalTrim))]
    private void ResetNoiseTfMicDigitalTrim()
    {
        NoiseTfMicDigitalTrimDb = 0;
    }

    [RelayCommand(CanExecute = nameof(CanResetNoiseTfRefDigitalTrim))]
    private void ResetNoiseTfRefDigitalTrim()
    {
        NoiseTfRefDigitalTrimDb = 0;
    }

    /// <summary>
    /// Trim changes go through the shared display refresh rather than painting directly.
    /// </summary>
    private void RequestNoiseTfTrimChartRefresh()
    {
        PublishNoiseTfDisplayRefresh();
    }

    /// <summary>
    /// Re-renders the last measurement frame only when it belongs to the current session and has
    /// bins. The session id is read with Volatile.Read to see its latest value, and the rendered
    /// frame, generation and revision are stored for later snapshot and refresh checks.
    /// </summary>
    private void RefreshNoiseTfMagnitudeChartFromRawCache()
    {
        if (!IsNoiseTfOperatorMode())
        {
            return;
        }

        var frame = _noiseTfLastMeasurementFrame;
        if (frame is null
            || frame.SessionId != Volatile.Read(ref _noiseTfSessionId)
            || frame.FrequenciesHz.Length == 0)
        {
            return;
        }

        var refreshContext = CaptureNoiseTfDisplayRefreshContext();
        var displayFrame = BuildAndRenderNoiseTfDisplayFrame(frame, refreshContext);
        _noiseTfLastRenderedDisplayFrame = displayFrame;
        _noiseTfLastRenderedGeneration = frame.GenerationId;
        _noiseTfLastRenderedDisplayRevision = refreshContext.DisplayRevision;
    }

    /// <summary>
    /// Reallocated only on a length change, so frames of equal size reuse one array.
    /// </summary>
    private void EnsureNoiseTfDisplayMagBuffer(int length)
    {
        if (_noiseTfDisplayMagDb is null || _noiseTfDisplayMagDb.Length != length)
        {
            _noiseTfDisplayMagDb = new double[length];
        }
    }

    /// <summary>
    /// Requires operator mode and a live dispatcher. An existing timer is restarted if it is
    /// stopped. A new one ticks every 33 ms at background priority, and its stopwatch is restarted
    /// so the first tick measures from the start.
    /// </summary>
    private void EnsureNoiseTfMeterTimer()
    {
        if (!IsNoiseTfOperatorMode())
        {
            return;
        }

        var app = Application.Current;
        if (app?.Dispatcher is null)
        {
            return;
        }

        if (_noiseTfMeterTimer is not null)
        {
            if (!_noiseTfMeterTimer.IsEnabled)
            {
                _noiseTfMeterTimer.Start();
            }

            return;
        }

        _noiseTfMeterTimer = new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _noiseTfMeterTimer.Tick += OnNoiseTfMeterTimerTick;
        _noiseTfMeterStopwatch.Restart();
        _noiseTfMeterTimer.Start();
    }

    /// <summary>
    /// Unsubscribing and clearing the field makes the next EnsureNoiseTfMeterTimer build a fresh
    /// timer.
    /// </summary>
    private void StopNoiseTfMeterTimer()
    {
        if (_noiseTfMeterTimer is null)
        {
            return;
        }

        _noiseTfMeterTimer.Stop();
        _noiseTfMeterTimer.Tick -= OnNoiseTfMeterTimerTick;
        _noiseTfMeterTimer = null;
    }

    private void OnNoiseTfMeterTimerTick(object? sender, EventArgs e)
    {
        if (!IsNoiseTfOperatorMode())
        {
            StopNoiseTfMeterTimer();
            return;
        }

        // Elapsed time between ticks drives the smoothing. A non-positive value, or one above
        // AudioIoHealthWatchActiveIntervalMs, falls back to the nominal 33 ms so a stalled
        // dispatcher does not make the meters jump.
        var elapsedMs = _noiseTfMeterStopwatch.Elapsed.TotalMilliseconds;
        _noiseTfMeterStopwatch.Restart();
        if (elapsedMs <= 0 || elapsedMs > AudioIoHealthWatchActiveIntervalMs)
        {
            elapsedMs = 33;
        }

        // Both meters step with the same parameters from their current displayed level toward the
        // latest target.
        var nextMic = NoiseTfMeterSmoothingPolicy.StepTowardTarget(
            NoiseTfMicMeterDisplayDbfs,
            _noiseTfMicMeterTargetDbfs,
            elapsedMs,
            80,
            350);
        var nextRef = NoiseTfMeterSmoothingPolicy.StepTowardTarget(
            NoiseTfRefMeterDisplayDbfs,
            _noiseTfRefMeterTargetDbfs,
            elapsedMs,
            80,
            350);

        // Setting the property only on a real change avoids a change notification on every tick.
        if (!NearlyEqualMeter(NoiseTfMicMeterDisplayDbfs, nextMic))
        {
            NoiseTfMicMeterDisplayDbfs = nextMic;
        }

        if (!NearlyEqualMeter(NoiseTfRefMeterDisplayDbfs, nextRef))
        {
            NoiseTfRefMeterDisplayDbfs = nextRef;
        }
    }

    /// <summary>
    /// Two non-finite values count as equal, one non-finite value never does, and finite values are
    /// equal within NoiseTfFineNudgeStepMs.
    /// </summary>
    private static bool NearlyEqualMeter(double a, double b)
    {
        if (!double.IsFinite(a) && !double.IsFinite(b))
        {
            return true;
        }

        if (!double.IsFinite(a) || !double.IsFinite(b))
        {
            return false;
        }

        return Math.Abs(a - b) < NoiseTfFineNudgeStepMs;
    }

    /// <summary>
    /// Running status text comes first, then the measured-response line if magnitude data exists,
    /// then the ready line.
    /// </summary>
    internal string ResolveNoiseTfCleanChartStatusLine()
    {
        if (IsNoiseTfPipelineActive())
        {
            return string.IsNullOrWhiteSpace(NoiseTfStatusText)
                ? "Noise TF running — averaging … frames"
                : NoiseTfStatusText;
        }

        if (_noiseTfMagDb is { Length: > 0 })
        {
            return "Noise TF — measured response";
        }

        return "Noise TF ready — REF + MIC required";
    }

    /// <summary>
    /// Built from the last rendered display frame, and only if it belongs to the current session
    /// and has bins. The name is the role plus one more than the existing snapshots of that
    /// profile, so two FULL snapshots already present give "FULL 3".
    /// </summary>
    internal bool TryBuildNoiseTfMeasurementSnapshot(out MeasurementSnapshot? snapshot)
    {
        snapshot = null;
        var displayFrame = _noiseTfLastRenderedDisplayFrame;
        if (displayFrame is null
            || displayFrame.SessionId != Volatile.Read(ref _noiseTfSessionId)
            || displayFrame.FrequenciesHz.Length == 0)
        {
            return false;
        }

        var noiseSnapshot = NoiseTfSnapshotFactory.Create(displayFrame);
        var profile = SelectedNoiseTfOperatorPreset == NoiseTfOperatorPreset.Sub
            ? SnapshotMeasurementProfile.Sub
            : SnapshotMeasurementProfile.Full;
        var roleLabel = profile == SnapshotMeasurementProfile.Sub ? "SUB" : "FULL";
        var roleCount = MeasurementSnapshots.Count(s => s.Payload.MeasurementProfile == profile) + 1;
        snapshot = NoiseTfSnapshotFactory.ToMeasurementSnapshot(
            noiseSnapshot,
            $"{roleLabel} {roleCount}",
            MeasurementSnapshotColorPalette.NextArgb(),
            profile);
        return true;
    }

    internal bool OperatorAutoPhaseTrackingActive => _operatorAutoPhaseTrackingActive;

    public bool ShowOperatorLiveLevelsDetailPanel => IsTechnicianMode;

    public bool ShowOperatorSignalStatusHintLine => IsOperatorMode && !string.IsNullOrWhiteSpace(OperatorSignalStatusHintLine);

    public OperatorSmartMeterVisualKind OperatorRefSmartMeterVisualKind { get; private set; }

    public OperatorSmartMeterVisualKind OperatorMicSmartMeterVisualKind { get; private set; }

    public bool ShowOperatorExcitationHints => IsTechnicianMode;

    /// <summary>
    /// Post-sweep buttons show in operator mode when the last sweep is valid or the measured delay
    /// is locked for fine phase.
    /// </summary>
    private bool ShowOperatorPostSweepAutoWorkflowButtons =>
        IsOperatorMode && (LastSweepValid || FinePhaseDelayGateHelper.IsDelayLockedForFinePhase(_operatorMeasuredDelayLockTrust));

    public bool ShowOperatorAutoFirWorkflowCard => false;

    public bool ShowOperatorAutoInsertDelayInAutoMeasure => UseCleanOperatorUi && ShowOperatorPostSweepAutoWorkflowButtons;

    public bool ShowOperatorAutoFirCompactButtons => false;

    public bool ShowOperatorAutoFirTechnicianDetail => false;

    public bool ShowOperatorLegacyRoomEqCard => false;

    public bool ShowAutoEqWizardOperatorCompactView => false;

    public bool ShowAutoEqWizardTechnicianDetail => false;

    public string OperatorMainMeasureButtonText =>
        OperatorAutoPanelUiHelper.ResolveMainMeasureButtonText(BuildMainMeasureButtonInput());

    public string OperatorAutoPhaseButtonText =>
        OperatorAutoPanelUiHelper.ResolveAutoPhaseButtonText(BuildAutoPhaseButtonInput());

    public string OperatorAutoPhaseStatusLine =>
        OperatorAutoPanelUiHelper.ResolveAutoPhaseStatusLine(BuildAutoPhaseButtonInput());

    public bool ShowOperatorAutoPhaseStatusLine =>
        ShowOperatorAutoInsertDelayInAutoMeasure && !string.IsNullOrWhiteSpace(OperatorAutoPhaseStatusLine);

    /// <summary>
    /// Without an active fine preview, the tooltip depends on whether the delay is already
    /// inserted; with one, the rerun tooltip is shown.
    /// </summary>
    public string OperatorAutoPhaseTooltip
    {
        get
        {
            if (!HasActiveFinePreview)
            {
                return IsOperatorDelayInsertedForWorkflowUi()
                    ? OperatorAutoToolsFinePhaseTooltip
                    : Loc.T("Operator_AutoPhaseTooltip");
            }

            return Loc.T("Operator_AutoPhaseRerunTooltip");
        }
    }

    public string OperatorAutoEqCompactStatusLine =>
        OperatorAutoPanelUiHelper.FormatAutoEqCompactStatus(_autoEqReadinessDiagnostics.TopLevelStatus);

    public string OperatorAutoEqSmartActionButtonText => _operatorAutoEqSmartAction.Label;

    public bool CanOperatorAutoEqSmartAction => false;

    /// <summary>
    /// The final flag is true only while measuring a pink noise signal outside Auto EQ wizard
    /// capture.
    /// </summary>
    private OperatorAutoPanelUiHelper.MainMeasureButtonInput BuildMainMeasureButtonInput() =>
        new(
            IsMeasuring,
            IsMeasureRunGateBusy,
            OperatorNeedsIoSetup,
            !IsAsioChannelMapValidForMeasure(),
            ShowAsioInitFailureWarning,
            SelectedMic is not null,
            SelectedOutput is not null,
            !string.IsNullOrWhiteSpace(SelectedAsioDriverName),
            LastSweepValid,
            LastSweepErrorSummary,
            IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType) && !IsAutoEqWizardCapturing);

    private OperatorAutoPanelUiHelper.AutoPhaseButtonInput BuildAutoPhaseButtonInput()
    {
        // The delay comes from the delay finder when it holds a measurement, else from the last
        // sweep's total delay, else NaN.
        var measuredDelayMs = _delayFinderState.HasMeasurement
            ? _delayFinderState.MeasuredDelayMs
            : (_lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? double.NaN);

        return new OperatorAutoPanelUiHelper.AutoPhaseButtonInput(
            IsOperatorDelayInsertedForWorkflowUi(),
            HasActiveFinePreview,
            measuredDelayMs,
            _delayFinderState.IsDelayCandidateTrusted || _operatorDelayCandidateTrust.IsTrustedCandidate);
    }

    /// <summary>
    /// The smart meters refresh first, and the Auto EQ smart action is resolved before its label is
    /// notified, so bound text reads the new action. Command CanExecute states are re-queried last.
    /// </summary>
    internal void RefreshOperatorAutoPanelUi()
    {
        RefreshOperatorSmartMeterDisplay();
        _operatorAutoEqSmartAction = OperatorAutoPanelUiHelper.ResolveAutoEqSmartAction(
            _autoEqReadinessDiagnostics,
            _autoEqWizardSnapshot,
            ShowAutoEqWizardPlanSummary);

        OnPropertyChanged(nameof(OperatorMainMeasureButtonText));
        NotifyOperatorPrimaryActionUi();
        OnPropertyChanged(nameof(OperatorAutoEqCompactStatusLine));
        OnPropertyChanged(nameof(OperatorAutoEqSmartActionButtonText));
        OnPropertyChanged(nameof(CanOperatorAutoEqSmartAction));
        OnPropertyChanged(nameof(ShowOperatorAutoFirWorkflowCard));
        OnPropertyChanged(nameof(ShowOperatorAutoInsertDelayInAutoMeasure));
        OnPropertyChanged(nameof(OperatorAutoPhaseButtonText));
        OnPropertyChanged(nameof(OperatorAutoPhaseStatusLine));
        OnPropertyChanged(nameof(ShowOperatorAutoPhaseStatusLine));
        OnPropertyChanged(nameof(OperatorAutoPhaseTooltip));
        OnPropertyChanged(nameof(ShowOperatorSignalStatusHintLine));
        RefreshPinkRtaPlayUi();
        RefreshSubAlignPanelVisibility();

        OperatorAutoEqSmartActionCommand.NotifyCanExecuteChanged();
        OperatorAutoPhaseSetupCommand.NotifyCanExecuteChanged();
    }
}
