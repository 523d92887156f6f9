/*
 * Turns measured RTA band levels into the values drawn on the analysis chart, and keeps the
 * chart's magnitude axis, line style and series visibility in step with the active context (noise
 * TF, sidebar live monitor, pink noise measure, sweep). BuildRtaChartDisplayMagnitudes is the
 * central step. RedrawRtaChartFromStoredBands and RefreshRtaMeasuredChartStyle feed it
 * _lastMeasuredFreq and _lastMeasuredDb before drawing. Display smoothing and redraw throttling
 * share Stopwatch tick fields, which ResetRtaDisplaySmoothState and
 * MaybeResetRtaDisplaySmoothForPipelineChange clear. Several diagnostics log at most once per RTA
 * session by comparing the volatile session id with a last-logged id, and one is throttled to
 * twice a second.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Models;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Live mic RTA chart display only; does not change stored measurement data.
    /// </summary>
    internal double[] BuildRtaChartDisplayMagnitudes(
        double[] absoluteDb,
        double[] freqHz,
        double splOffsetDb,
        out bool appliedRelativeNormalization)
    {
        // Relative normalization is taken only when it is wanted and the mic live band is trusted.
        // In the startup branch below, this value is replaced by the startup pipeline's own out
        // result.
        appliedRelativeNormalization =
            ShouldApplyRtaRelativeDisplayNormalization()
            && IsRtaSignalTrustedForLiveDisplay(MicLiveBand);

        // Picks one of three once-per-session log messages. The trust check is repeated so the
        // invalid-mic message appears only when normalization is wanted but the band is rejected.
        if (!ShouldApplyRtaRelativeDisplayNormalization())
            LogRtaDisplayLevelAbsoluteOnce();
        else if (!IsRtaSignalTrustedForLiveDisplay(MicLiveBand))
        {
            LogRtaMicInvalidDisplayOnce(MicLiveBand);
            appliedRelativeNormalization = false;
        }
        else
            LogRtaDisplayLevelOnceForPipeline(appliedRelativeNormalization);

        double[] display;
        // The startup mic context bypasses the displayed-level pipeline. It decides normalization
        // itself and reports it through the out parameter.
        if (IsStartupMicRtaChartContext())
        {
            display = ApplyStartupRtaDisplayPipeline(
                absoluteDb, freqHz, splOffsetDb, out appliedRelativeNormalization);

            // The auto-fit view offset is applied only when enabled and non-negligible (|offset| >
            // 1e-9). The shifted values go into a newly allocated array of the same length, which
            // then replaces display.
            if (_chartDisplayAutoFitEnabled && Math.Abs(ChartDisplayAutoFitOffsetDb) > 1e-9)
            {
                var afFit = new double[display.Length];
                LiveRtaAutoFitViewHelper.ApplyViewOffsetToVisualBuffer(
                    display,
                    afFit,
                    ChartDisplayAutoFitOffsetDb);
                display = afFit;
            }
        }
        else
        {
            // A non-finite EMA is passed on as NaN, so the pipeline receives either a finite level
            // or NaN.
            double emaUi = double.IsFinite(_micDbfsEmaUi) ? _micDbfsEmaUi : double.NaN;
            double splEffective = ResolveEffectiveSplOffsetForRtaChartDisplay(splOffsetDb);
            // This is the only branch in this method that assigns _lastRtaDisplayLevelContext. The
            // throttled diagnostics below log whatever context is current.
            display = RtaDisplayedLevelPipeline.BuildDisplayedRtaDb(
                absoluteDb,
                freqHz,
                splEffective,
                _chartVerticalDisplayOffsetDb,
                appliedRelativeNormalization,
                ShouldApplyRtaSmaartVisualLevelScale(),
                emaUi,
                out _lastRtaDisplayLevelContext);
        }

        // Runs for both branches; the throttle and context filters inside decide whether anything
        // is written.
        LogRtaMicLevelDiagnosticsThrottled(_lastRtaDisplayLevelContext);
        return display;
    }

    private void LogRtaDisplayLevelOnceForPipeline(bool appliedRelativeNormalization)
    {
        // Once-per-session guard. _rtaDisplayLevelLoggedSession is shared with
        // LogRtaDisplayLevelAbsoluteOnce, so whichever of the two runs first in a session
        // suppresses the other until the session id changes.
        int sid = (int)Volatile.Read(ref _rtaSessionId);
        if (sid == _rtaDisplayLevelLoggedSession)
            return;
        _rtaDisplayLevelLoggedSession = sid;
        // In absolute dBFS band mode only the mode is logged, with no normalization detail.
        if (SelectedRtaDisplayLevelMode == RtaDisplayLevelMode.AbsoluteDbfsBand)
        {
            ZenveTecDiag.Log("[RTA] displayLevelMode=AbsoluteDbfsBand");
            return;
        }

        // The 125–4000 Hz range matches the reference band passed to TryNormalize in
        // BuildMeasurementSnapshotOverlayMagnitudes.
        ZenveTecDiag.Log(appliedRelativeNormalization
            ? $"[RTA] displayLevelMode=RelativeNormalized refRange={125d:0}-{4000d:0}Hz"
            : "[RTA] displayLevelMode=RelativeNormalized skippedForLiveMic");
    }

    /// <summary>
    /// Counts as calibrated only when calibration is switched on and the helper accepts the current
    /// offset as reasonable.
    /// </summary>
    internal bool IsMicSplCalibratedForRtaChartDisplay() =>
        MicSplCalibrationEnabled && LiveSplDisplayHelper.IsReasonableOffset(SplOffsetDb);

    /// <summary>
    /// Pink / mic RTA: show dB SPL when calibrated. Subtracting SplOffsetDb again after backend rebase
    /// would push bars below DisplayMin or collapse the view via AdjustViewWindowToIncludeData on pick-up.
    /// </summary>
    internal double ResolveEffectiveSplOffsetForRtaChartDisplay(double splOffsetDb)
    {
        // The offset passes through unchanged only when the sidebar live monitor is off and the
        // helper does not ask to skip it. Example: monitor off, skip false, offset 94 returns 94;
        // monitor on returns 0, meaning no shift.
        if (!IsSidebarLiveRtaMonitorActive()
            && !RtaChartSplDisplayHelper.ShouldSkipSplOffsetOnCalibratedRtaChart(
                MicSplCalibrationEnabled,
                splOffsetDb))
            return splOffsetDb;
        return 0d;
    }

    /// <summary>
    /// SPL mapping for pink noise / mic RTA. Not used when the mic is SPL-calibrated
    /// or the leveled viewport is active.
    /// </summary>
    private bool ShouldApplyRtaSmaartVisualLevelScale()
    {
        // Precedence: the leveled viewport disables the mapping outright. Otherwise it applies
        // only to pink noise or an RTA-measured source, and only when the mic is not
        // SPL-calibrated.
        if (_liveRtaLeveledViewportActive)
            return false;
        if (!IsPinkNoiseSignalType(SelectedSignalType)
            && _measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured)
            return false;
        return !IsMicSplCalibratedForRtaChartDisplay();
    }

    internal double[] ApplyRtaSmaartVisualLevelMapping(
        double[] displayDb,
        bool appliedRelativeNormalization)
    {
        // When the scale is off, the same array reference is returned unchanged.
        if (!ShouldApplyRtaSmaartVisualLevelScale())
            return displayDb;
        return RtaSmaartVisualLevelMapper.MapLevels(displayDb, appliedRelativeNormalization);
    }

    /// <summary>
    /// Frozen imports / snapshot lines use stored absolute dB. Live-mic relative normalization is ON CHART only.
    /// </summary>
    internal double[] BuildMeasurementSnapshotOverlayMagnitudes(double[] freqHz, double[] storedAbsoluteDb)
    {
        // Empty or mismatched input yields an empty array rather than an exception.
        if (storedAbsoluteDb.Length == 0 || freqHz.Length != storedAbsoluteDb.Length)
            return [];

        // Non-RTA sources receive a copy of the stored levels, so callers can alter the result
        // without touching the stored array.
        bool isLiveRtaOverlaySource =
            IsPinkNoiseSignalType(SelectedSignalType)
            || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;
        if (!isLiveRtaOverlaySource)
            return (double[])storedAbsoluteDb.Clone();

        // Without relative normalization, the effective SPL offset is applied first and the visual
        // level mapping second, flagged as not normalized.
        if (!ShouldApplyRtaRelativeDisplayNormalization())
        {
            return ApplyRtaSmaartVisualLevelMapping(
                ApplySplOffsetForRtaChartDisplay(
                    storedAbsoluteDb,
                    ResolveEffectiveSplOffsetForRtaChartDisplay(SplOffsetDb)),
                false);
        }

        // Normalizes against the 125–4000 Hz reference band. If this fails, control falls through
        // to the same offset-then-map path used for the non-normalized case.
        if (RtaRelativeDisplayNormalizer.TryNormalize(
                freqHz,
                storedAbsoluteDb,
                out var normalized,
                out _,
                out _,
                125d,
                4000d))
        {
            return ApplyRtaSmaartVisualLevelMapping(normalized, true);
        }

        return ApplyRtaSmaartVisualLevelMapping(
            ApplySplOffsetForRtaChartDisplay(storedAbsoluteDb, ResolveEffectiveSplOffsetForRtaChartDisplay(SplOffsetDb)),
            false);
    }

    /// <summary>Switches the chart to live mic RTA presentation and clears the pause text.</summary>
    internal void ApplyLiveRtaSplChartPresentation()
    {
        // While the noise TF pipeline runs, the measured source is left alone and the noise TF
        // underlay is kept active instead.
        if (IsNoiseTfPipelineActive())
        {
            EnsureNoiseTfRtaUnderlayPipelineActive("live_rta_presentation_blocked_by_noise_tf");
            return;
        }

        // The source is set first: RefreshRtaMeasuredChartStyle, reached through the axis step,
        // returns early unless the source is RTA-measured or the signal is pink noise.
        _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
        NotifyRtaChartOctaveSelectorChanged();
        ApplyRtaMagnitudeAxisForLiveRtaSpl();
        ClearRtaDisplayPauseMessage();
    }

    /// <summary>Vertical dB SPL scale for live mic RTA.</summary>
    internal void ApplyRtaMagnitudeAxisForLiveRtaSpl()
    {
        // Without a plot there is nothing to style.
        if (AnalysisPlot == null)
            return;

        // The noise TF view takes precedence over RTA styling. The measured series is forced
        // visible and the hidden-line flag is cleared to match.
        if (IsNoiseTfPipelineActive())
        {
            ApplyNoiseTfMagnitudeAxisView(false);
            AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true);
            _liveRtaMeasuredLineHidden = false;
            RefreshStackedAnalysisChartSeam();
            return;
        }

        // The leveled viewport uses the post-noise-TF viewport instead of the RTA axis style. In
        // bar-only paint the measured line series is hidden and the flag records that.
        if (_liveRtaLeveledViewportActive)
        {
            ApplyLiveRtaPostNoiseTfViewport();
            if (IsLiveRtaBarOnlyChartPaint())
            {
                AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: false);
                _liveRtaMeasuredLineHidden = true;
            }
            else
                RefreshRtaMeasuredChartStyle();

            RefreshStackedAnalysisChartSeam();
            return;
        }

        // The live SPL path always uses the bars level scale and the live spectrum scale override.
        // The resulting min and max are stored below; RefreshRtaMeasuredChartStyle passes the min
        // on to the line style.
        bool axisApplied = AnalysisPlotFactory.TryApplyRtaMagnitudeAxisStyle(
            AnalysisPlot,
            SelectedRtaDisplayLevelMode,
            _rtaMagnitudeAxisScrollDb,
            out var axisMin,
            out var axisMax,
            useSmaartBarsLevelScale: true,
            axisScaleOverride: RtaChartAxisScaleHelper.ResolveLiveRtaSplSpectrumScale());
        bool chromeApplied = AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(
            AnalysisPlot,
            active: true);
        // The bounds are stored even when neither style call reports a change, unlike
        // ApplyRtaMagnitudeAxisForCurrentMode, which can return first.
        _rtaMagnitudeAxisAppliedMin = axisMin;
        _rtaMagnitudeAxisAppliedMax = axisMax;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        if (IsLiveRtaBarOnlyChartPaint())
        {
            AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: false);
            _liveRtaMeasuredLineHidden = true;
        }
        else
        {
            RefreshRtaMeasuredChartStyle();
        }

        // The frequency axis is fixed for pink RTA. The range is logged only when the axis or
        // chrome was actually applied.
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "PinkRTA");
        if (axisApplied || chromeApplied)
            DiagnosticLog.LiveRta($"[LiveRTA] chartVisibleRange min={axisMin:0} max={axisMax:0}");
        RefreshStackedAnalysisChartSeam();
    }

    /// <summary>
    /// Precedence: noise TF viewport, then the sidebar live monitor, then pink noise measure, then
    /// non-pink sweep Y scroll, then generic RTA styling. force overrides the later early exits and
    /// triggers a restyle.
    /// </summary>
    internal void ApplyRtaMagnitudeAxisForCurrentMode(bool force = false)
    {
        if (AnalysisPlot == null)
            return;

        if (IsNoiseTfMagnitudeViewportContext())
        {
            ApplyNoiseTfMagnitudeAxisView(force);
            return;
        }

        if (IsSidebarLiveRtaMonitorActive())
        {
            ApplyRtaMagnitudeAxisForLiveRtaSpl();
            if (force)
                RefreshRtaMeasuredChartStyle();
            return;
        }

        if (IsPinkNoiseMeasureActive())
        {
            ForcePinkRtaAxisForMeasure();
            AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "PinkRTA");
            if (force)
                RefreshRtaMeasuredChartStyle();
            return;
        }

        if (IsSweepMagnitudeYScrollContext() && !IsPinkNoiseSignalType(SelectedSignalType))
        {
            ApplySweepMagnitudeAxisView(force);
            return;
        }

        if (!ShouldApplyRtaMagnitudeAxisStyle())
            return;

        bool pinkRtaActive = IsPinkNoiseSignalType(SelectedSignalType)
                             || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;
        // Outside pink RTA, styling proceeds only when forced.
        if (!pinkRtaActive && !force)
            return;

        bool axisApplied = AnalysisPlotFactory.TryApplyRtaMagnitudeAxisStyle(
            AnalysisPlot,
            SelectedRtaDisplayLevelMode,
            _rtaMagnitudeAxisScrollDb,
            out var axisMin,
            out var axisMax,
            useSmaartBarsLevelScale: pinkRtaActive);
        bool chromeApplied = AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(
            AnalysisPlot,
            active: pinkRtaActive);
        // If nothing changed and the call is not forced, the stored bounds and the series style
        // are left as they were.
        if (!axisApplied && !chromeApplied && !force)
            return;

        _rtaMagnitudeAxisAppliedMin = axisMin;
        _rtaMagnitudeAxisAppliedMax = axisMax;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
        if (pinkRtaActive)
            RefreshRtaMeasuredChartStyle();
        // Pink RTA keeps the fixed frequency axis; any other forced case falls back to the sweep
        // profile frequency axis.
        if (pinkRtaActive)
            AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "PinkRTA");
        else
            ApplySweepProfileFrequencyAxis("Sweep");
        RefreshStackedAnalysisChartSeam();
    }

    private void LogRtaDisplayLevelAbsoluteOnce()
    {
        // Shares the session guard with LogRtaDisplayLevelOnceForPipeline.
        int sid = (int)Volatile.Read(ref _rtaSessionId);
        if (sid == _rtaDisplayLevelLoggedSession)
            return;

        _rtaDisplayLevelLoggedSession = sid;
        // When the helper says live mic RTA skips normalization, level tracking is logged instead
        // of the absolute-mode line.
        if (RtaMicAmplitudeDisplayHelper.ShouldSkipRelativeNormalizationForLiveMicRta(
                isPinkNoiseSignal: IsPinkNoiseSignalType(SelectedSignalType),
                isPinkMeasureActive: IsPinkNoiseMeasureActive(),
                isPinkRtaLiveDisplayActive: IsPinkRtaLiveDisplayActive(),
                ambientRtaLiveEnabled: AmbientRtaLiveEnabled,
                isRtaListening: IsRtaListening,
                hasFrozenPinkRtaResult: HasFrozenPinkRtaOperatorDisplay()))
        {
            ZenveTecDiag.Log("[RTA] liveMicLevelTracking=true normalization=false");
            return;
        }

        ZenveTecDiag.Log("[RTA] displayLevelMode=AbsoluteDbfsBand");
    }

    internal void LogRtaMicLevelDiagnosticsThrottled(
        RtaDisplayedLevelPipeline.Context context)
    {
        // Logs only for pink noise or an RTA-measured source, and never while the sidebar live
        // monitor is active.
        if (!IsPinkNoiseSignalType(SelectedSignalType)
            && _measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured)
            return;

        if (IsSidebarLiveRtaMonitorActive())
            return;

        // Throttle of half a second in Stopwatch ticks. Example: Frequency 10,000,000 gives
        // 5,000,000 ticks. A last-tick value of 0 means nothing has been logged yet, so the first
        // call always logs.
        long now = Stopwatch.GetTimestamp();
        long throttleTicks = (long)(Stopwatch.Frequency * 0.5);
        if (_rtaMicLevelDiagLastTicks > 0 && now - _rtaMicLevelDiagLastTicks < throttleTicks)
            return;

        _rtaMicLevelDiagLastTicks = now;
        ZenveTecDiag.Log(
            RtaDisplayedLevelPipeline.FormatDiagnosticsLog(context)
            + $" averagingFrames={_rtaSpectrumDisplaySmoother.CumulativeFrameCount}");
    }

    /// <summary>
    /// Recomputed on each read. ShowRtaFineResolutionLfWarning is true only for a non-blank result,
    /// and BuildRtaFineResolutionLfWarning returns an empty string when there is no warning.
    /// </summary>
    public string? RtaFineResolutionLfWarning => BuildRtaFineResolutionLfWarning();

    public bool ShowRtaFineResolutionLfWarning =>
        !string.IsNullOrWhiteSpace(RtaFineResolutionLfWarning);

    /// <summary>Optional log-frequency interpolation for visual line only.</summary>
    internal void ApplyRtaChartPlotPoints(
        double[] bandFreqHz,
        double[] levelNormalizedDb,
        out double[] plotFreqHz,
        out double[] plotDb)
    {
        // Outputs default to the input arrays themselves, so each early return below plots the raw
        // band points.
        plotFreqHz = bandFreqHz;
        plotDb = levelNormalizedDb;

        if (!ShouldApplyRtaDisplayLineProcessing())
            return;

        // Smooth line with points keeps the raw bands so the points stay on the actual band
        // frequencies.
        if (SelectedRtaDisplayLineMode == RtaDisplayLineMode.SmoothLineWithPoints)
            return;

        if (!RtaDisplayLineModeHelper.ShouldInterpolate(SelectedRtaDisplayLineMode))
            return;

        int inputBands = bandFreqHz.Length;
        // Dense 1/48-octave input (340 bands or more) gets only light smoothing, keeping the band
        // frequencies, and is logged as not interpolated.
        if (SelectedRtaDisplayResolution == RtaDisplayResolution.Octave48
            && inputBands >= 340)
        {
            plotDb = RtaDisplayLineInterpolator.ApplyLightVisualSmooth(bandFreqHz, levelNormalizedDb);
            LogRtaDisplayLineOnce(SelectedRtaDisplayLineMode, inputBands, plotDb.Length, false);
            return;
        }

        // Resamples onto CurrentRtaDisplayPointCount log-spaced points. On failure the raw outputs
        // set above remain.
        if (!RtaDisplayLineInterpolator.TryInterpolateLogFrequency(
                bandFreqHz,
                levelNormalizedDb,
                CurrentRtaDisplayPointCount,
                out var interpFreq,
                out var interpDb,
                applyLightVisualSmooth: true))
        {
            return;
        }

        plotFreqHz = interpFreq;
        plotDb = interpDb;
        LogRtaDisplayLineOnce(SelectedRtaDisplayLineMode, inputBands, plotDb.Length, true);
    }

    internal void RefreshRtaMeasuredChartStyle()
    {
        if (AnalysisPlot == null)
            return;

        // Styling applies only to an RTA-measured source or a pink noise signal.
        if (_measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured
            && !IsPinkNoiseSignalType(SelectedSignalType))
            return;

        double[]? plotFreq = null;
        double[]? plotDb = null;
        // The fields are read once into locals. Plot data is built only when frequency and dB are
        // non-empty and of equal length; otherwise null arrays are passed and only the style is
        // applied.
        var srcFreq = _lastMeasuredFreq;
        if (srcFreq is { Length: > 0 })
        {
            var srcDb = _lastMeasuredDb;
            if (srcDb is { Length: > 0 } && srcFreq.Length == srcDb.Length)
            {
                plotFreq = srcFreq;
                plotDb = BuildRtaChartDisplayMagnitudes(srcDb, srcFreq, SplOffsetDb, out _);
            }
        }

        var resolvedLine = ResolveEffectiveRtaDisplayLineMode();
        var chartStyle = AnalysisPlotFactory.ApplyRtaMeasuredLineStyle(
            AnalysisPlot,
            resolvedLine,
            plotFreq,
            plotDb,
            IsTechnicianMode,
            _rtaMagnitudeAxisAppliedMin,
            IsOperatorRtaCleanView,
            true);
        // When the factory falls back from bars to a line, the finite min and max are reported. If
        // no value is finite, +∞ and −∞ are passed.
        if (chartStyle.LineFallbackApplied && plotDb is { Length: > 0 })
        {
            double chartMinDb = double.PositiveInfinity;
            double chartMaxDb = double.NegativeInfinity;
            for (int i = 0; i < plotDb.Length; i++)
            {
                if (!double.IsFinite(plotDb[i]))
                    continue;
                if (plotDb[i] < chartMinDb)
                    chartMinDb = plotDb[i];
                if (plotDb[i] > chartMaxDb)
                    chartMaxDb = plotDb[i];
            }

            NotifyPinkRtaBarsFallbackToLine(
                AnalysisPlotFactory.MeasuredMagnitudePointCount(AnalysisPlot),
                chartMinDb,
                chartMaxDb);
        }

        if (AnalysisPlot is not null)
        {
            // The line trace follows the line mode or the session fallback. Coherence is shown
            // only in a live RTA coherence context that also has γ² data.
            bool showRtaLine = ShouldShowRtaMeasuredLineTrace();
            bool showCoh = ShouldShowLiveRtaCoherenceOnChart()
                           && _lastMeasuredCoherenceGamma2 is { Length: > 0 };

            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                showMagnitudeSeries: showRtaLine,
                showCoherenceSeries: showCoh,
                useLightInvalidation: true);

            EnsurePinkRtaMeasuredVisibleWhenMeasuring();
            if (IsPinkNoiseMeasureActive())
                AnalysisPlotFactory.LogPinkRtaMeasuredVisibilityGuard(AnalysisPlot);
        }
    }

    /// <summary>
    /// Operator (non-technician) mode showing the live chart selectors.
    /// </summary>
    internal bool IsOperatorRtaCleanView =>
        !IsTechnicianMode && ShowRtaLiveChartDisplaySelectors;

    internal bool IsOperatorRtaBarsCleanView => IsOperatorRtaCleanView;

    /// <summary>
    /// γ² on RTA needs a live RTA chart (not sweep / imports / Noise TF).
    /// </summary>
    internal bool ShouldShowLiveRtaCoherenceOnChart(bool magnitudeRowVisible = true)
    {
        return ShouldShowCoherenceOverlayForCurrentChart(magnitudeRowVisible)
               && IsLiveRtaCoherenceChartContext();
    }

    /// <summary>
    /// The line shows in either smooth-line mode, or in bar modes once the session has fallen back
    /// to a line.
    /// </summary>
    internal bool ShouldShowRtaMeasuredLineTrace() =>
        SelectedRtaDisplayLineMode is RtaDisplayLineMode.SmoothLine
               or RtaDisplayLineMode.SmoothLineWithPoints
        || _pinkRtaSessionLineFallback;

    private bool ShouldApplyRtaDisplayLineProcessing() =>
        IsPinkNoiseSignalType(SelectedSignalType)
        || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;

    private void LogRtaDisplayLineOnce(
        RtaDisplayLineMode mode,
        int inputBands,
        int outputPoints,
        bool interpolated)
    {
        // Uses its own guard field, so line-mode logging does not interfere with the level-mode
        // logs.
        int sid = (int)Volatile.Read(ref _rtaSessionId);
        if (sid == _rtaDisplayLineLoggedSession)
            return;

        _rtaDisplayLineLoggedSession = sid;
        string modeLog = RtaDisplayLineModeHelper.ToLogLabel(mode);
        // The denseInput tag marks the light-smooth-only path taken for dense 1/48-octave input.
        ZenveTecDiag.Log(interpolated
            ? $"[RTA] displayLineMode={modeLog} inputBands={inputBands} outputPoints={outputPoints}"
            : $"[RTA] displayLineMode={modeLog} inputBands={inputBands} outputPoints={outputPoints} denseInput=lightSmoothOnly");
        string temporalLog = RtaChartTemporalAveragingHelper.ToStatusLabel(
            SelectedRtaChartTemporalSpeed);
        ZenveTecDiag.Log(
            $"[RTA] displayResolution={CurrentRtaResolutionLogLabel} temporalSmooth={temporalLog} chartFps={RtaChartFps}");
    }

    private string BuildRtaFineResolutionLfWarning()
    {
        // Only 1/48, 1/24 and 1/12 octave are checked, against a fixed 48000 Hz rate and 20 Hz.
        if (SelectedRtaDisplayResolution
            is RtaDisplayResolution.Octave48
            or RtaDisplayResolution.Octave24
            or RtaDisplayResolution.Octave12)
        {
            int fraction = RtaDisplayResolutionHelper.ToFraction(SelectedRtaDisplayResolution);
            if (!RtaFftResolutionGuard.IsResolutionAcceptable(
                    EffectiveRtaFftSize,
                    48000d,
                    fraction,
                    20d))
            {
                return $"Fine RTA resolution may be unstable at low frequency with FFT {EffectiveRtaFftSize}. " +
                       "Use 1/6-oct or larger FFT for smoother LF.";
            }
        }

        // An empty string means no warning; see ShowRtaFineResolutionLfWarning.
        return string.Empty;
    }

    private void RedrawRtaChartFromStoredBands()
    {
        // In operator live mode with the monitor requested, the last live frame is repainted
        // instead of the stored bands.
        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        {
            TryRepaintLiveRtaChartFromLastFrame(force: true);
            return;
        }

        // Pink noise with no ambient live RTA and no valid measurement has nothing to redraw.
        if (IsPinkNoiseSignalType(SelectedSignalType) && !AmbientRtaLiveEnabled && !LastRtaMeasurementValid)
            return;

        if (AnalysisPlot is null
            || _lastMeasuredFreq is not { Length: > 0 } freqs
            || _lastMeasuredDb is not { Length: > 0 } absDb
            || freqs.Length != absDb.Length)
        {
            return;
        }

        // Order: display levels, then plot points, then a spectrum update without dB auto-fit,
        // then a forced axis, then a restyle. The restyle rebuilds display levels from the stored
        // bands again.
        var displayDb = BuildRtaChartDisplayMagnitudes(
            absDb,
            freqs,
            SplOffsetDb,
            out _);
        ApplyRtaChartPlotPoints(freqs, displayDb, out var plotFreq, out var plotDb);
        TryUpdateMeasuredSpectrumOnChart(
            plotFreq,
            plotDb,
            adjustDbAxisToFit: false,
            MeasuredSeriesSourceKind.RtaMeasured);
        ApplyRtaMagnitudeAxisForCurrentMode(force: true);
        RefreshRtaMeasuredChartStyle();
    }

    private int RtaChartFps => EffectiveRtaProfileSpec.ChartFps;

    /// <summary>
    /// Example: 10 fps gives 100 ms; 30 fps gives 33 ms, raised to the 80 ms floor. The inner Max
    /// avoids division by zero at 0 fps.
    /// </summary>
    private int RtaChartMinIntervalMs => Math.Max(80, 1000 / Math.Max(1, RtaChartFps));

    /// <summary>
    /// Takes snapshot values rather than reading live properties, so the decision matches the frame
    /// being processed.
    /// </summary>
    private bool ShouldApplyRtaTemporalSmooth(
        string signalTypeSnap,
        MeasuredSeriesSourceKind measuredSourceSnap)
    {
        return IsPinkNoiseSignalType(signalTypeSnap)
               || measuredSourceSnap == MeasuredSeriesSourceKind.RtaMeasured;
    }

    /// <summary>
    /// Full reset, including the input level tracker and the default resolution. Clearing
    /// _rtaLastSmoothSampleRate makes the next pipeline-change check record a fresh baseline.
    /// </summary>
    private void ResetRtaDisplaySmoothState(bool resetChartThrottle = true)
    {
        _rtaSpectrumDisplaySmoother.Reset();
        _rtaInputLevelChangeTracker.Reset();
        _rtaLastTemporalSmoothTicks = 0L;
        _rtaLastSmoothSampleRate = 0d;
        _rtaLastSmoothFftSize = 0;
        _rtaLastSmoothDisplayMode = null;
        _rtaLastSmoothTemporalSpeedId = null;
        _rtaLastSmoothResolution = RtaDisplayResolutionHelper.DefaultFractionalOctave;
        if (resetChartThrottle)
            _rtaLastChartPlotTicks = 0L;
    }

    /// <summary>
    /// On the first call after a reset (sample rate ≤ 0) only the baseline is recorded and the
    /// smoother keeps its state.
    /// </summary>
    private void MaybeResetRtaDisplaySmoothForPipelineChange(
        double sampleRate,
        int fftSize,
        string displaySmoothing,
        RtaDisplayResolution resolution,
        string temporalSpeedId)
    {
        if (_rtaLastSmoothSampleRate <= 0d)
        {
            _rtaLastSmoothSampleRate = sampleRate;
            _rtaLastSmoothFftSize = fftSize;
            _rtaLastSmoothDisplayMode = displaySmoothing;
            _rtaLastSmoothResolution = resolution;
            _rtaLastSmoothTemporalSpeedId = temporalSpeedId;
            return;
        }

        // Sample rate changes under 0.5 Hz are ignored; the strings are compared ordinally.
        bool sampleRateChanged = Math.Abs(_rtaLastSmoothSampleRate - sampleRate) > 0.5d;
        bool fftSizeChanged = _rtaLastSmoothFftSize != fftSize;
        bool smoothingModeChanged =
            !string.Equals(_rtaLastSmoothDisplayMode, displaySmoothing, StringComparison.Ordinal);
        bool resolutionChanged = _rtaLastSmoothResolution != resolution;
        bool temporalSpeedChanged =
            !string.Equals(_rtaLastSmoothTemporalSpeedId, temporalSpeedId, StringComparison.Ordinal);

        if (!sampleRateChanged && !fftSizeChanged && !smoothingModeChanged
            && !resolutionChanged && !temporalSpeedChanged)
        {
            return;
        }

        // Unlike ResetRtaDisplaySmoothState, the input level tracker and the chart throttle are
        // left running.
        _rtaSpectrumDisplaySmoother.Reset();
        _rtaLastTemporalSmoothTicks = 0L;
        _rtaLastSmoothSampleRate = sampleRate;
        _rtaLastSmoothFftSize = fftSize;
        _rtaLastSmoothDisplayMode = displaySmoothing;
        _rtaLastSmoothResolution = resolution;
        _rtaLastSmoothTemporalSpeedId = temporalSpeedId;
    }

    private double ComputeRtaTemporalSmoothDtSeconds()
    {
        long now = Stopwatch.GetTimestamp();
        // The first call has no previous tick, so it returns the nominal redraw interval. Example:
        // 100 ms gives 0.1 s.
        if (_rtaLastTemporalSmoothTicks <= 0L)
        {
            _rtaLastTemporalSmoothTicks = now;
            return EffectiveRtaChartRedrawIntervalMs / 1000d;
        }

        double dt = (now - _rtaLastTemporalSmoothTicks) / (double)Stopwatch.Frequency;
        _rtaLastTemporalSmoothTicks = now;
        // Clamped to 1–500 ms, so a 2 s stall counts as 0.5 s.
        return Math.Clamp(dt, 0.001, 0.5);
    }

    private int EffectiveRtaChartRedrawIntervalMs
    {
        get
        {
            // Normal refresh uses the fps-derived interval. High refresh without a measure visual
            // is capped at 25 ms; otherwise the shorter of the dispatcher interval and the UI
            // throttle is used.
            if (!IsPinkRtaHighRefreshDisplayActive())
                return RtaChartMinIntervalMs;
            if (!IsPinkRtaMeasureVisualActive())
                return Math.Min(25, ChartUiThrottleMs);
            return Math.Min(LiveRtaFftDispatcherIntervalMs, ChartUiThrottleMs);
        }
    }

    private bool ShouldRedrawRtaChartNow()
    {
        long now = Stopwatch.GetTimestamp();
        int intervalMs = EffectiveRtaChartRedrawIntervalMs;
        // Example: 100 ms with Frequency 10,000,000 gives 1,000,000 ticks. The timestamp moves
        // only when a redraw is allowed.
        long min = (long)(Stopwatch.Frequency * intervalMs / 1000.0);
        if (_rtaLastChartPlotTicks > 0 && now - _rtaLastChartPlotTicks < min)
            return false;

        _rtaLastChartPlotTicks = now;
        return true;
    }

    private void LogRtaDisplaySmoothSessionStart()
    {
        int sid = (int)Volatile.Read(ref _rtaSessionId);
        if (sid == _rtaDisplaySmoothLoggedSession)
            return;

        _rtaDisplaySmoothLoggedSession = sid;
        // Logged once per session, after which the status line is re-raised so the UI reads the
        // current averaging state.
        var mode = _rtaSpectrumDisplaySmoother.AveragingKind;
        double alpha = _rtaSpectrumDisplaySmoother.DisplayAlpha;
        ZenveTecDiag.Log(
            $"[RTA] displayAvg={mode} alpha={alpha:0.00} chartSpeed={SelectedRtaChartTemporalSpeed} chartFps={RtaChartFps} "
            + $"fftSize={EffectiveRtaFftSize} displayResolution={CurrentRtaResolutionLogLabel} displaySmoothing={SelectedSmoothing ?? "None"}");
        OnPropertyChanged(nameof(RtaDisplayStatusLine));
    }

    /// <summary>
    /// Fractional octave menu shared with the Sweep Measure chart.
    /// </summary>
    public bool ShowRtaChartOctaveSelector
    {
        get
        {
            // Checked in order: operator live monitor, pink or noise TF operator modes, sweep
            // result view, then the measured source kind.
            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
                return true;
            if (IsPinkNoiseSignalType(SelectedSignalType) || IsOperatorPinkNoiseMode() || IsNoiseTfOperatorMode())
                return true;
            if (IsSweepResultViewActive())
                return true;
            return _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
                   || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured
                   || (_measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured && LastSweepValid);
        }
    }

    /// <summary>
    /// Defaults to normalized average band power.
    /// </summary>
    internal RtaBandPowerMode RtaBandPowerMode { get; set; } = RtaBandPowerMode.NormalizedAverage;

    public string RtaDisplayStatusLine => BuildRtaDisplayStatusLine();

    internal string CurrentRtaResolutionLogLabel =>
        RtaDisplayResolutionHelper.ToLogLabel(SelectedRtaDisplayResolution);

    /// <summary>Sweep Measure default octave.</summary>
    internal static RtaDisplayResolution DefaultSweepMeasureOctaveResolution =>
        RtaDisplayResolutionHelper.DefaultFractionalOctave;

    /// <summary>
    /// Resets the shared chart octave and smoothing to the Sweep Measure default.
    /// </summary>
    internal void ResetChartOctaveDisplayToDefault()
    {
        // Nothing is set when resolution and both smoothing labels already match. Otherwise each
        // smoothing setter runs only when its value differs.
        var defaultRes = DefaultSweepMeasureOctaveResolution;
        var smoothLabel = RtaDisplayResolutionHelper.ToSweepSmoothingLabel(defaultRes);
        if (SelectedRtaDisplayResolution == defaultRes
            && string.Equals(SelectedSweepDisplaySmoothing, smoothLabel, StringComparison.Ordinal)
            && string.Equals(SelectedSmoothing, smoothLabel, StringComparison.Ordinal))
        {
            return;
        }

        SelectedRtaDisplayResolution = defaultRes;
        if (!string.Equals(SelectedSweepDisplaySmoothing, smoothLabel, StringComparison.Ordinal))
            SelectedSweepDisplaySmoothing = smoothLabel;
        if (!string.Equals(SelectedSmoothing, smoothLabel, StringComparison.Ordinal))
            SelectedSmoothing = smoothLabel;
    }

    /// <summary>
    /// Entering Sweep Measure: apply the default display octave.
    /// Preserves imported/completed sweep resolution.
    /// </summary>
    internal void ApplySweepMeasureDefaultOctaveDisplay(bool silent = false)
    {
        // A completed or imported sweep keeps its octave; only the smoothing is brought in line
        // with the selector.
        if (LastSweepValid || _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured)
        {
            EnsureSweepSmoothingMatchesChartOctaveSelection();
            ZenveTecDiag.Log(
                "[Chart] sweep measure preserve octave="
                + CurrentRtaResolutionLogLabel
                + " smooth="
                + SelectedSweepDisplaySmoothing);
            return;
        }

        var defaultRes = DefaultSweepMeasureOctaveResolution;
        var smoothLabel = RtaDisplayResolutionHelper.ToSweepSmoothingLabel(defaultRes);

        // Silent mode suppresses preference change handling only if it was not already suppressed,
        // and restores it in finally. _syncingChartOctaveResolution is cleared in finally whatever
        // its earlier value.
        bool previousSuppress = _suppressSweepDisplayPreferenceChanges;
        _syncingChartOctaveResolution = true;
        try
        {
            if (silent && !previousSuppress)
                _suppressSweepDisplayPreferenceChanges = true;

            SelectedRtaDisplayResolution = defaultRes;
            SelectedSweepDisplaySmoothing = smoothLabel;
            // The comparison mode is forced to Smoothed unless sweep comparison is enabled.
            if (!IsSweepComparisonModeEnabled
                && !string.Equals(SelectedSweepDisplayComparisonMode, "Smoothed", StringComparison.Ordinal))
            {
                SelectedSweepDisplayComparisonMode = "Smoothed";
            }
        }
        finally
        {
            if (silent && !previousSuppress)
                _suppressSweepDisplayPreferenceChanges = false;
            _syncingChartOctaveResolution = false;
        }

        // Logs the applied default octave and smoothing label.
        ZenveTecDiag.Log(
            "[Chart] sweep measure octave="
            + RtaDisplayResolutionHelper.ToLogLabel(defaultRes)
            + " smooth="
            + smoothLabel);
    }
}
