/*
 * Drives the live RTA chart on the UI thread and keeps its view state. A render tick passes
 * several gates: a chart consumer must be active, the render scheduler must allow a frame now, and
 * the frame buffer must hold a frame. It then opens a render session, eases the displayed band
 * levels toward the newest frame, and turns them into display magnitudes. Those are painted as
 * canvas bars, OxyPlot bars or a line, and the timings are recorded. The painters share scratch
 * buffers, a geometry key, cached bar geometry and a cached measured line, so steady frames reuse
 * objects. Around this, FFT frames are reduced to bands, and the spectrum controls get their
 * visibility, localized labels and throttled logs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Render tick handler. It has cheap early exits before a session is opened, so nothing
        /// needs to be ended on those paths.
        /// </summary>
        private void OnLiveRtaRenderTick(object? sender, EventArgs e)
        {
            // A hidden-tab skip is counted only when a plot exists. When there is no plot, there
            // is nothing to skip.
            if (!IsLiveRtaChartConsumerActive() || AnalysisPlot == null)
            {
                RecordHiddenTabRenderSkippedIf(AnalysisPlot != null);
                return;
            }

            // The scheduler paces rendering by the UI performance mode. pendingSkipped reports how
            // many ticks were dropped and is later added to the skipped-frame count in the perf
            // snapshot.
            if (!_liveRtaRenderScheduler.ShouldRenderNow(UiPerformance.Mode, out var pendingSkipped))
                return;
            // Peeks at the newest frame rather than taking it. The buffer is only marked rendered
            // after a frame has been applied.
            if (!_liveRtaRenderFrameBuffer.TryPeekLatest(out var targetCenterHz, out var targetLevelDb,
                    out var fftSkipped, out var latestFrameAgeMs))
            {
                UiPerformanceCounters.RecordRenderNoNewFrameSkipped();
                return;
            }
            // From here on, the session returned by TryBeginLiveRtaRender must be closed, either
            // by EndLiveRtaRender or by AbortLiveRtaRenderWithoutComplete.
            if (!TryBeginLiveRtaRender(out var renderStartTicks, out var renderSession))
                return;
            try
            {
                // The session changed after the render began, so the frame belongs to an outdated
                // session. It is dropped and counted as stale rather than painted.
                if (renderSession != LiveRtaRenderSession)
                {
                    AbortLiveRtaRenderWithoutComplete(renderSession);
                    UiPerformanceCounters.RecordStaleSessionRenderSkipped();
                    return;
                }

                OnLiveRtaRenderTickCore(targetCenterHz, targetLevelDb, pendingSkipped, fftSkipped,
                    latestFrameAgeMs, renderStartTicks, renderSession);
            }
            catch
            {
                // Any exception in the core still closes the session with an abort before it is
                // rethrown. This keeps the begin/end pairing intact.
                AbortLiveRtaRenderWithoutComplete(renderSession);
                throw;
            }
        }

        /// <summary>
        /// Performs one render. Every normal return either aborts the session (interpolation
        /// failed, or the session went stale) or ends it with EndLiveRtaRender as its final step.
        /// </summary>
        private void OnLiveRtaRenderTickCore(
            double[] targetCenterHz,
            double[] targetLevelDb,
            int pendingSkipped,
            int fftSkipped,
            double latestFrameAgeMs,
            long renderStartTicks,
            long renderSession)
        {
            var allocSampleStart = LiveRtaPerfDiagnostics.BeginRenderFrameAllocSample();
            var renderSw = Stopwatch.StartNew();
            var plotModelRecreated = false;
            var axesRecreated = false;
            var barsRecreated = false;
            var plotInvalidateMs = 0.0;
            var prepareMs = 0.0;

            // The lerp factor depends on the selected averaging depth and the UI mode. The
            // displayed levels therefore move only part of the way toward the target on each tick.
            var alpha = LiveRtaDisplayLerpState.ResolveLerpAlpha(
                SelectedLiveRtaSpectrumAverage,
                UiPerformance.Mode);
            // If the interpolator cannot step, for example when the target shape does not fit its
            // state, the frame is aborted and nothing is drawn.
            if (!_liveRtaDisplayLerp.TryStepTowardTarget(targetCenterHz, targetLevelDb, alpha,
                    out var lerpedLevelDb))
            {
                AbortLiveRtaRenderWithoutComplete(renderSession);
                return;
            }

            // The session is checked a second time after interpolation, so a session change seen
            // here still prevents painting.
            if (renderSession != LiveRtaRenderSession)
            {
                AbortLiveRtaRenderWithoutComplete(renderSession);
                UiPerformanceCounters.RecordStaleSessionRenderSkipped();
                return;
            }

            var prepareSw = Stopwatch.StartNew();
            // prepareMs covers building the magnitudes, painting and plot invalidation together.
            // plotInvalidateMs separately reports only the invalidate call.
            var renderOk = ApplyLiveRtaRenderedFrame(targetCenterHz, lerpedLevelDb,
                ref plotModelRecreated, ref axesRecreated, ref barsRecreated, out plotInvalidateMs);
            prepareSw.Stop();
            prepareMs = prepareSw.Elapsed.TotalMilliseconds;

            if (plotModelRecreated)
                UiPerformanceCounters.RecordPlotModelRebuild();
            if (barsRecreated)
                UiPerformanceCounters.RecordSeriesRebuild();

            // renderOk reaches only these diagnostics and the render log below; it does not change
            // control flow.
            RtaLiveDiagnostics.LogChartThrottled(targetCenterHz.Length, renderOk, (long)Math.Round(latestFrameAgeMs));
            RtaLiveDiagnostics.NoteChartUpdated(targetCenterHz.Length, renderOk);
            _liveRtaRenderFrameBuffer.MarkRendered();

            renderSw.Stop();
            // The feedback watcher prefers the pre-offset display buffer, which holds levels
            // before the auto-fit view offset. When that buffer's length does not match the band
            // count, it falls back to the interpolated levels.
            var feedbackDisplayDb = _liveRtaDisplayBandDbPreOffset.Length == targetCenterHz.Length
                ? _liveRtaDisplayBandDbPreOffset
                : lerpedLevelDb;
            UpdateFeedbackWatchFromDisplayedThrottled(feedbackDisplayDb, targetCenterHz);
            // The peak overlay reads the chart scratch buffer that the painter just filled, so it
            // sees exactly the magnitudes that were drawn.
            UpdateLiveRtaFeedbackPeakChartOverlay(targetCenterHz, _liveRtaChartMagsScratch);

            var uiMeasured = _liveRtaRenderScheduler.EstimateUiFps();
            var fftMeasured = _liveRtaRenderScheduler.EstimateFftFps();
            // Ticks dropped by the scheduler and frames dropped at the FFT side are combined into
            // one skipped count for this tick.
            var skippedThisTick = pendingSkipped + fftSkipped;
            // Uses the application's dispatcher when there is one, otherwise the current thread's
            // dispatcher, for the queue-length probe.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            // UiFps falls back to the configured render rate when the measured rate is 1.0 or
            // below. For example, a measured 0.4 fps at startup is reported as the mode's target
            // rate instead.
            LiveRtaPerfDiagnostics.Record(new LiveRtaPerfSnapshot(
                FftFps: fftMeasured,
                UiFps: uiMeasured > 1.0 ? uiMeasured : _liveRtaRenderScheduler.ResolveRenderFps(UiPerformance.Mode),
                RenderMs: renderSw.Elapsed.TotalMilliseconds,
                BarUpdateMs: prepareMs,
                PlotInvalidateMs: plotInvalidateMs,
                SkippedFrames: skippedThisTick,
                Bands: targetCenterHz.Length,
                AvgDepth: SelectedLiveRtaSpectrumAverage,
                PlotModelRecreated: plotModelRecreated,
                AxesRecreated: axesRecreated,
                BarsRecreated: barsRecreated,
                DispatcherQueue: LiveRtaDispatcherProbe.TryGetPendingCount(dispatcher),
                LatestFrameAgeMs: (long)Math.Round(latestFrameAgeMs),
                UiMode: UiPerformance.Mode,
                AllocatedBytesPerSec: 0,
                Gen0Collections: 0,
                FrameAllocBytes: 0L), allocSampleStart);
            PerformanceModuleProfiler.Record(PerformanceMonitorModule.ChartRender,
                renderSw.Elapsed.TotalMilliseconds);
            // The status UI refresh is not forced, so NotifyLiveRtaStatusUi throttles it to at
            // most once every 500 ms, even though this runs every frame.
            NotifyLiveRtaStatusUi(force: false);
            LiveRtaRenderDiagnostics.LogRenderThrottled(
                _liveRtaRenderScheduler.SnapshotStats(UiPerformance.Mode, targetCenterHz.Length,
                    renderSw.Elapsed.TotalMilliseconds),
                renderOk,
                plotModelRecreated,
                ShouldUseFastLiveRtaCanvasRenderer() ? "Canvas" : "OxyPlotAnnotation");
            EndLiveRtaRender(renderStartTicks, renderSession);
        }

        /// <summary>
        /// Rebuilds the status text from the performance mode, the averaging depth and the mode's
        /// render rate. It only updates the backing field.
        /// </summary>
        internal void RebuildLiveRtaDisplayStatusLine()
        {
            var renderFps = _liveRtaRenderScheduler.ResolveRenderFps(UiPerformance.Mode);
            _liveRtaDisplayStatusLine = LiveRtaSpectrumViewHelper.FormatPerformanceModeStatusLine(
                UiPerformance.Mode,
                SelectedLiveRtaSpectrumAverage,
                renderFps);
        }

        /// <summary>
        /// Throttles status property notifications to one every 500 ms unless force is set. A zero
        /// timestamp means none has been sent yet, so the first call always goes through.
        /// </summary>
        internal void NotifyLiveRtaStatusUi(bool force)
        {
            var now = Environment.TickCount64;
            if (!force && _lastLiveRtaStatusUiNotifyTicks > 0 &&
                now - _lastLiveRtaStatusUiNotifyTicks < 500)
                return;
            // The timestamp is updated before the snapshot is read. This call therefore counts
            // toward the throttle even when no snapshot exists yet.
            _lastLiveRtaStatusUiNotifyTicks = now;
            var snapshot = LiveRtaPerfDiagnostics.LastSnapshot;
            // When no perf snapshot has been recorded, the previous overlay text is kept, but all
            // three properties are still raised.
            if (snapshot != null)
                _liveRtaPerfStatusLine = LiveRtaPerfDiagnostics.FormatStatusOverlay(snapshot);
            OnPropertyChanged(nameof(LiveRtaPerfStatusLine));
            OnPropertyChanged(nameof(ShowLiveRtaPerfStatusLine));
            OnPropertyChanged(nameof(RtaDisplayStatusLine));
        }

        /// <summary>
        /// Picks the painter for the frame. The order is: noise TF underlay (canvas, then OxyPlot
        /// bars), then canvas bars, then OxyPlot bars, then the line. barsRecreated is not reset
        /// here, so it keeps whatever value the caller passed in.
        /// </summary>
        private bool ApplyLiveRtaRenderedFrame(
            double[] centerHz,
            double[] levelDb,
            ref bool plotModelRecreated,
            ref bool axesRecreated,
            ref bool barsRecreated,
            out double plotInvalidateMs)
        {
            plotInvalidateMs = 0.0;
            plotModelRecreated = false;
            axesRecreated = false;

            // An empty frame, or centers and levels of different lengths, draws nothing and
            // returns false.
            if (AnalysisPlot == null || centerHz.Length == 0 || centerHz.Length != levelDb.Length)
                return false;

            // This call fills both the pre-offset buffer and the chart scratch buffer. The stored
            // display levels below refer to the pre-offset buffer, not to chartMags.
            var chartMags = BuildLiveRtaChartMagnitudesForRender(levelDb, centerHz, SplOffsetDb);

            _liveRtaDisplayCenterHz = centerHz;
            _liveRtaDisplayLevelDb = _liveRtaDisplayBandDbPreOffset;

            // The underlay path starts again from the raw interpolated levels, not the display
            // pipeline output. It overwrites the chart scratch buffer with the underlay-mapped
            // values.
            if (IsNoiseTfRtaUnderlayActive())
            {
                EnsureLiveRtaChartScratch(levelDb.Length);
                Array.Copy(levelDb, _liveRtaChartMagsScratch, levelDb.Length);
                NoiseTfRtaUnderlayMapper.MapLevelsInPlace(_liveRtaChartMagsScratch);
                chartMags = _liveRtaChartMagsScratch;
                // The canvas renderer is tried first; when it declines, the OxyPlot bar painter
                // draws the underlay.
                if (TryApplyLiveRtaCanvasBarRenderedFrame(centerHz, chartMags, ref barsRecreated,
                        out plotInvalidateMs, underlay: true))
                    return true;
                return ApplyLiveRtaBarRenderedFrame(centerHz, chartMags, ref barsRecreated, out plotInvalidateMs,
                    underlay: true);
            }

            // The fast canvas renderer is used only for bar-only paint and only when it accepts
            // the frame. Otherwise the OxyPlot bar painter below takes over.
            if (IsLiveRtaBarOnlyChartPaint() && ShouldUseFastLiveRtaCanvasRenderer() &&
                TryApplyLiveRtaCanvasBarRenderedFrame(centerHz, chartMags, ref barsRecreated, out plotInvalidateMs))
                return true;

            if (IsLiveRtaBarOnlyChartPaint())
                return ApplyLiveRtaBarRenderedFrame(centerHz, chartMags, ref barsRecreated, out plotInvalidateMs);

            return ApplyLiveRtaLineRenderedFrame(centerHz, chartMags, out plotInvalidateMs);
        }

        /// <summary>
        /// Paints bars on the OxyPlot model. Bar geometry is rebuilt only when the geometry key or
        /// the cached bar count changes; on every other frame only the bar heights are updated.
        /// </summary>
        private bool ApplyLiveRtaBarRenderedFrame(double[] centerHz, double[] chartMags,
            ref bool barsRecreated, out double plotInvalidateMs, bool underlay = false)
        {
            plotInvalidateMs = 0.0;
            if (AnalysisPlot == null)
                return false;

            // NOISE_TF underlay uses a -24 dB baseline; normal RTA live uses the applied axis minimum or -84.
            var baseline = underlay
                ? -24.0
                : (double.IsFinite(_rtaMagnitudeAxisAppliedMin)
                    ? _rtaMagnitudeAxisAppliedMin
                    : -84.0);

            // The bar edges come from the spectrum processor's band cache, not from the centers
            // passed in.
            var cache = _liveRtaSpectrumProcessor.BandCache;
            // The paint order is part of the geometry key: 1 for normal bars, 3 for underlay bars,
            // and 2 for the line painter. Switching between these modes therefore always counts as
            // a geometry change.
            var paintOrder = underlay ? 3 : 1;
            var geometryKey = LiveRtaGeometryKey.Create(cache.Bands.Count, baseline, paintOrder, 1);
            UiPerformanceCounters.RecordGeometryCheck();
            // A zero cached count, as set by InvalidateLiveRtaBarGeometry or by the line painter,
            // forces a rebuild even when the key matches. For example, 31 bands with a cached
            // count of 0 triggers a rebuild.
            var geometryChanged = geometryKey != _liveRtaGeometryKey || _liveRtaCachedBarGeometryCount != cache.Bands.Count;
            if (geometryChanged)
            {
                UiPerformanceCounters.RecordGeometryChanged();
                // The geometry array is reallocated only when the band count changes. Otherwise
                // its entries are overwritten in place.
                if (_liveRtaCachedBarGeometry.Length != cache.Bands.Count)
                    _liveRtaCachedBarGeometry = new RtaVerticalBarPlotHelper.BarGeometry[cache.Bands.Count];

                for (var i = 0; i < cache.Bands.Count; i++)
                {
                    var b = cache.Bands[i];
                    _liveRtaCachedBarGeometry[i] = new RtaVerticalBarPlotHelper.BarGeometry(b.LowHz, b.HighHz);
                }

                RtaVerticalBarPlotHelper.EnsureBarGeometry(AnalysisPlot, _liveRtaCachedBarGeometry, baseline);
                _liveRtaCachedBarGeometryCount = _liveRtaCachedBarGeometry.Length;
                _liveRtaGeometryKey = geometryKey;
                barsRecreated = true;
                UiPerformanceCounters.RecordGeometryRebuild();
            }
            RtaVerticalBarPlotHelper.UpdateBarLevels(AnalysisPlot, chartMags, baseline);
            // The return value is true when the cached geometry was reused and false when it was
            // rebuilt on this frame.
            var plotModelRecreated = !geometryChanged;
            if (!underlay)
            {
                _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
                // The flag ensures the measured line is hidden only once while bars are shown, not
                // on every frame.
                if (!_liveRtaMeasuredLineHidden)
                {
                    AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, false, deferPlotInvalidation: true);
                    _liveRtaMeasuredLineHidden = true;
                }
            }
            else if (_liveRtaMeasuredLineHidden)
            {
                AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, true, deferPlotInvalidation: true);
                _liveRtaMeasuredLineHidden = false;
            }
            var invalidateSw = Stopwatch.StartNew();
            // Visibility changes above defer their invalidation, so this single non-full
            // invalidate redraws everything for the frame.
            InvalidatePlotWithTelemetry(AnalysisPlot, fullRedraw: false,
                UiPlotInvalidateKind.LiveRta);
            invalidateSw.Stop();
            plotInvalidateMs = invalidateSw.Elapsed.TotalMilliseconds;
            return plotModelRecreated;
        }

        /// <summary>
        /// Reallocates the chart scratch buffer only when the band count changes. Steady frames
        /// reuse it, and its old contents are not cleared.
        /// </summary>
        private void EnsureLiveRtaChartScratch(int bandCount)
        {
            if (_liveRtaChartMagsScratch.Length != bandCount)
                _liveRtaChartMagsScratch = new double[bandCount];
        }

        /// <summary>
        /// Same sizing rule for the pre-offset display buffer. It is reused across frames while the
        /// band count stays the same.
        /// </summary>
        private void EnsureLiveRtaDisplayBandScratch(int bandCount)
        {
            if (_liveRtaDisplayBandDbPreOffset.Length != bandCount)
                _liveRtaDisplayBandDbPreOffset = new double[bandCount];
        }

        /// <summary>
        /// Builds the chart magnitudes for a live RTA frame into reusable scratch buffers.
        /// The startup-mic context is built in place; other contexts go through BuildRtaChartDisplayMagnitudes.
        /// </summary>
        private double[] BuildLiveRtaChartMagnitudesForRender(
            double[] levelDb, double[] centerHz, double splOffsetDb)
        {
            // Both buffers are sized to the level count before either branch writes into them.
            EnsureLiveRtaDisplayBandScratch(levelDb.Length);
            EnsureLiveRtaChartScratch(levelDb.Length);

            // Startup-mic context: the levels are built in the pre-offset buffer, and the auto-fit
            // offset is then applied only to the copy that is drawn.
            if (IsStartupMicRtaChartContext())
            {
                BuildLiveRtaStartupChartMagsInPlace(levelDb, centerHz, splOffsetDb, _liveRtaDisplayBandDbPreOffset);
                // The auto-fit estimate reads the pre-offset levels, so the view offset it chooses
                // never feeds back into its own input.
                TryUpdateLiveRtaAutoFitViewOffset(_liveRtaDisplayBandDbPreOffset, centerHz);
                // Offsets smaller than 1e-9 dB are treated as zero, and the levels are copied
                // unchanged.
                if (_chartDisplayAutoFitEnabled && Math.Abs(ChartDisplayAutoFitOffsetDb) > 1e-9)
                    LiveRtaAutoFitViewHelper.ApplyViewOffsetToVisualBuffer(_liveRtaDisplayBandDbPreOffset,
                        _liveRtaChartMagsScratch, ChartDisplayAutoFitOffsetDb);
                else
                    Array.Copy(_liveRtaDisplayBandDbPreOffset, _liveRtaChartMagsScratch, levelDb.Length);
                return _liveRtaChartMagsScratch;
            }

            // Outside the startup-mic context, both buffers receive the same magnitudes.
            // Pre-offset and drawn levels are then identical.
            var chartMags = BuildRtaChartDisplayMagnitudes(levelDb, centerHz, splOffsetDb, out _);
            Array.Copy(chartMags, _liveRtaChartMagsScratch, chartMags.Length);
            Array.Copy(chartMags, _liveRtaDisplayBandDbPreOffset, chartMags.Length);
            return _liveRtaChartMagsScratch;
        }

        /// <summary>
        /// Builds startup-mic RTA chart levels into dest:
        /// trusted-signal gate, relative normalize, optional leveled offset consume,
        /// SPL + chart offset adds, optional Smaart visual scale; element-wise, allocation free.
        /// </summary>
        private void BuildLiveRtaStartupChartMagsInPlace(double[] absoluteDb, double[] freqHz, double splOffsetDb, double[] dest)
        {
            // The steps run in a fixed order: copy, normalize, consume auto-level, add offsets,
            // then the optional visual scale. Normalization runs before the offsets so the added
            // dB values are not normalized away.
            LiveRtaChartDisplayMagnitudesBuilder.CopyLevels(absoluteDb, dest);

            // Relative normalization requires both the setting and a signal on the mic band that
            // is trusted for live display.
            var applyRelative = ShouldApplyRtaRelativeDisplayNormalization()
                && IsRtaSignalTrustedForLiveDisplay(MicLiveBand);
            if (applyRelative)
                LiveRtaChartDisplayMagnitudesBuilder.TryApplyRelativeNormalizeInPlace(dest, freqHz,
                    out _);

            // The one-shot auto-level reads the absolute input levels, not the partly processed
            // dest buffer.
            if (_rtaAutoLevelPending || _liveRtaLeveledViewportActive)
                TryConsumeRtaOneShotAutoLevel(freqHz, absoluteDb);

            var effectiveSplOffsetDb = ResolveEffectiveSplOffsetForRtaChartDisplay(splOffsetDb);
            LiveRtaChartDisplayMagnitudesBuilder.AddScalarInPlace(dest, effectiveSplOffsetDb);
            LiveRtaChartDisplayMagnitudesBuilder.AddScalarInPlace(dest, _chartVerticalDisplayOffsetDb);

            // The visual scale mapper is told whether the levels were normalized, because its
            // mapping depends on that.
            if (ShouldApplyRtaSmaartVisualLevelScale())
                RtaSmaartVisualLevelMapper.MapLevelsInPlace(dest, dest,
                    applyRelative);
        }

        /// <summary>
        /// Paints the frame as the "Measured" line series and clears any OxyPlot bars. It always
        /// returns false, including after a successful paint.
        /// </summary>
        private bool ApplyLiveRtaLineRenderedFrame(double[] centerHz, double[] chartMags, out double plotInvalidateMs)
        {
            plotInvalidateMs = 0.0;
            if (AnalysisPlot == null)
                return false;

            // The cached series is reused only while it still carries the "Measured" title.
            // Otherwise the plot's series are searched again for the first line series with that
            // title.
            if (_liveRtaCachedMeasuredLineSeries is not { Title: "Measured" })
            {
                _liveRtaCachedMeasuredLineSeries = null;
                for (var i = 0; i < AnalysisPlot.Series.Count; i++)
                {
                    if (AnalysisPlot.Series[i] is LineSeries ls && ls.Title == "Measured")
                    {
                        _liveRtaCachedMeasuredLineSeries = ls;
                        break;
                    }
                }
            }

            // Without a measured line series, nothing is painted and the plot is not invalidated.
            if (_liveRtaCachedMeasuredLineSeries is not { } line)
                return false;

            UiPerformanceCounters.RecordGeometryCheck();
            // The line key uses baseline 0 and paint order 2. Any later bar frame therefore sees a
            // different key and rebuilds its geometry.
            var lineGeometry = LiveRtaGeometryKey.Create(centerHz.Length, 0.0, 2, 1);
            if (lineGeometry != _liveRtaGeometryKey)
            {
                UiPerformanceCounters.RecordGeometryChanged();
                _liveRtaGeometryKey = lineGeometry;
            }

            LiveRtaLinePlotHelper.UpdateSeriesInPlace(line, centerHz, chartMags);
            line.LineStyle = LineStyle.Solid;
            line.StrokeThickness = 1.85;
            // The line is hidden when the update produced no points.
            line.IsVisible = line.Points.Count > 0;

            // Switching from bars to the line removes the bars and sets the cached count to 0. The
            // next bar frame then rebuilds the geometry.
            if (_liveRtaCachedBarGeometryCount > 0)
            {
                RtaVerticalBarPlotHelper.ClearBars(AnalysisPlot);
                _liveRtaCachedBarGeometryCount = 0;
                UiPerformanceCounters.RecordGeometryRebuild();
            }

            // The line is shown now, so the bar painter's hidden flag is cleared to match.
            _liveRtaMeasuredLineHidden = false;
            StoreDisplayedRtaPlotSeries(centerHz, chartMags);
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            var invalidateSw = Stopwatch.StartNew();
            InvalidatePlotWithTelemetry(AnalysisPlot, fullRedraw: false,
                UiPlotInvalidateKind.LiveRta);
            invalidateSw.Stop();
            plotInvalidateMs = invalidateSw.Elapsed.TotalMilliseconds;
            return false;
        }

        /// <summary>
        /// Forces the next bar or canvas frame to rebuild its geometry from scratch and resets the
        /// display interpolation state.
        /// </summary>
        internal void InvalidateLiveRtaBarGeometry()
        {
            _liveRtaCachedBarGeometryCount = 0;
            _liveRtaCachedBarGeometry = Array.Empty<RtaVerticalBarPlotHelper.BarGeometry>();
            _liveRtaGeometryKey = default;
            _liveRtaCanvasBandGeometry = Array.Empty<LiveRtaBarCanvasBandGeometry>();
            _liveRtaCanvasBarsClearedOnOxyPlot = false;
            _liveRtaDisplayLerp.Reset();
        }

        /// <summary>
        /// The controls show for the sidebar RTA monitor, or for operator pink noise while its live
        /// RTA display is active.
        /// </summary>
        public bool ShowLiveRtaSpectrumViewControls =>
            IsSidebarLiveRtaMonitorActive()
            || (IsOperatorPinkNoiseMode() && IsPinkRtaLiveDisplayActive());

        public bool ShowLiveRtaSpectrumViewControlsInSidebar =>
            ShowLiveRtaSpectrumViewControls && !ShowOperatorChartRightInfoPanels;

        /// <summary>
        /// Uses the same condition as above, except in the sweep result view or sweep mode. It does
        /// not depend on the right-hand info panels.
        /// </summary>
        public bool ShowLiveRtaSpectrumViewControlsInLeftPanel =>
            !IsSweepResultViewActive() && !IsOperatorSweepMode()
            && (IsSidebarLiveRtaMonitorActive()
                || (IsOperatorPinkNoiseMode() && IsPinkRtaLiveDisplayActive()));

        public string LiveRtaSpectrumPanelTitle =>
            Loc.T("LiveRtaSpectrum_Title");

        public string LiveRtaSpectrumViewLabel => Loc.T("LiveRtaSpectrum_View");

        public string LiveRtaSpectrumBandLabel => Loc.T("LiveRtaSpectrum_Band");

        public string LiveRtaSpectrumSelectedBandDisplayLabel =>
            RtaDisplayResolutionHelper.ToDisplayLabel(SelectedLiveRtaSpectrumBand);

        public string LiveRtaSpectrumAverageLabel => Loc.T("LiveRtaSpectrum_Average");

        public string LiveRtaSpectrumPeakHoldLabel => Loc.T("LiveRtaSpectrum_PeakHold");

        public string LiveRtaSpectrumMaxHoldLabel => Loc.T("LiveRtaSpectrum_MaxHold");

        /// <summary>Band centers of the last processed RTA frame.</summary>
        internal double[] LiveRtaSpectrumBandCentersHz => _liveRtaSpectrumBandCentersHz;

        /// <summary>Band levels of the last processed RTA frame.</summary>
        internal double[] LiveRtaSpectrumBandLevelsDb => _liveRtaSpectrumBandLevelsDb;

        /// <summary>
        /// Cursor snapping to bands applies only to the bar view of the live RTA monitor in
        /// operator mode.
        /// </summary>
        internal bool LiveRtaSpectrumCursorSnapToBands =>
            IsOperatorLiveRtaMode()
            && LiveRtaMonitorRequested
            && SelectedLiveRtaSpectrumView == LiveRtaSpectrumViewKind.Bar;

        /// <summary>
        /// In live RTA monitoring, the chosen spectrum view decides the line mode. Everywhere else
        /// the selected display line mode is used.
        /// </summary>
        internal RtaDisplayLineMode ResolveEffectiveRtaDisplayLineMode()
        {
            if (!IsOperatorLiveRtaMode() || !LiveRtaMonitorRequested)
                return SelectedRtaDisplayLineMode;

            return LiveRtaSpectrumViewHelper.ToLineMode(SelectedLiveRtaSpectrumView);
        }

        /// <summary>
        /// Clears the processor's hold state and the bar geometry, and drops the last frame's
        /// centers and levels.
        /// </summary>
        internal void ResetLiveRtaSpectrumHoldState()
        {
            _liveRtaSpectrumProcessor.Reset();
            InvalidateLiveRtaBarGeometry();
            _liveRtaSpectrumBandCentersHz = null;
            _liveRtaSpectrumBandLevelsDb = null;
        }

        internal void ResetLiveRtaSpectrumMaxHold()
        {
            _liveRtaSpectrumProcessor.ResetMaxHold();
        }

        /// <summary>
        /// Reduces one FFT frame to display bands. The outputs start empty and are replaced only
        /// after the processor succeeds.
        /// </summary>
        internal bool TryProcessLiveRtaSpectrumFrame(
            double[] fftFreqHz,
            double[] fftDb,
            double nyquistHz,
            out double[] displayFreqHz,
            out double[] displayDb,
            out int bandCount)
        {
            displayFreqHz = Array.Empty<double>();
            displayDb = Array.Empty<double>();
            bandCount = 0;

            if (!IsOperatorLiveRtaMode() || !LiveRtaMonitorRequested)
                return false;

            // The processor takes the sample rate as twice the Nyquist frequency. For example, a
            // Nyquist of 24000 Hz gives 48000 Hz.
            var sampleRate = nyquistHz * 2.0;
            if (!_liveRtaSpectrumProcessor.TryProcessFftFrame(
                    fftFreqHz,
                    fftDb,
                    SelectedLiveRtaSpectrumBand,
                    sampleRate,
                    EffectiveRtaFftSize,
                    nyquistHz,
                    SelectedLiveRtaSpectrumAverage,
                    LiveRtaSpectrumPeakHoldEnabled,
                    LiveRtaSpectrumMaxHoldEnabled,
                    out var centers,
                    out var levels,
                    out _,
                    out _))
            {
                // A failed reduction is logged as missing mic data and leaves the last stored
                // frame unchanged.
                DiagnosticLog.LiveRta("[LiveRTA] noMicData");
                return false;
            }

            bandCount = centers.Length;
            displayFreqHz = centers;
            displayDb = levels;
            // The stored frame is updated even when it has no levels, but the method reports
            // success only for a non-empty result.
            _liveRtaSpectrumBandCentersHz = centers;
            _liveRtaSpectrumBandLevelsDb = levels;
            _liveRtaDisplayCenterHz = centers;
            LogLiveRtaSpectrumSettingsThrottled();
            return displayDb.Length > 0;
        }

        /// <summary>
        /// Writes the publish log at most once every 2000 ms. A zero timestamp lets the first call
        /// through.
        /// </summary>
        internal void LogLiveRtaSpectrumPublishThrottled(double micRmsDbfs, int bins, int bands, bool published)
        {
            var now = Environment.TickCount64;
            if (_liveRtaSpectrumPublishLogTicks > 0 &&
                now - _liveRtaSpectrumPublishLogTicks < 2000)
                return;

            _liveRtaSpectrumPublishLogTicks = now;
            DiagnosticLog.LiveRta(LiveRtaSpectrumViewHelper.FormatPublishLogLine(
                micRmsDbfs,
                bins,
                bands,
                published));
            if (SelectedLiveRtaSpectrumView == LiveRtaSpectrumViewKind.Bar)
            {
                // The bar view adds a render line that uses the same -84 and -24 dB values used as
                // bar baselines.
                DiagnosticLog.LiveRta(LiveRtaSpectrumViewHelper.FormatBarRenderLogLine(bands, -84.0, -24.0));
            }
        }

        /// <summary>
        /// Raises change notifications for each localized label so bindings re-read the translated
        /// text, then rebuilds the option lists with new labels.
        /// </summary>
        internal void RefreshLiveRtaSpectrumLocalizedUi()
        {
            OnPropertyChanged(nameof(LiveRtaSpectrumPanelTitle));
            OnPropertyChanged(nameof(LiveRtaSpectrumViewLabel));
            OnPropertyChanged(nameof(LiveRtaSpectrumBandLabel));
            OnPropertyChanged(nameof(LiveRtaSpectrumSelectedBandDisplayLabel));
            OnPropertyChanged(nameof(LiveRtaSpectrumAverageLabel));
            OnPropertyChanged(nameof(LiveRtaSpectrumPeakHoldLabel));
            OnPropertyChanged(nameof(LiveRtaSpectrumMaxHoldLabel));
            RefreshLiveRtaSpectrumOptionLabels();
        }

        private void RefreshLiveRtaSpectrumOptionLabels()
        {
            // The selections are captured before the lists are cleared and reassigned after the
            // lists are refilled. This restores them against the new option items.
            var view = SelectedLiveRtaSpectrumView;
            var band = SelectedLiveRtaSpectrumBand;

            LiveRtaSpectrumViewOptions.Clear();
            LiveRtaSpectrumViewOptions.Add(new LiveRtaSpectrumViewUiItem(
                LiveRtaSpectrumViewKind.Bar,
                Loc.T("LiveRtaSpectrum_Bar")));
            LiveRtaSpectrumViewOptions.Add(new LiveRtaSpectrumViewUiItem(
                LiveRtaSpectrumViewKind.Line,
                Loc.T("LiveRtaSpectrum_Line")));

            LiveRtaSpectrumBandOptions.Clear();
            // Band options come from the operator band resolutions, each shown with its display
            // label.
            foreach (var resolution in LiveRtaSpectrumViewHelper.OperatorBandResolutions)
            {
                LiveRtaSpectrumBandOptions.Add(new LiveRtaSpectrumBandUiItem(
                    resolution,
                    RtaDisplayResolutionHelper.ToDisplayLabel(resolution)));
            }

            OnPropertyChanged(nameof(LiveRtaSpectrumViewOptions));
            OnPropertyChanged(nameof(LiveRtaSpectrumBandOptions));

            SelectedLiveRtaSpectrumView = view;
            SelectedLiveRtaSpectrumBand = band;
            OnPropertyChanged(nameof(LiveRtaSpectrumSelectedBandDisplayLabel));
        }

        private void ConfigureLiveRtaSpectrumSmoother()
        {
        }

        private void LogLiveRtaSpectrumSettingsThrottled()
        {
            // The key joins every spectrum setting. A change to any one of them is logged at once;
            // an unchanged key is logged again at most every 5000 ms.
            var key = $"{SelectedLiveRtaSpectrumView}|{SelectedLiveRtaSpectrumBand}|{SelectedLiveRtaSpectrumAverage}|{LiveRtaSpectrumPeakHoldEnabled}|{LiveRtaSpectrumMaxHoldEnabled}";
            var now = Environment.TickCount64;
            if (string.Equals(_liveRtaSpectrumLastSettingsLogKey, key, StringComparison.Ordinal) &&
                _liveRtaSpectrumSettingsLogTicks > 0 &&
                now - _liveRtaSpectrumSettingsLogTicks < 5000)
                return;

            _liveRtaSpectrumLastSettingsLogKey = key;
            _liveRtaSpectrumSettingsLogTicks = now;
            DiagnosticLog.LiveRta(LiveRtaSpectrumViewHelper.FormatViewLogLine(
                SelectedLiveRtaSpectrumView,
                SelectedLiveRtaSpectrumBand,
                SelectedLiveRtaSpectrumAverage,
                LiveRtaSpectrumPeakHoldEnabled,
                LiveRtaSpectrumMaxHoldEnabled));
        }

        /// <summary>
        /// Runs only while the operator live RTA monitor is on. The forced notification bypasses
        /// the 500 ms throttle.
        /// </summary>
        internal void RefreshLiveRtaOperatorStatusMessage()
        {
            if (!IsOperatorLiveRtaMode() || !LiveRtaMonitorRequested)
                return;

            RebuildLiveRtaDisplayStatusLine();
            NotifyLiveRtaStatusUi(force: true);
            StatusMessage = "Live RTA / SPL — MIC-only spectrum. " + RtaDisplayStatusLine;
            DisplayPipelineStatus = RtaDisplayStatusLine;
        }

        /// <summary>
        /// Band resolution is synced for the live RTA monitor, for pink noise, or when the measured
        /// series currently comes from RTA.
        /// </summary>
        private bool ShouldSyncOperatorChartBandResolution()
        {
            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
                return true;
            if (IsPinkNoiseSignalType(SelectedSignalType) || IsOperatorPinkNoiseMode())
                return true;
            return _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured;
        }

        /// <summary>
        /// Fallback chain: the selected display resolution if it is an operator band resolution,
        /// then the live spectrum band if it is one, then the default fractional octave.
        /// </summary>
        internal RtaDisplayResolution ResolveOperatorRtaOctaveResolution()
        {
            var selected = SelectedRtaDisplayResolution;
            if (LiveRtaSpectrumViewHelper.OperatorBandResolutions.Contains(selected))
                return selected;

            if (LiveRtaSpectrumViewHelper.OperatorBandResolutions.Contains(SelectedLiveRtaSpectrumBand))
                return SelectedLiveRtaSpectrumBand;

            return RtaDisplayResolutionHelper.DefaultFractionalOctave;
        }
    }
}
