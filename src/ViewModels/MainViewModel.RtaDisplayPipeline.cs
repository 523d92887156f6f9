/*
 * Turns raw RTA spectra into fractional-octave display bands and decides when FFT analysis and the
 * measured chart should update, using operator mode, signal type, measuring and monitor state, and
 * a freeze flag. It builds the RTA status text and keeps the chart octave resolution and the sweep
 * smoothing label in step. A shared reentrancy flag stops those two settings from echoing changes
 * back to each other. Diagnostics are logged once per session id or sequence, and a reset clears
 * that log state, the capture queue and the cached measured series when a pink-noise measurement
 * starts. Live RTA payloads reach the WPF dispatcher through a coalescing wake, so only the latest
 * payload is drawn.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The outputs start as the source arrays plus an empty band-power array, so on any false
    /// return the caller can draw the raw spectrum unchanged. True is returned only after TryBand
    /// succeeds, and only then are all three outputs replaced.
    /// </summary>
    internal bool ApplyRtaFractionalOctaveBanding(
        double[] sourceFreqHz,
        double[] sourceDb,
        RtaDisplayResolution resolution,
        double nyquistHz,
        out double[] displayFreqHz,
        out double[] displayDb,
        out double[] bandPower)
    {
        displayFreqHz = sourceFreqHz;
        displayDb = sourceDb;
        bandPower = Array.Empty<double>();

        if (resolution == RtaDisplayResolution.Raw)
        {
            return false;
        }

        var fraction = RtaDisplayResolutionHelper.ToFraction(resolution);
        if (fraction <= 0)
        {
            return false;
        }

        // The top edge is capped at 20 kHz and kept 1 Hz under Nyquist. At 48 kHz sampling,
        // Nyquist is 24000, so fMax is 20000. At 22050 Hz sampling, Nyquist is 11025, so fMax is
        // 11024.
        var fMax = Math.Min(20_000.0, nyquistHz > 1.0 ? nyquistHz - 1.0 : nyquistHz);
        // The lowest band's lower edge sits half a band under 31.5 Hz, as on the live RTA grid,
        // so the centres run through the 31.5 Hz and 1 kHz bands.
        var fMin = 31.5 / Math.Pow(2.0, 0.5 / fraction);
        // With a fraction of 3, fMin is 31.5 / 2^(1/6), about 28.1 Hz. With a fraction of 1, it is
        // 31.5 / √2, about 22.3 Hz.
        var options = new RtaFractionalOctaveBanding.Options(fraction, fMin, fMax, RtaBandPowerMode);

        if (!RtaFractionalOctaveBanding.TryBand(
                sourceFreqHz,
                sourceDb,
                options,
                out var bandFreqHz,
                out var bandPowerValues,
                out var bandDb))
        {
            return false;
        }

        displayFreqHz = bandFreqHz;
        displayDb = bandDb;
        bandPower = bandPowerValues;
        return true;
    }

    /// <summary>
    /// Logs once per session id, which is read with Volatile.Read and cast to int. Later calls in
    /// the same session return at once. Any power mode other than EnergySum is logged as
    /// NormalizedAverage with the debug marker.
    /// </summary>
    internal void LogRtaBandingOncePerSession(int bandCount, double minHz, double maxHz)
    {
        var session = (int)Volatile.Read(ref _rtaSessionId);
        if (session == _rtaBandingLoggedSession)
        {
            return;
        }

        _rtaBandingLoggedSession = session;
        var mode = RtaBandPowerMode == RtaBandPowerMode.EnergySum
            ? "bandPowerMode=EnergySum"
            : "bandPowerMode=NormalizedAverage debug=true";
        ZenveTecDiag.Log(
            $"[RTA] {mode} resolution={CurrentRtaResolutionLogLabel} bandCount={bandCount} " +
            $"minHz={minHz:0.#} maxHz={maxHz:0.#}");
        ZenveTecDiag.Log(
            $"[RTA] displayInput=BandedDb displayAvg={_rtaSpectrumDisplaySmoother.AveragingKind} " +
            $"alpha={_rtaSpectrumDisplaySmoother.DisplayAlpha:0.00} chartSpeed={SelectedRtaChartTemporalSpeed}");
    }

    /// <summary>
    /// The checks run in priority order. Operator live-RTA mode with the monitor requested uses the
    /// prepared live status line, or a performance-mode line if that is blank. Next comes the pink
    /// or RTA-measured line, then the Raw warning line, then the plain line.
    /// </summary>
    private string BuildRtaDisplayStatusLine()
    {
        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        {
            if (!string.IsNullOrWhiteSpace(_liveRtaDisplayStatusLine))
            {
                return _liveRtaDisplayStatusLine;
            }

            return LiveRtaSpectrumViewHelper.FormatPerformanceModeStatusLine(
                UiPerformance.Mode,
                SelectedLiveRtaSpectrumAverage,
                _liveRtaRenderScheduler.ResolveRenderFps(UiPerformance.Mode));
        }

        // Counts as pink-live either for a pink-noise signal type or when the current measured
        // series came from the RTA.
        var isPinkLive = IsPinkNoiseSignalType(SelectedSignalType) || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;
        var profileShort = RtaAnalysisProfileHelper.ToShortLabel(_effectiveRtaAnalysisProfile);
        var resLabel = RtaDisplayResolutionHelper.ToShortChartLabel(SelectedRtaDisplayResolution);
        var levelLabel = SelectedRtaDisplayLevelMode == RtaDisplayLevelMode.RelativeNormalized
            ? "relative 0 dB"
            : RtaDisplayLevelModeHelper.ToStatusSnippet(SelectedRtaDisplayLevelMode);
        var lineLabel = RtaDisplayLineModeHelper.ToStatusSnippet(SelectedRtaDisplayLineMode);
        var temporalLabel = RtaChartTemporalAveragingHelper.ToStatusLabel(SelectedRtaChartTemporalSpeed);
        var fps = RtaChartFps;

        if (isPinkLive)
        {
            // The fallback suffix appears only when a fallback profile is recorded and it differs
            // from the profile actually in effect.
            var fallback = _rtaProfileFallbackFrom is { } fallbackProfile && fallbackProfile != _effectiveRtaAnalysisProfile
                ? " · fallback from " + RtaAnalysisProfileHelper.ToShortLabel(fallbackProfile)
                : string.Empty;

            var sourceSuffix = ShowRtaLiveChartDisplaySelectors
                ? ", " + RtaLiveSourceHelper.ResolveStatusLabel(SelectedRtaLiveSourceId)
                : string.Empty;
            var chartStyleLabel = RtaChartDisplayStyleHelper.ToUiLabel(SelectedRtaChartDisplayStyle);

            return $"RTA: {profileShort}, FFT {EffectiveRtaFftSize}, {resLabel}, {chartStyleLabel}, {temporalLabel}, {levelLabel}, {fps} FPS{sourceSuffix} · {AmbientRtaLiveHotkeyHint}{fallback}";
        }

        // Raw resolution is unbanded, so its line adds a warning that the trace may look jumpy.
        if (SelectedRtaDisplayResolution == RtaDisplayResolution.Raw)
        {
            return $"RTA display: {levelLabel}, {resLabel}, {lineLabel}, may appear jumpy — {temporalLabel}, {RtaChartFps} FPS";
        }

        return $"RTA display: {levelLabel}, {resLabel}, {lineLabel}, {temporalLabel}, {RtaChartFps} FPS";
    }

    /// <summary>
    /// Maps a sweep smoothing label onto the chart resolution. It does nothing while a sync is in
    /// progress, for labels the helper cannot map, or when the resolution already matches. Setting
    /// the flag makes the other sync methods here return early, so this change is not echoed back.
    /// The finally block clears the flag even if the setter throws.
    /// </summary>
    internal void SyncRtaDisplayResolutionFromSweepSmoothing(string? sweepSmoothingLabel)
    {
        if (_syncingChartOctaveResolution)
        {
            return;
        }

        if (!RtaDisplayResolutionHelper.TryMapFromSweepSmoothingLabel(sweepSmoothingLabel, out var resolution))
        {
            return;
        }

        if (resolution == SelectedRtaDisplayResolution)
        {
            return;
        }

        _syncingChartOctaveResolution = true;
        try
        {
            SelectedRtaDisplayResolution = resolution;
        }
        finally
        {
            _syncingChartOctaveResolution = false;
        }
    }

    /// <summary>
    /// Pushes the chart resolution back as a sweep smoothing label, but only when a valid sweep
    /// exists and no sync is running. Labels are compared ordinally to skip writes that would
    /// change nothing.
    /// </summary>
    internal void EnsureSweepSmoothingMatchesChartOctaveSelection()
    {
        if (_syncingChartOctaveResolution || !LastSweepValid)
        {
            return;
        }

        var label = RtaDisplayResolutionHelper.ToSweepSmoothingLabel(SelectedRtaDisplayResolution);
        if (string.Equals(SelectedSweepDisplaySmoothing, label, StringComparison.Ordinal))
        {
            return;
        }

        _syncingChartOctaveResolution = true;
        try
        {
            SelectedSweepDisplaySmoothing = label;
        }
        finally
        {
            _syncingChartOctaveResolution = false;
        }
    }

    /// <summary>
    /// Writes the matching sweep label under the reentrancy flag. It refreshes the sweep display
    /// only if a valid sweep exists or the measured series came from a sweep. The refresh order is:
    /// update the comparison mode, drop the toolbar cache, redraw the magnitude at once, then queue
    /// the slower phase-only smoothing refresh tagged with the resolution.
    /// </summary>
    private void ApplyChartOctaveResolutionToSweepDisplay(RtaDisplayResolution resolution)
    {
        if (_syncingChartOctaveResolution)
        {
            return;
        }

        var label = RtaDisplayResolutionHelper.ToSweepSmoothingLabel(resolution);
        if (!string.Equals(SelectedSweepDisplaySmoothing, label, StringComparison.Ordinal))
        {
            _syncingChartOctaveResolution = true;
            try
            {
                SelectedSweepDisplaySmoothing = label;
            }
            finally
            {
                _syncingChartOctaveResolution = false;
            }
        }

        if (!LastSweepValid && _measuredSeriesSource != MeasuredSeriesSourceKind.SweepMeasured)
        {
            return;
        }

        UpdateSweepDisplayComparisonModeFromCurrentOptions();
        InvalidatePhaseDisplayToolbarRefreshCache();
        ZenveTecDiag.Log(
            $"[PhaseDisplay] Chart octave -> {RtaDisplayResolutionHelper.ToLogLabel(resolution)} (sweep smooth={SelectedSweepDisplaySmoothing})");
        ApplySweepOctaveDisplayImmediate();
        QueueSweepPhaseOnlySmoothingRefresh("ChartOctave=" + RtaDisplayResolutionHelper.ToLogLabel(resolution));
    }

    /// <summary>
    /// Has no effect without a valid sweep or a plot. It redraws the magnitude series with light
    /// invalidation, leaves the dB axis as it is, and logs the elapsed milliseconds with the point
    /// count.
    /// </summary>
    internal void ApplySweepOctaveDisplayImmediate()
    {
        if (!LastSweepValid || AnalysisPlot is null)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        ApplySweepMagnitudeSeriesToChart(adjustDbAxis: false, useLightInvalidation: true);
        AnalysisPlot.InvalidatePlot(updateData: false);
        sw.Stop();
        ZenveTecDiag.Log(
            $"[Chart] sweep octave magnitude immediate smooth={SelectedSweepDisplaySmoothing} " +
            $"points={_lastMeasuredFreq?.Length ?? 0} ms={sw.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Raises change notifications for every visibility property tied to chart octave or RTA chart
    /// state. Callers use it after the measured series or its source changes.
    /// </summary>
    internal void NotifyRtaChartOctaveSelectorChanged()
    {
        OnPropertyChanged(nameof(ShowRtaChartOctaveSelector));
        OnPropertyChanged(nameof(ShowRtaChartCornerControls));
        OnPropertyChanged(nameof(ShowRtaChartCornerControlsOnPlot));
        OnPropertyChanged(nameof(ShowRtaBandScreenshotLabelOnPlot));
        OnPropertyChanged(nameof(ShowRtaLiveChartDisplaySelectors));
        OnPropertyChanged(nameof(ShowAnalysisBottomChartTitleBadge));
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
    }

    public string? RtaDisplayPauseMessage => _rtaDisplayPauseMessage;

    /// <summary>
    /// In sweep result view, analysis never runs. When measuring or monitoring, it runs unless the
    /// mode is sweep, no measurement is running, and neither the pink live display nor the ambient
    /// mic monitor is wanted. Otherwise the skip is logged once per session id.
    /// </summary>
    private bool ShouldRunRtaFftAnalysis()
    {
        if (IsSweepResultViewActive())
        {
            return false;
        }

        if (IsMeasuring || _inputMonitorActive)
        {
            if (OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode) && !IsMeasuring && !IsPinkRtaLiveDisplayActive()
                && !IsPinkAmbientMicMonitorDesired())
            {
                return false;
            }

            return true;
        }

        var session = Volatile.Read(ref _rtaSessionId);
        if (session != _rtaChartSkipNotActiveLogged)
        {
            _rtaChartSkipNotActiveLogged = session;
            ZenveTecDiag.Log("[RTA] fft skipped reason=NotMeasuringOrMonitorOff");
        }

        return false;
    }

    /// <summary>
    /// True when the input monitor is on but nothing shows it: no measurement, ambient live RTA
    /// off, no live monitor chart, and the chart not frozen.
    /// </summary>
    private bool ShouldCacheAmbientRtaWhileHidden() =>
        !IsMeasuring
        && _inputMonitorActive
        && !AmbientRtaLiveEnabled
        && !IsLiveRtaMonitorChartActive()
        && !IsRtaChartFrozenAfterMeasure();

    /// <summary>
    /// Applies only to a pink-noise signal that is not measuring and has no valid sweep. It lifts
    /// the post-measure freeze and clears the pause message.
    /// </summary>
    internal void ApplyPinkIdleMonitorChartState()
    {
        if (!IsPinkNoiseSignalType(SelectedSignalType) || IsMeasuring)
        {
            return;
        }

        if (LastSweepValid)
        {
            return;
        }

        _freezeMeasuredUntilNextMeasure = false;
        ClearRtaDisplayPauseMessage();
    }

    /// <summary>
    /// The checks run in order, and the first match decides. The sidebar monitor overrides the
    /// post-measure freeze, and the freeze overrides the operator-mode policies. When the noise
    /// transfer-function chart is being published, the RTA chart is held back. A valid sweep with
    /// no live display active also blocks updates, so the sweep stays visible. Otherwise updates
    /// need an active measurement, or the monitor with ambient RTA on.
    /// </summary>
    private bool ShouldUpdateRtaMeasuredChart()
    {
        if (IsSweepResultViewActive())
        {
            return false;
        }

        if (IsSidebarLiveRtaMonitorActive())
        {
            return true;
        }

        if (IsRtaChartFrozenAfterMeasure())
        {
            return false;
        }

        if (OperatorMeasurementModePolicy.ShouldPublishLiveRtaChart(_operatorMeasurementMode, IsLiveRtaSplPipelineActive()))
        {
            return true;
        }
        if (OperatorMeasurementModePolicy.ShouldPublishPinkNoiseChart(_operatorMeasurementMode, IsMeasuring, IsPinkNoiseSignalType(SelectedSignalType)))
        {
            return true;
        }

        if (OperatorModeSeparationPolicy.ShouldPublishNoiseTfChart(
                _operatorMeasurementMode,
                IsNoiseTfPipelineActive(),
                IsPinkNoiseSignalType(SelectedSignalType)))
        {
            return false;
        }

        if (IsLiveRtaMonitorChartActive())
        {
            return true;
        }

        if (!IsMeasuring
            && LastSweepValid
            && !AmbientRtaLiveEnabled
            && !IsPinkRtaLiveDisplayActive()
            && !IsSidebarLiveRtaMonitorActive())
        {
            return false;
        }

        if (!IsMeasuring && !AmbientRtaLiveEnabled && !IsLiveRtaMonitorChartActive())
        {
            return false;
        }

        if (IsMeasuring)
        {
            return true;
        }

        if (_inputMonitorActive && AmbientRtaLiveEnabled)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Frozen only when the freeze flag is set, no measurement is running and the sidebar monitor
    /// is off. In addition, either the noise transfer-function mode or source applies, or neither
    /// ambient RTA nor the live SPL pipeline is running.
    /// </summary>
    private bool IsRtaChartFrozenAfterMeasure() =>
        _freezeMeasuredUntilNextMeasure &&
        !IsMeasuring &&
        !IsSidebarLiveRtaMonitorActive() &&
        (IsNoiseTfOperatorMode()
            || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured
            || (!AmbientRtaLiveEnabled && !IsLiveRtaSplPipelineActive()));

    /// <summary>
    /// Pink ambient RTA counts as active only outside noise transfer-function mode, with a pink
    /// signal and the monitor on. It also needs no measurement, ambient RTA enabled, and the chart
    /// not frozen.
    /// </summary>
    private bool IsPinkNoiseAmbientRtaActive() =>
        !IsNoiseTfOperatorMode() && IsPinkNoiseSignalType(SelectedSignalType)
        && _inputMonitorActive && !IsMeasuring
        && AmbientRtaLiveEnabled
        && !IsRtaChartFrozenAfterMeasure();

    /// <summary>
    /// The sidebar monitor rejects only a clipping mic. Other displays use the helper's stricter
    /// gate, picked by whether a pink-noise measurement is active.
    /// </summary>
    internal bool IsRtaSignalTrustedForLiveDisplay(LiveSignalBand micBand)
    {
        if (IsSidebarLiveRtaMonitorActive())
        {
            return micBand != LiveSignalBand.Clip;
        }

        return IsPinkNoiseMeasureActive()
            ? RtaDisplaySignalGateHelper.IsMicTrustedForRtaDisplay(micBand)
            : RtaDisplaySignalGateHelper.IsMicTrustedForAmbientRtaDisplay(micBand);
    }

    /// <summary>
    /// Uses an ordinal compare so the change notification fires only when the text really changes.
    /// Clearing stores an empty string, not null.
    /// </summary>
    private void SetRtaDisplayPauseMessage(string? message)
    {
        if (string.Equals(_rtaDisplayPauseMessage, message, StringComparison.Ordinal))
        {
            return;
        }

        _rtaDisplayPauseMessage = message;
        OnPropertyChanged(nameof(RtaDisplayPauseMessage));
    }

    private void ClearRtaDisplayPauseMessage() => SetRtaDisplayPauseMessage(string.Empty);

    /// <summary>
    /// Suppresses repeats of the same stale sequence number. A different sequence logs again.
    /// </summary>
    private void LogRtaStaleSequenceOnce(long sequence)
    {
        if (sequence == _rtaStaleSequenceLogged)
        {
            return;
        }

        _rtaStaleSequenceLogged = sequence;
        ZenveTecDiag.Log($"[RTA] skipped stale latest window sequence={sequence}");
    }

    /// <summary>
    /// Logs and sets the pause message once per session, so the frame counts shown are those from
    /// the first call in that session.
    /// </summary>
    private void LogRtaWarmingUpOnce(int availableFrames, int requiredFrames)
    {
        var session = Volatile.Read(ref _rtaSessionId);
        if (session == _rtaWarmingUpLogged)
        {
            return;
        }

        _rtaWarmingUpLogged = session;
        ZenveTecDiag.Log($"[RTA] warmingUp availableFrames={availableFrames} required={requiredFrames}");
        SetRtaDisplayPauseMessage($"RTA warming up… {availableFrames}/{requiredFrames} frames");
    }

    /// <summary>
    /// Logs both the mic-invalid skip and the skipped relative normalization once per session id.
    /// </summary>
    private void LogRtaMicInvalidDisplayOnce(LiveSignalBand micBand)
    {
        var session = (int)Volatile.Read(ref _rtaSessionId);
        if (session == _rtaMicInvalidDisplayLoggedSession)
        {
            return;
        }

        _rtaMicInvalidDisplayLoggedSession = session;
        ZenveTecDiag.Log(
            "[RTA] skipped display reason=MicInvalid micState=" +
            RtaDisplaySignalGateHelper.ToLogMicState(micBand));
        ZenveTecDiag.Log("[RTA] relativeNormalize skipped reason=NoTrustedSignal");
    }

    /// <summary>
    /// Any exception from clearing the capture queue is swallowed, so the rest of the reset still
    /// runs.
    /// </summary>
    private void ResetRtaPipelineForPinkMeasureStart()
    {
        try
        {
            _audioEngine.CaptureSampleQueue.Clear();
        }
        catch
        {
        }

        // Rewinds the once-only log markers and the last analysed sequence, so the new measurement
        // logs afresh and is not compared with old sequences.
        Volatile.Write(ref _lastRtaAnalyzedSequence, -1);
        _rtaStaleSequenceLogged = -1;
        _rtaWarmingUpLogged = -1;
        _rtaMicInvalidDisplayLoggedSession = 0;
        _rtaLastChartSkipLoggedKey = null;
        _rtaLastChartAppliedTicks = 0;
        // Bumps the same UI dispatch generation counter that ScheduleRtaLiveUiWake increments on
        // each post.
        Interlocked.Increment(ref _rtaUiDispatchGeneration);
        _freezeMeasuredUntilNextMeasure = false;
        ClearRtaDisplayPauseMessage();
        ResetRtaDisplaySmoothState(resetChartThrottle: false);

        ResetPinkRtaChartPaintSession();
        ClearPinkRtaAveragedRawCapture();
        ResetPinkMeasureVisualDisplayState();
        ResetRtaMeasureAccumulator("pink_measure_start");

        // Drops every cached measured and solver series and marks the source as None. The selector
        // notifications that follow then see the cleared state.
        _lastMeasuredFreq = null;
        _lastMeasuredDisplayCanonicalDb = null;
        _lastMeasuredDisplayUncalibratedDb = null;
        _lastMeasuredDb = null;
        _lastMeasuredCoherenceGamma2 = null;
        _lastMeasuredRawFreq = null;
        _lastMeasuredRawDb = null;
        _lastSolverMeasuredFreq = null;
        _lastSolverMeasuredDb = null;
        _measuredSeriesSource = MeasuredSeriesSourceKind.None;
        NotifyRtaChartOctaveSelectorChanged();

        if (AnalysisPlot is not null)
        {
            ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);
        }

        // The log records the selected profile's FFT size, not the effective profile's.
        var spec = RtaAnalysisProfileHelper.GetSpec(SelectedRtaAnalysisProfile);
        ZenveTecDiag.Log(
            $"[RTA] reset reason=PinkMeasureStart profile={RtaAnalysisProfileHelper.ToLogLabel(SelectedRtaAnalysisProfile)} " +
            $"fftSize={spec.FftSize} displayLineMode={RtaDisplayLineModeHelper.ToLogLabel(SelectedRtaDisplayLineMode)}");
    }

    /// <summary>
    /// Fast live display covers the sidebar SPL monitor and the noise transfer-function underlay.
    /// </summary>
    internal bool IsLiveRtaSplFastDisplayActive() =>
        IsSidebarLiveRtaMonitorActive() || IsNoiseTfRtaUnderlayActive();

    internal bool IsPinkRtaLiveFastDisplayActive() =>
        IsPinkNoiseSignalType(SelectedSignalType)
        && !IsMeasuring
        && IsPinkRtaLiveDisplayActive();

    internal bool IsPinkRtaHighRefreshDisplayActive() =>
        IsPinkRtaLiveFastDisplayActive() || IsPinkRtaMeasureVisualActive() || IsLiveRtaSplFastDisplayActive();

    /// <summary>
    /// Measure visuals always use MeasureSmoothFast. The pink live fast display maps Slow or Inf to
    /// MeasureSmoothFast and every other speed to Fast. For example, a selected "Medium" becomes
    /// "Fast" there, but is returned as is elsewhere.
    /// </summary>
    internal string ResolveEffectiveRtaTemporalSpeedForDisplay()
    {
        if (IsPinkRtaMeasureVisualActive())
        {
            return "MeasureSmoothFast";
        }

        if (IsPinkRtaLiveFastDisplayActive())
        {
            if (string.Equals(SelectedRtaChartTemporalSpeed, "Slow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SelectedRtaChartTemporalSpeed, "Inf", StringComparison.OrdinalIgnoreCase))
            {
                return "MeasureSmoothFast";
            }

            return "Fast";
        }

        return SelectedRtaChartTemporalSpeed;
    }

    /// <summary>
    /// Any high-refresh pink or live SPL display forces the Fast profile, whatever profile is
    /// selected.
    /// </summary>
    internal RtaAnalysisProfile ResolveRequestedRtaAnalysisProfileForLive()
    {
        if (IsPinkRtaHighRefreshDisplayActive())
        {
            return RtaAnalysisProfile.Fast;
        }

        return SelectedRtaAnalysisProfile;
    }

    internal void ApplyEffectiveRtaTemporalSmoothingForDisplay() =>
        RtaChartTemporalAveragingHelper.Apply(_rtaSpectrumDisplaySmoother, ResolveEffectiveRtaTemporalSpeedForDisplay());

    /// <summary>
    /// Reapplies temporal smoothing, resets the redraw throttle and smoothing state, then retunes
    /// the UI render throttles.
    /// </summary>
    internal void NotifyPinkRtaLiveFastDisplayChanged()
    {
        ApplyEffectiveRtaTemporalSmoothingForDisplay();
        ResetRtaChartRedrawThrottle();
        ResetRtaDisplaySmoothState(resetChartThrottle: false);
        ApplyUiRenderThrottleIntervals();
    }

    /// <summary>
    /// Does the same as the pink variant and also retimes the live render timer, but only when that
    /// timer exists and is enabled.
    /// </summary>
    internal void NotifyLiveRtaFastDisplayChanged()
    {
        ApplyEffectiveRtaTemporalSmoothingForDisplay();
        ResetRtaChartRedrawThrottle();
        ResetRtaDisplaySmoothState(resetChartThrottle: false);
        ApplyUiRenderThrottleIntervals();
        if (_liveRtaRenderTimer?.IsEnabled == true)
        {
            _liveRtaRenderTimer.Interval = TimeSpan.FromMilliseconds(ResolveLiveRtaRenderIntervalMs());
        }
    }

    /// <summary>
    /// The noise transfer-function underlay always paints bars only. The sidebar monitor does so
    /// only when the Bar spectrum view is selected.
    /// </summary>
    internal bool IsLiveRtaBarOnlyChartPaint() =>
        (IsSidebarLiveRtaMonitorActive() || IsNoiseTfRtaUnderlayActive())
        && (IsNoiseTfRtaUnderlayActive() || SelectedLiveRtaSpectrumView == LiveRtaSpectrumViewKind.Bar);

    /// <summary>
    /// Each call replaces the pending payload, so the drain draws only the latest one. When
    /// TryRequestPost returns false, no new post is made and the pending drain picks up this
    /// payload. Without an application dispatcher, the drain runs synchronously on the calling
    /// thread. Otherwise it is queued at Render priority with the wake session captured at post
    /// time.
    /// </summary>
    private void ScheduleRtaLiveUiWake(RtaLiveUiWakePayload payload)
    {
        Interlocked.Exchange(ref _rtaLiveUiWakePayload, payload);
        Interlocked.Increment(ref _rtaUiDispatchGeneration);

        if (!_rtaUiWake.TryRequestPost())
        {
            return;
        }

        UiPerformanceCounters.RecordDispatcherPost();
        UiPerformanceCounters.RecordRenderClosurePost();
        var sessionAtPost = _rtaUiWake.Session;

        var app = Application.Current;
        if (app?.Dispatcher is null)
        {
            DrainRtaLiveUiWake(sessionAtPost);
            return;
        }

        app.Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            new Action(() => DrainRtaLiveUiWake(sessionAtPost)));
    }

    /// <summary>
    /// TryBeginExecute can reject a drain scheduled under an older wake session. The payload is
    /// then skipped if it belongs to an old RTA session, is cancelled, or arrives when listening
    /// has stopped. The finally block reposts with the current wake session when
    /// EndExecuteAndShouldRepost reports true, so a request made during the drain is not lost.
    /// </summary>
    private void DrainRtaLiveUiWake(long sessionAtSchedule)
    {
        if (!_rtaUiWake.TryBeginExecute(sessionAtSchedule, out var sessionAfter))
        {
            return;
        }

        try
        {
            var payload = Volatile.Read(ref _rtaLiveUiWakePayload);
            if (payload is null)
            {
                return;
            }

            if (payload.SessionId != Volatile.Read(ref _rtaSessionId))
            {
                UiPerformanceCounters.RecordStaleSessionRenderSkipped();
                return;
            }

            if (payload.Token.IsCancellationRequested || !IsRtaListening)
            {
                return;
            }

            ApplyRtaLiveUiWakePayload(payload);
        }
        finally
        {
            if (_rtaUiWake.EndExecuteAndShouldRepost(sessionAfter))
            {
                UiPerformanceCounters.RecordDispatcherPost();
                UiPerformanceCounters.RecordRenderClosurePost();
                var nextSession = _rtaUiWake.Session;
                var app = Application.Current;
                if (app?.Dispatcher is null)
                {
                    DrainRtaLiveUiWake(nextSession);
                }
                else
                {
                    app.Dispatcher.BeginInvoke(
                        DispatcherPriority.Render,
                        new Action(() => DrainRtaLiveUiWake(nextSession)));
                }
            }
        }
    }
}
