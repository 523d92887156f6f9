/*
 * Carries Live RTA spectrum frames from FFT input to the screen and drives the live SPL meter
 * text. TryPublishLiveRtaFftFrame bands each FFT frame through the spectrum processor and
 * publishes the result to the frame buffer and scheduler. A render DispatcherTimer set up by
 * StartLiveRtaRenderPipeline then paints it, and StopLiveRtaRenderPipeline resets that state. With
 * the fast canvas renderer, bars are removed from the OxyPlot chart and each frame is raised as a
 * LiveRtaBarCanvasFrame event with axis range, band edges and hold caps. Meter updates are
 * coalesced and write bound properties only when their text or a level changes by 0.1 dB or more,
 * returning how many bindings changed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DebugLog = System.Diagnostics.Debug;
using MathNet.Numerics.IntegralTransforms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    // =====================================================================
    // Mic Live Input Monitor — Canvas bar overlay (GPU) + OxyPlot line/peak hold
    // =====================================================================
    internal event Action<LiveRtaBarCanvasFrame>? LiveRtaBarCanvasFrameReady;

    /// <summary>Fast RTA: Canvas skin bars + OxyPlot line, solid overlay, peak-hold, markers.</summary>
    public bool ShowLiveRtaBarCanvasOverlay =>
        ShouldUseFastLiveRtaCanvasRenderer() || IsNoiseTfRtaUnderlayActive();

    /// <summary>
    /// Requires both the feature flag and a consumer, which is either bar-only chart paint or the
    /// noise TF underlay.
    /// </summary>
    internal bool ShouldUseFastLiveRtaCanvasRenderer() =>
        LiveRtaRenderFeatureFlags.UseFastLiveRtaCanvasRenderer &&
        (IsLiveRtaBarOnlyChartPaint() || IsNoiseTfRtaUnderlayActive());

    /// <summary>
    /// Clearing the flag lets the next ApplyLiveRtaCustomerAverageDefault call replace an average
    /// depth of 1 again.
    /// </summary>
    internal void ResetLiveRtaAverageSessionOverride()
    {
        _liveRtaAverageSessionUserOverride = false;
    }

    /// <summary>Khi vào Mic Live Input Meter, không còn giữ mức &quot;Off&quot; cũ — đưa về 1/3 oct. (mặc định) nếu không chỉnh tay trước đó trong phiên.</summary>
    internal void ApplyLiveRtaCustomerAverageDefault(string reason)
    {
        var before = SelectedLiveRtaSpectrumAverage;
        var assigned = false;
        // Only an average of exactly 1 is replaced, and it becomes 4. This happens only if the
        // user has not chosen an average this session; any other value is kept.
        if (!_liveRtaAverageSessionUserOverride && before == 1)
        {
            // The suppress flag is true only while the setter runs, and finally restores it even
            // if the setter throws.
            _suppressLiveRtaAverageDefaultApply = true;
            try
            {
                SelectedLiveRtaSpectrumAverage = 4;
            }
            finally
            {
                _suppressLiveRtaAverageDefaultApply = false;
            }

            assigned = true;
            OnPropertyChanged(nameof(SelectedLiveRtaSpectrumAverage));
        }

        LiveRtaAverageDiagnostics.Log(before, SelectedLiveRtaSpectrumAverage, assigned, reason);
        RebuildLiveRtaDisplayStatusLine();
    }

    private void PublishLiveRtaBarCanvasFrame(
        double[] centerHz,
        double[] chartMags,
        bool underlay = false)
    {
        // Normal frames go out only while the fast renderer is in use, and underlay frames only
        // while the noise TF underlay is active.
        if (!underlay && !ShouldUseFastLiveRtaCanvasRenderer())
            return;
        if (underlay && !IsNoiseTfRtaUnderlayActive())
            return;

        EnsureLiveRtaCanvasBandGeometry();

        double axisMin;
        double axisMax;
        // The underlay axis has a fixed -24 dB floor, and its top is the applied max or 24. The
        // normal axis falls back to -84 and -24 for any non-finite bound. For example, an applied
        // min of NaN with a max of -10 gives -84..-10.
        if (underlay)
        {
            axisMin = -24;
            axisMax = double.IsFinite(_rtaMagnitudeAxisAppliedMax)
                ? _rtaMagnitudeAxisAppliedMax
                : 24;
        }
        else
        {
            axisMin = double.IsFinite(_rtaMagnitudeAxisAppliedMin) ? _rtaMagnitudeAxisAppliedMin : -84;
            axisMax = double.IsFinite(_rtaMagnitudeAxisAppliedMax) ? _rtaMagnitudeAxisAppliedMax : -24;
        }

        var holdState = _liveRtaSpectrumProcessor.HoldState;
        // Underlay frames carry no hold caps. Normal frames get fresh copies, or an empty array
        // when the hold state's count differs from the band count.
        var peakCaps = underlay
            ? Array.Empty<double>()
            : CopyHoldCapLevels(holdState.PeakCapDb, chartMags.Length);
        var maxCaps = underlay
            ? Array.Empty<double>()
            : CopyHoldCapLevels(holdState.MaxCapDb, chartMags.Length);

        // The success flag is ignored. On failure the outs stay NaN, NaN and empty, so the frame
        // carries no callout.
        _ = TryBuildLiveRtaFeedbackPeakCallout(centerHz, chartMags, underlay, out var feedbackHz, out var feedbackDb, out var feedbackLabel);

        var frame = new LiveRtaBarCanvasFrame
        {
            CenterHz = centerHz,
            LevelDb = chartMags,
            Bands = _liveRtaCanvasBandGeometry,
            AxisMinY = axisMin,
            AxisMaxY = axisMax,
            PeakHoldEnabled = !underlay && LiveRtaSpectrumPeakHoldEnabled,
            MaxHoldEnabled = !underlay && LiveRtaSpectrumMaxHoldEnabled,
            PeakCapDb = peakCaps,
            MaxCapDb = maxCaps,
            UnderlayMode = underlay,
            FeedbackPeakHz = feedbackHz,
            FeedbackPeakDb = feedbackDb,
            FeedbackPeakLabel = feedbackLabel
        };
        // Subscribers run synchronously on the thread that published the frame.
        LiveRtaBarCanvasFrameReady?.Invoke(frame);
    }

    private bool TryBuildLiveRtaFeedbackPeakCallout(
        double[] centerHz,
        double[] chartMags,
        bool underlay,
        out double peakHz,
        out double peakDb,
        out string peakLabel)
    {
        // Outs are preset so every early return leaves a defined "no callout" result.
        peakHz = double.NaN;
        peakDb = double.NaN;
        peakLabel = string.Empty;
        // There is no callout in underlay mode, or when no finite, positive feedback frequency is
        // being watched.
        if (underlay ||
            !double.IsFinite(_feedbackWatchPeakHz) ||
            _feedbackWatchPeakHz <= 0)
            return false;

        if (!FeedbackWatchHelper.TryResolveNearestBandLevel(
                centerHz,
                chartMags,
                _feedbackWatchPeakHz,
                out peakHz,
                out peakDb))
            return false;

        peakLabel = FeedbackWatchHelper.FormatPeakChartLabel(peakHz, peakDb);
        // Even with a resolved band, a blank label makes the callout fail.
        return !string.IsNullOrWhiteSpace(peakLabel);
    }

    private void EnsureLiveRtaCanvasBandGeometry()
    {
        var cache = _liveRtaSpectrumProcessor.BandCache;
        // The geometry is rebuilt only when the band count differs from the cached array. A cached
        // array of the same length is kept as it is.
        if (_liveRtaCanvasBandGeometry.Length == cache.Bands.Count)
            return;

        _liveRtaCanvasBandGeometry = new LiveRtaBarCanvasBandGeometry[cache.Bands.Count];
        for (var i = 0; i < cache.Bands.Count; i++)
        {
            var band = cache.Bands[i];
            _liveRtaCanvasBandGeometry[i] = new LiveRtaBarCanvasBandGeometry(band.LowHz, band.HighHz);
        }
    }

    internal void ClearLiveRtaBarCanvasOverlay()
    {
        // Resetting the flag makes the next canvas-rendered frame strip the OxyPlot bars again.
        _liveRtaCanvasBarsClearedOnOxyPlot = false;
        // The empty geometry makes the next publish rebuild band edges, unless the band cache is
        // also empty.
        _liveRtaCanvasBandGeometry = Array.Empty<LiveRtaBarCanvasBandGeometry>();
        // Raises an empty frame to subscribers.
        LiveRtaBarCanvasFrameReady?.Invoke(new LiveRtaBarCanvasFrame());
    }

    private bool TryApplyLiveRtaCanvasBarRenderedFrame(
        double[] centerHz,
        double[] chartMags,
        ref bool barsRecreated,
        out double plotInvalidateMs,
        bool underlay = false)
    {
        plotInvalidateMs = 0;
        // This is the only false return. Whenever a plot exists, the frame is published.
        if (AnalysisPlot == null)
            return false;

        // OxyPlot bars are cleared once per canvas session, together with their cached geometry.
        // barsRecreated tells the caller the plot's bar content changed.
        if (!_liveRtaCanvasBarsClearedOnOxyPlot)
        {
            RtaVerticalBarPlotHelper.ClearBars(AnalysisPlot);
            _liveRtaCachedBarGeometryCount = 0;
            _liveRtaCachedBarGeometry = Array.Empty<RtaVerticalBarPlotHelper.BarGeometry>();
            _liveRtaCanvasBarsClearedOnOxyPlot = true;
            barsRecreated = true;
        }

        if (underlay)
        {
            // In underlay mode the measured line is shown over the canvas. Otherwise it is hidden
            // because the canvas draws the bars. The hidden flag avoids calling the plot helper on
            // every frame.
            if (_liveRtaMeasuredLineHidden)
            {
                AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, true, true, false);
                _liveRtaMeasuredLineHidden = false;
            }
        }
        else
        {
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            if (!_liveRtaMeasuredLineHidden)
            {
                AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, false, true, false);
                _liveRtaMeasuredLineHidden = true;
            }
        }

        PublishLiveRtaBarCanvasFrame(centerHz, chartMags, underlay);
        return true;
    }

    private static double[] CopyHoldCapLevels(
        IReadOnlyList<double> caps,
        int bandCount)
    {
        // For example, 30 caps for 31 bands yields an empty array rather than a partial copy.
        if (caps.Count != bandCount)
            return Array.Empty<double>();

        var copy = new double[bandCount];
        for (var i = 0; i < bandCount; i++)
            copy[i] = caps[i];
        return copy;
    }

    private void RequestCoalescedLiveRtaMeterUiUpdate(string splLine, LiveMeterSnapshot meterSnap, double splOffsetDb)
    {
        // Marks the pending coalesced update as coming from Live RTA before it is queued.
        _meterUiLiveRtaCoalesced = true;
        RequestCoalescedMeterUiUpdate(splLine, meterSnap, splOffsetDb);
    }

    private void ApplyLiveRtaCoalescedMeterUiUpdate()
    {
        var bindingApplied = TryApplySplBindingsToUiIfChanged(_coalescedSplLine, _splMeter, _coalescedSplOffsetDb);
        // The change count sums the SPL bindings and the meter snapshot's panel refresh.
        bindingApplied += ApplyLiveMeterSnapshotForLiveRta(_coalescedMeterSnap);
        TryProcessMicCal94FromLiveRtaCoalescedMeter(_coalescedMeterSnap);
        _liveRtaMeterUiUpdatesInWindow++;
        LiveRtaMeterUiDiagnostics.RecordUpdate(bindingApplied);
        var now = Stopwatch.GetTimestamp();
        // A start of 0 means no window is open yet, so the first update opens one.
        if (_liveRtaMeterUiWindowStartTicks <= 0L)
            _liveRtaMeterUiWindowStartTicks = now;
        var elapsed = now - _liveRtaMeterUiWindowStartTicks;
        // The rate is logged over windows of at least 2 s. For example, 60 updates over 2 s of
        // ticks gives 30 Hz, and then the window and counter restart.
        if (elapsed >= Stopwatch.Frequency * 2L)
        {
            var hz = _liveRtaMeterUiUpdatesInWindow * Stopwatch.Frequency / (double)elapsed;
            LiveRtaMeterUiDiagnostics.LogThrottled(hz, bindingApplied, coalesced: true);
            _liveRtaMeterUiWindowStartTicks = now;
            _liveRtaMeterUiUpdatesInWindow = 0;
        }
    }

    /// <summary>Holds meter/header last-displayed SPL state.</summary>
    private int TryApplySplBindingsToUiIfChanged(string summaryLine, SplMeterService s, double offsetDb)
    {
        var bindingApplied = 0;
        // A reading counts as changed when either value is non-finite or they differ by 0.1 dB or
        // more. For example, 72.35 against 72.30 is skipped, and 72.45 against 72.30 is written.
        var currentChanged = !double.IsFinite(_lastDisplayedSplDb) ||
                             !double.IsFinite(s.DisplaySplDb) ||
                             Math.Abs(s.DisplaySplDb - _lastDisplayedSplDb) >= 0.1;
        var leqChanged = !double.IsFinite(_lastDisplayedLeqSplDb) ||
                         !double.IsFinite(s.LeqSplDb) ||
                         Math.Abs(s.LeqSplDb - _lastDisplayedLeqSplDb) >= 0.1;
        var peakChanged = !double.IsFinite(_lastDisplayedPeakSplDb) ||
                          !double.IsFinite(s.PeakSplDb) ||
                          Math.Abs(s.PeakSplDb - _lastDisplayedPeakSplDb) >= 0.1;
        var summaryChanged = !string.Equals(_lastDisplayedSplSummary, summaryLine, StringComparison.Ordinal);
        // Nothing changed, so no property is written and 0 is returned.
        if (!currentChanged && !leqChanged && !peakChanged && !summaryChanged)
            return 0;

        if (summaryChanged)
        {
            SplMeterSummary = summaryLine;
            _lastDisplayedSplSummary = summaryLine;
            bindingApplied++;
        }

        // An offset within 1e-9 of zero counts as uncalibrated and gets the relative-level suffix;
        // otherwise the suffix is dB SPL.
        var unitSuffix = Math.Abs(offsetDb) < 0.000_000_001 ? " dB (tương đối)" : " dB SPL";
        if (currentChanged)
        {
            // A non-finite level shows a dash. Finite levels are rounded to one decimal, so 72.46
            // becomes "72.5".
            CurrentSpl = double.IsFinite(s.DisplaySplDb) ? $"{s.DisplaySplDb:0.#}{unitSuffix}" : "—";
            _lastDisplayedSplDb = s.DisplaySplDb;
            bindingApplied++;
        }

        if (leqChanged)
        {
            CurrentLeq = double.IsFinite(s.LeqSplDb) ? $"{s.LeqSplDb:0.#}{unitSuffix}" : "—";
            _lastDisplayedLeqSplDb = s.LeqSplDb;
            bindingApplied++;
        }

        if (peakChanged)
        {
            CurrentPeak = double.IsFinite(s.PeakSplDb) ? $"{s.PeakSplDb:0.#}{unitSuffix}" : "—";
            _lastDisplayedPeakSplDb = s.PeakSplDb;
            bindingApplied++;
        }

        // Measurement health is refreshed only for level changes, not when only the summary text
        // changed.
        if (currentChanged || leqChanged || peakChanged)
            RefreshMeasurementHealth();
        return bindingApplied;
    }

    /// <summary>Sole writer for mic/ref/live-signal meter + lamp + header MinDb (Live RTA only). Returns count of UI property changes.</summary>
    private int ApplyLiveMeterSnapshotForLiveRta(LiveMeterSnapshot s)
    {
        // With an internal reference the ref meter shows fixed placeholder values. Both meters
        // otherwise show EMA-smoothed dBFS normalized against a -72 dBFS floor.
        RefMeterIsInternal = s.RefInternal;
        const double dbf0 = -72.0;
        if (s.RefInternal)
        {
            RefLevelDbText = "—";
            RefMeterNormalized = 0.14;
            RefLiveBand = LiveSignalBand.Good;
            RefStatusLabel = "Ready";
            RefHintLine = "Reference: internal (no loopback meter)";
        }
        else
        {
            // The EMA state lives in fields, so smoothing continues across snapshots until those
            // fields are reset elsewhere.
            _refDbfsEmaUi = EmaDbfs(_refDbfsEmaUi, s.RefDbfs);
            RefLevelDbText = FormatDbfsMeterText(_refDbfsEmaUi);
            RefMeterNormalized = InputChannelLevelHelper.NormalizeDbfsMeter(_refDbfsEmaUi, dbf0);
            RefLiveBand = _refLiveBandTracker.Update(_refDbfsEmaUi, s.RefPeak, IsMeasuring);
            RefStatusLabel = BandToStatusLabel(RefLiveBand);
            RefHintLine = BuildRefExternalHint(RefLiveBand);
        }

        _micDbfsEmaUi = EmaDbfs(_micDbfsEmaUi, s.MicDbfs);
        MicLevelDbText = FormatDbfsMeterText(_micDbfsEmaUi);
        MicPeakHoldText = FormatMicPeakHoldDisplay(s.MicPeak);
        MicMeterNormalized = InputChannelLevelHelper.NormalizeDbfsMeter(_micDbfsEmaUi, dbf0);
        MicLiveBand = _micLiveBandTracker.Update(_micDbfsEmaUi, s.MicPeak, IsMeasuring);
        MicStatusLabel = BandToStatusLabel(MicLiveBand);
        MicHintLine = BuildMicHint(MicLiveBand, s.MicPeak);

        _lastLiveMeterSnapshot = s;
        // The band change is detected before the last band is overwritten, and it forces the SPL
        // panel refresh past its throttle.
        var signalBandStateChanged = MicLiveBand != _lastLiveSplMicBand;
        _lastLiveSplMicBand = MicLiveBand;
        SyncLiveMeterLampUi(false);
        RefreshOperatorSmartMeterDisplay();

        TrackLiveSplLevelsFromMeter();
        // Only the SPL panel's change count is returned. The meter and lamp properties set above
        // are not counted.
        return RefreshLiveSplMonitorDisplayThrottled(force: signalBandStateChanged);
    }

    /// <summary>
    /// Live SPL panel text bindings — coalesced and throttled
    /// (skip notify when unchanged).
    /// </summary>
    private int RefreshLiveSplMonitorDisplayThrottled(bool force)
    {
        var nowTicks = Environment.TickCount64;
        // Refreshes are limited to one per 41 ms, about 24 per second, unless forced. A stored
        // tick of 0 lets the first call through.
        if (!force &&
            _lastLiveSplPanelRefreshTicks > 0 &&
            nowTicks - _lastLiveSplPanelRefreshTicks < 41L)
        {
            return 0;
        }

        _lastLiveSplPanelRefreshTicks = nowTicks;
        return RefreshLiveSplMonitorDisplaySelective();
    }

    private int RefreshLiveSplMonitorDisplaySelective()
    {
        var applied = 0;
        var snap = BuildLiveSplDisplaySnapshot();
        var currentText = LiveSplDisplayHelper.FormatLevelBox(snap.CurrentDb, snap.IsSplCalibrated);
        var peakText = LiveSplDisplayHelper.FormatLevelBox(snap.PeakDb, snap.IsSplCalibrated);
        var maxHoldText = LiveSplDisplayHelper.FormatLevelBox(snap.MaxHoldDb, snap.IsSplCalibrated);
        var feedbackText = LiveSplDisplayHelper.FormatFeedbackFrequency(_feedbackWatchPeakHz);
        var unitHint = snap.IsSplCalibrated
            ? Loc.T("")
            : Loc.T("LiveRta_UnitRelativeDb");
        var statusLine = BuildLiveRtaStatusLine(snap);

        applied += SetIfChanged(ref _lastLiveSplCurrentText, currentText, v =>
        {
            LiveRtaCurrentLevelText = v;
        }, nameof(LiveRtaCurrentLevelText));
        applied += SetIfChanged(ref _lastLiveSplPeakText, peakText, v =>
        {
            LiveRtaPeakLevelText = v;
        }, nameof(LiveRtaPeakLevelText));
        // The max-hold text is compared only when the current level has moved by 0.1 dB or more
        // since the last such update.
        if (ShouldNotifySplLevelChanged(snap.CurrentDb, _lastDisplayedSplCurrentDb))
        {
            _lastDisplayedSplCurrentDb = snap.CurrentDb;
            applied += SetIfChanged(ref _lastLiveSplMaxHoldText, maxHoldText, v =>
            {
                LiveRtaMaxHoldLevelText = v;
            }, nameof(LiveRtaMaxHoldLevelText));
        }
        applied += SetIfChanged(ref _lastLiveSplFeedbackText, feedbackText, v =>
        {
            LiveRtaFeedbackFrequencyText = v;
        }, nameof(LiveRtaFeedbackFrequencyText));
        applied += SetIfChanged(ref _lastLiveSplUnitHint, unitHint, v =>
        {
            LiveRtaUnitHintLine = v;
        }, nameof(LiveRtaUnitHintLine));
        applied += SetIfChanged(ref _lastLiveSplStatusLine, statusLine, v =>
        {
            LiveRtaStatusLine = v;
        }, nameof(LiveRtaStatusLine));
        return applied;
    }

    private static bool ShouldNotifySplLevelChanged(double currentDb, double lastDb)
    {
        return !double.IsFinite(lastDb) ||
               !double.IsFinite(currentDb) ||
               Math.Abs(currentDb - lastDb) >= 0.1;
    }

    /// <summary>
    /// The comparison is ordinal. The property is assigned and then a change notification is raised
    /// explicitly, and the 1 or 0 result feeds the callers' change counts.
    /// </summary>
    private int SetIfChanged(ref string field, string value, Action<string> assign, string propertyName)
    {
        if (string.Equals(field, value, StringComparison.Ordinal))
            return 0;
        field = value;
        assign(value);
        OnPropertyChanged(propertyName);
        return 1;
    }

    internal void ResetLiveRtaMeterUiState()
    {
        _meterUiLiveRtaCoalesced = false;
        _lastLiveSplPanelRefreshTicks = 0L;
        _liveRtaMeterUiWindowStartTicks = 0L;
        _liveRtaMeterUiUpdatesInWindow = 0;
        // NaN level baselines make the next comparisons count as changed, so the first update
        // after a reset writes those bindings.
        _lastDisplayedSplDb = double.NaN;
        _lastDisplayedLeqSplDb = double.NaN;
        _lastDisplayedPeakSplDb = double.NaN;
        _lastDisplayedSplSummary = string.Empty;
        _lastDisplayedSplCurrentDb = double.NaN;
        _lastLiveSplCurrentText = string.Empty;
        _lastLiveSplPeakText = string.Empty;
        _lastLiveSplMaxHoldText = string.Empty;
        _lastLiveSplFeedbackText = string.Empty;
        _lastLiveSplStatusLine = string.Empty;
        _lastLiveSplUnitHint = string.Empty;
        // The band baseline is NoSignal, so any other band on the first snapshot forces a panel
        // refresh.
        _lastLiveSplMicBand = LiveSignalBand.NoSignal;
    }

    public string LiveRtaPerfStatusLine => _liveRtaPerfStatusLine;

    public bool ShowLiveRtaPerfStatusLine =>
        IsLiveRtaChartConsumerActive() && !string.IsNullOrWhiteSpace(_liveRtaPerfStatusLine);

    internal LiveRtaSpectrumRenderProcessor LiveRtaSpectrumProcessor => _liveRtaSpectrumProcessor;

    internal LiveRtaRenderFrameBuffer LiveRtaRenderFrameBuffer => _liveRtaRenderFrameBuffer;

    internal LiveRtaRenderScheduler LiveRtaRenderScheduler => _liveRtaRenderScheduler;

    internal void EnsureLiveRtaSmoothCustomerDefaults(string reason)
    {
        ApplyLiveRtaCustomerAverageDefault(reason);
    }

    private void StartLiveRtaRenderPipeline()
    {
        // Does nothing without a chart consumer. Unlike the stop path, the spectrum processor is
        // not reset here, so its averaging and hold state carry over.
        if (!IsLiveRtaChartConsumerActive())
            return;

        BumpLiveRtaRenderSession();
        _rtaUiWake.BumpSession();
        LiveChartDisplayScratch.ReleaseForNewSession();
        WaterfallDecayService.ReleaseSharedBufferForNewSession();
        _liveRtaRenderScheduler.Reset();
        _liveRtaRenderFrameBuffer.Reset();
        _liveRtaDisplayLerp.Reset();
        _liveRtaCachedBarGeometryCount = 0;
        _liveRtaCachedBarGeometry = Array.Empty<RtaVerticalBarPlotHelper.BarGeometry>();
        _liveRtaGeometryKey = default;
        _liveRtaCachedMeasuredLineSeries = null;
        _liveRtaMeasuredLineHidden = false;
        _liveRtaDisplayCenterHz = null;
        _liveRtaDisplayLevelDb = null;
        _liveRtaPerfStatusLine = string.Empty;
        _liveRtaDisplayStatusLine = string.Empty;
        _lastLiveRtaStatusUiNotifyTicks = 0L;

        // Falls back to the current thread's dispatcher when there is no Application.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // The timer is created once and reused, and its interval is re-read from the UI
        // performance mode on each start.
        _liveRtaRenderTimer ??= new DispatcherTimer(DispatcherPriority.Render, dispatcher);
        _liveRtaRenderTimer.Interval = TimeSpan.FromMilliseconds(ResolveLiveRtaRenderIntervalMs());
        // Unsubscribing before subscribing keeps exactly one Tick handler however many times the
        // pipeline starts.
        _liveRtaRenderTimer.Tick -= OnLiveRtaRenderTick;
        _liveRtaRenderTimer.Tick += OnLiveRtaRenderTick;
        _liveRtaRenderTimer.Start();

        EnsureLiveRtaSmoothCustomerDefaults("render_pipeline_start");
        LiveRtaRenderDiagnostics.LogAverageThrottled(
            SelectedLiveRtaSpectrumAverage,
            LiveRtaSpectrumViewHelper.MapAverageDepthToAlpha(SelectedLiveRtaSpectrumAverage));
        LiveRtaPerfDiagnostics.ResetSession();
        RebuildLiveRtaDisplayStatusLine();
        NotifyLiveRtaStatusUi(force: true);
    }

    /// <summary>
    /// Runs without the consumer check. It also resets the spectrum processor, the canvas overlay,
    /// the feedback overlay and the meter UI state, so the next start begins from empty display
    /// state.
    /// </summary>
    private void StopLiveRtaRenderPipeline()
    {
        BumpLiveRtaRenderSession();
        _rtaUiWake.BumpSession();
        LiveChartDisplayScratch.ReleaseForNewSession();
        WaterfallDecayService.ReleaseSharedBufferForNewSession();

        if (_liveRtaRenderTimer != null)
        {
            // The Tick handler is detached after stopping, and start re-attaches it.
            _liveRtaRenderTimer.Stop();
            _liveRtaRenderTimer.Tick -= OnLiveRtaRenderTick;
        }

        _liveRtaRenderFrameBuffer.Reset();
        _liveRtaSpectrumProcessor.Reset();
        _liveRtaDisplayLerp.Reset();
        _liveRtaRenderScheduler.Reset();
        _liveRtaCachedBarGeometryCount = 0;
        _liveRtaCachedBarGeometry = Array.Empty<RtaVerticalBarPlotHelper.BarGeometry>();
        _liveRtaGeometryKey = default;
        _liveRtaCachedMeasuredLineSeries = null;
        _liveRtaMeasuredLineHidden = false;
        _liveRtaDisplayCenterHz = null;
        _liveRtaDisplayLevelDb = null;
        _liveRtaPerfStatusLine = string.Empty;
        _liveRtaDisplayStatusLine = string.Empty;
        _lastLiveRtaStatusUiNotifyTicks = 0L;
        _liveRtaChartMagsScratch = Array.Empty<double>();
        _liveRtaDisplayBandDbPreOffset = Array.Empty<double>();
        ClearLiveRtaBarCanvasOverlay();
        ClearLiveRtaFeedbackPeakChartOverlay();
        ResetLiveRtaMeterUiState();
        NotifyLiveRtaStatusUi(force: true);
    }

    internal int ResolveLiveRtaRenderIntervalMs() =>
        _liveRtaRenderScheduler.ResolveRenderIntervalMs(UiPerformance.Mode);

    /// <summary>
    /// Uses the measured UI fps when it is above 1, otherwise the scheduler's target fps for the
    /// performance mode, rounded. For example, 29.6 becomes 30.
    /// </summary>
    internal int ResolveLiveRtaSplChartFps() =>
        (int)Math.Round(_liveRtaRenderScheduler.EstimateUiFps() is > 1.0
            ? _liveRtaRenderScheduler.EstimateUiFps()
            : _liveRtaRenderScheduler.ResolveRenderFps(UiPerformance.Mode));

    internal int ResolveLiveRtaFftIntervalMs() => LiveRtaFftDispatcherIntervalMs;

    internal bool TryPublishLiveRtaFftFrame(
        double[] fftFreqHz,
        double[] fftDb,
        double sampleRateHz,
        int fftSize,
        double nyquistHz)
    {
        // The band SPL frame is published before the consumer check, so it runs even when no chart
        // consumes the spectrum.
        PublishBandSplFftFrameIfOpen(fftFreqHz, fftDb, sampleRateHz);

        if (!IsLiveRtaChartConsumerActive())
            return false;

        // Banding uses the operator's octave resolution and the selected average depth. A false
        // return leaves every stored spectrum field unchanged.
        if (!_liveRtaSpectrumProcessor.TryProcessFftFrame(
                fftFreqHz,
                fftDb,
                ResolveOperatorRtaOctaveResolution(),
                sampleRateHz,
                fftSize,
                nyquistHz,
                SelectedLiveRtaSpectrumAverage,
                LiveRtaSpectrumPeakHoldEnabled,
                LiveRtaSpectrumMaxHoldEnabled,
                out var centerHz,
                out var levelDb,
                out var gapFilled,
                out var effectiveAverageAlpha))
        {
            return false;
        }

        // The band centers are stored for display and kept as the spectrum arrays, and the buffer
        // receives them for the render tick to paint.
        _liveRtaDisplayCenterHz = centerHz;
        _liveRtaSpectrumBandCentersHz = centerHz;
        _liveRtaSpectrumBandLevelsDb = levelDb;
        _liveRtaRenderFrameBuffer.Publish(centerHz, levelDb);
        _liveRtaRenderScheduler.NotifyFftFramePublished();
        LiveRtaRenderDiagnostics.LogBandingThrottled(
            ResolveOperatorRtaOctaveResolution(),
            centerHz.Length,
            gapFilled);
        LiveRtaRenderDiagnostics.LogAverageThrottled(
            SelectedLiveRtaSpectrumAverage,
            effectiveAverageAlpha);
        return true;
    }
}
