/*
 * Takes prepared live RTA frame payloads and applies them to the UI: it paints or caches the
 * measured chart, updates meters and SPL, feeds mic calibration, and updates insight text and the
 * spectrogram. Pink-noise frames go into `_rtaMeasureAccumulator` only when the mic band is Good
 * or High, and the accumulator is reset whenever the sample rate or FFT size changes. The averaged
 * result is read back to decide Room EQ readiness and to set the RTA trust flags after a
 * measurement finalizes. Vertical chart navigation moves one of three things: a noise-TF viewport,
 * a fixed magnitude-axis scroll held in `_rtaMagnitudeAxisScrollDb`, or a plain display offset.
 * These paths share the `_lastMeasured*` arrays, the applied axis range fields and the trust
 * flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.IntegralTransforms;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.Asio;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.RoomEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Models;
using WpfApp = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WinFormsSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfApplicationCurrentDispatcher = System.Windows.Threading.Dispatcher;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
    : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The first branch paints and caches when the payload asks for a chart paint. The second
    /// branch only caches while the chart is hidden. Both are skipped for vocal-only sweeps or when
    /// measured overwrite is not allowed. The meter, SPL, mic-cal, insight and spectrogram updates
    /// at the end run on every call.
    /// </summary>
    private void ApplyRtaLiveUiWakePayload(RtaLiveUiWakePayload p)
    {
        var freqs = p.Freqs;
        var rawMags = p.RawMags;
        var chartFreqs = p.ChartFreqs;
        var mags = p.ChartMags;
        var chartCoh = p.ChartCoh;
        bool paintChart = p.PaintChart;
        var micBandForGate = p.MicBand;
        var spl = p.SplOffsetDb;
        var meterSnap = p.MeterSnap;
        var splLineText = p.SplLine;
        bool pinkMeasure = p.PinkMeasure;
        bool operatorLiveRta = p.OperatorLiveRta;
        bool liveRtaSpectrumPaint = p.LiveRtaChartPaint;
        bool pipelineActive = p.OperatorLiveRtaPublished;
        bool lastSweepValid = p.LastSweepValid;
        bool cacheHidden = p.CacheHidden;
        var m = p.Plot;
        bool micUx = p.MicCalBandUx;
        int sc = p.SuccessCount;

        if (!p.RtaVocalOnlySweep
            && p.AllowRtaMeasuredOverwrite
            && paintChart)
        {
            // When painting is not allowed right now, only a hidden-tab skip is recorded. That
            // also skips the every-fourth-frame overlay refresh further down, because it sits
            // inside this else branch.
            if (!ShouldPaintLiveRtaMeasuredChart(paintChart))
            {
                RecordHiddenTabRenderSkippedIf(true);
            }
            else
            {
                // Blocks painting while pink noise is idle. When set, it outranks both the mic
                // gate and the forced pink draw below.
                bool superAmbientPause = LiveRtaMonitorRoutingHelper.IsPinkIdlePaintBlocked(
                    IsPinkNoiseSignalType(SelectedSignalType),
                    pinkMeasure,
                    p.AmbientLive,
                    liveRtaSpectrumPaint,
                    operatorLiveRta);
                bool micChartDisplayValid =
                    LiveRtaMonitorRoutingHelper.IsMicTrustedForLiveRtaChartPaint(
                        micBandForGate,
                        liveRtaSpectrumPaint);
                // A running pink measurement may draw even when the mic band is not trusted for
                // display, but it can never get past the idle block.
                bool forcePinkHardDraw = pinkMeasure && ShouldForcePinkRtaHardDrawNow();
                // Holds the skip reason for logging only. The idle block wins over the mic state,
                // so the reason is either "pink_idle_blocked" or "mic_" plus the logged mic state.
                string? rtaSpectralSkip = null;
                if (superAmbientPause)
                {
                    rtaSpectralSkip = "pink_idle_blocked";
                }
                else if (!micChartDisplayValid && !forcePinkHardDraw)
                {
                    rtaSpectralSkip = "mic_" +
                        RtaDisplaySignalGateHelper.ToLogMicState(micBandForGate);
                }

                // This is the exact complement of the skip reasons above: draw when not
                // idle-blocked and the mic is either valid or overridden by the forced pink draw.
                if (!superAmbientPause && (micChartDisplayValid || forcePinkHardDraw))
                {
                    ClearRtaDisplayPauseMessage();

                    // Raw and solver arrays are stored as copies. The chart frequency and
                    // magnitude arrays below are stored by reference instead.
                    _lastMeasuredRawFreq = (double[])freqs.Clone();
                    _lastMeasuredRawDb = (double[])rawMags.Clone();
                    _lastSolverMeasuredFreq = (double[])freqs.Clone();
                    _lastSolverMeasuredDb = (double[])rawMags.Clone();

                    _lastMeasuredFreq = chartFreqs;
                    // `paintChart` is already true inside this branch, so an empty or null
                    // coherence array always clears the stored coherence.
                    if (chartCoh is { Length: > 0 })
                    {
                        _lastMeasuredCoherenceGamma2 = (double[])chartCoh.Clone();
                    }
                    else if (paintChart)
                    {
                        _lastMeasuredCoherenceGamma2 = null;
                    }

                    _lastMeasuredDb = mags;
                    CacheAmbientRtaChartSnapshot(chartFreqs, mags);
                    // There are three display paths: pink measure hard-draws a possibly
                    // substituted spectrum, operator live RTA only logs the publish here, and any
                    // other mode does a throttled normal redraw.
                    if (pinkMeasure)
                    {
                        LogPinkMeasureVisualModeOnce();
                        if (ShouldApplyRtaChartRedrawNow())
                        {
                            var drawFreq = chartFreqs;
                            var drawMag = mags;
                            string drawSrc = "LiveEmaDuringMeasure";
                            // The draw arrays and source label start at the live EMA values. The
                            // resolver may replace all three, and its return value is not checked.
                            TryResolvePinkMeasureDisplayMagnitudes(
                                chartFreqs,
                                mags,
                                out drawFreq,
                                out drawMag,
                                out drawSrc);
                            LogPinkRtaDiag500ms(
                                $"[PinkRTA] display_source={drawSrc}");
                            // Draws with the current SPL offset and the analyzer timing read via
                            // `Volatile.Read`. A false return is logged once as HardDrawFailed.
                            if (!HardDrawPinkRtaChart(
                                    drawFreq,
                                    drawMag,
                                    chartCoh,
                                    spl,
                                    Volatile.Read(ref _rtaLastAnalyzerElapsedMs),
                                    drawSrc))
                            {
                                LogPinkRtaChartPaintSkipOnce("HardDrawFailed");
                            }
                        }
                        else
                        {
                            LogRtaChartSkipOnce("RedrawThrottle");
                        }
                    }
                    else if (operatorLiveRta)
                    {
                        LogLiveRtaSpectrumPublishThrottled(
                            meterSnap.MicDbfs,
                            freqs.Length,
                            _liveRtaDisplayCenterHz?.Length ?? 0,
                            pipelineActive);
                    }
                    else if (ShouldApplyRtaChartRedrawNow())
                    {
                        var fCopy = chartFreqs;
                        var mCopy = mags;
                        // Builds display magnitudes with the SPL offset, turns them into plot
                        // points, then applies them with coherence. The original `chartFreqs` is
                        // passed too, alongside the converted point frequencies.
                        var y = BuildRtaChartDisplayMagnitudes(mCopy, fCopy, spl, out _);
                        ApplyRtaChartPlotPoints(fCopy, y, out var cFreqs, out var cDb);
                        ApplyRtaMeasuredChartWithCoherence(cFreqs, cDb, chartCoh, chartFreqs);
                        ReapplyAllMeasurementSnapshotOverlaysThrottled();
                        InvalidatePlotWithTelemetry(
                            AnalysisPlot,
                            fullRedraw: false,
                            UiPlotInvalidateKind.LiveRta);
                        LogRtaChartApplied(cFreqs.Length, Volatile.Read(ref _rtaLastAnalyzerElapsedMs));
                    }
                    else
                    {
                        LogRtaChartSkipOnce("RedrawThrottle");
                        if (liveRtaSpectrumPaint)
                            LogLiveRtaFrameThrottled(meterSnap.MicDbfs, chartFreqs.Length, false, "redraw_throttle");
                    }
                }
                else
                {
                    // Skip path: logs the frame and the reason only when live RTA spectrum
                    // painting is on.
                    if (liveRtaSpectrumPaint)
                        LogLiveRtaFrameThrottled(meterSnap.MicDbfs, chartFreqs.Length, false, rtaSpectralSkip);
                    if (liveRtaSpectrumPaint && !string.IsNullOrEmpty(rtaSpectralSkip))
                        LogLiveRtaChartNotUpdated(rtaSpectralSkip);
                    // The pause message is set only for an untrusted mic. An idle block with a
                    // valid mic leaves the current message as it is.
                    if (!micChartDisplayValid)
                    {
                        LogRtaMicInvalidDisplayOnce(micBandForGate);
                        SetRtaDisplayPauseMessage(
                            RtaDisplaySignalGateHelper.ToPauseMessage(micBandForGate));
                    }

                    // The displayed measured snapshot is cleared only when all five conditions
                    // hold, including pink noise being selected and no live SPL or operator live
                    // RTA pipeline running.
                    if (ShouldClearRtaChartOnMicUntrusted()
                        && IsPinkNoiseSignalType(SelectedSignalType)
                        && !IsLiveRtaSplPipelineActive()
                        && !operatorLiveRta
                        && m is not null)
                    {
                        ClearMeasuredRtaDisplaySnapshot(m);
                    }
                }
                // Runs on success counts 0, 4, 8 and so on, so the locked target overlay refreshes
                // on a quarter of the frames. It runs even when the chart draw above was skipped.
                if (IsGalbevelTripleSweepMode && sc % 4 == 0)
                {
                    RefreshGalbevelLockedTargetOverlay();
                }

                // Also on every fourth success count, and never in operator live RTA: re-evaluates
                // HF reliability, then re-syncs the solver overlay and all manual EQ overlays.
                if (sc % 4 == 0 && !operatorLiveRta)
                {
                    var hfEval = EvaluateHighFrequencyReliability();
                    ApplyHfReliabilityChartVisuals(hfEval);
                    SyncSolverMeasuredOverlay();
                    ManualEq.RefreshAllOverlays();
                }
            }
        }
        else if (!p.RtaVocalOnlySweep
                 && p.AllowRtaMeasuredOverwrite
                 && cacheHidden
                 && IsRtaSignalTrustedForLiveDisplay(micBandForGate))
        {
            // The hidden-tab cache is always refreshed when the mic is trusted.
            CacheAmbientRtaChartSnapshot(chartFreqs, mags);
            // Stored measured arrays are overwritten only when there is no valid sweep, so a valid
            // sweep's stored data stays in place. On overwrite, the series source is marked
            // RtaMeasured.
            if (!lastSweepValid)
            {
                _lastMeasuredRawFreq = (double[])freqs.Clone();
                _lastMeasuredRawDb = (double[])rawMags.Clone();
                _lastSolverMeasuredFreq = (double[])freqs.Clone();
                _lastSolverMeasuredDb = (double[])rawMags.Clone();

                _lastMeasuredFreq = chartFreqs;
                if (chartCoh is { Length: > 0 })
                {
                    _lastMeasuredCoherenceGamma2 = (double[])chartCoh.Clone();
                }
                else
                {
                    _lastMeasuredCoherenceGamma2 = null;
                }

                _lastMeasuredDb = mags;
                _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            }

        }

        // Bindings and the meter are applied on every payload, whether or not the chart was
        // painted.
        ApplySplBindingsToUi(splLineText, _splMeter, spl);
        ApplyLiveMeterSnapshot(meterSnap);
        if (IsMicCal94SessionActive)
        {
            // Converts the linear peak to dBFS, flooring it at 1e-10. For example, a peak of 0.5
            // gives about -6.02 dBFS. A peak that is zero, negative or not finite gives NaN.
            double peakDbfs = float.IsFinite(meterSnap.MicPeak) && meterSnap.MicPeak > 0f
                ? 20.0 * Math.Log10(Math.Max(meterSnap.MicPeak, 1e-10))
                : double.NaN;
            ProcessMicCal94LiveSample(
                p.MicCal94Freq,
                p.MicCal94Band,
                meterSnap.MicDbfs,
                peakDbfs);
        }

        if (micUx)
        {
            // Falls back to a placeholder line when the payload has no 1 kHz band text.
            MicCalOneKhzBandLevelText = p.MicCalOneKhzBandLine ?? "1 kHz cal level: —";
        }
        else
        {
            MicCalOneKhzBandLevelText = string.Empty;
        }
        // Each insight is replaced only when the payload carries one. A null leaves the previous
        // value shown.
        if (p.PeakInsight is not null)
        {
            InsightPeakError = p.PeakInsight;
        }

        if (p.BroadInsight is not null)
        {
            InsightPriorityRegion = p.BroadInsight;
        }

        if (p.PeakInsight is not null || p.BroadInsight is not null)
        {
            // The range note is recomputed only when at least one insight changed.
            InsightDiagnosticRangeNote = ComputeInsightDiagnosticRange().SummaryNote;
        }

        // The spectrogram is fed the raw frequencies and magnitudes, not the chart-resolution
        // arrays.
        UpdateSpectrogramFrame(freqs, rawMags);
    }

    /// <summary>
    /// Uses the same conditions as `UsesFixedMagnitudeAxisScrollNavigation`, plus the octave
    /// selector. The controls can therefore show while navigation still uses the display offset.
    /// </summary>
    public bool ShowRtaMagnitudeAxisScrollControls =>
        (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        || ShowRtaChartOctaveSelector
        || IsPinkNoiseSignalType(SelectedSignalType)
        || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
        || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured
        || IsNoiseTfOperatorMode()
        || IsSweepMagnitudeYScrollContext();

    /// <summary>
    /// In display-offset mode the hint shows the offset; in fixed-scroll mode it shows the axis
    /// scroll. A value within 0.05 dB of zero shows the fixed-axis label instead. The "+0;-0;0"
    /// format renders 6 as "+6" and -12 as "-12".
    /// </summary>
    public string RtaMagnitudeAxisScrollHint =>
        !UsesFixedMagnitudeAxisScrollNavigation()
            ? System.Math.Abs(_chartVerticalDisplayOffsetDb) < 0.05
                ? "Y cố định"
                : $"Display {_chartVerticalDisplayOffsetDb:+0;-0;0} dB"
            : System.Math.Abs(_rtaMagnitudeAxisScrollDb) < 0.05
                ? "Y cố định"
                : $"Y scroll {_rtaMagnitudeAxisScrollDb:+0;-0;0} dB";

    /// <summary>
    /// When true, vertical nudges move the axis window through `_rtaMagnitudeAxisScrollDb` instead
    /// of shifting the display offset.
    /// </summary>
    internal bool UsesFixedMagnitudeAxisScrollNavigation() =>
        (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        || IsPinkNoiseSignalType(SelectedSignalType)
        || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
        || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured
        || IsNoiseTfOperatorMode()
        || IsSweepMagnitudeYScrollContext();

    /// <summary>
    /// Dispatch order: the noise-TF viewport comes first, then fixed-axis scroll, then the plain
    /// display offset. A zero direction or a disallowed adjustment does nothing.
    /// </summary>
    internal void NudgeChartVerticalNavigation(int direction, ModifierKeys modifiers)
    {
        if (direction == 0 || !CanAdjustChartVerticalDisplayOffset)
        {
            return;
        }

        if (IsNoiseTfMagnitudeViewportContext())
        {
            NudgeNoiseTfMagnitudeViewportVisual(direction > 0, modifiers);
            return;
        }

        if (UsesFixedMagnitudeAxisScrollNavigation())
        {
            double stepDb = ResolveMagnitudeAxisScrollStepDb(modifiers);
            double visualDb = direction * stepDb;
            // Scroll moves opposite to the visual shift. Example: direction +1 with Shift gives
            // visualDb 12, so the scroll goes from 0 to -12. In the sweep context the axis window
            // becomes -36…12 dB, the traces sit 12 dB higher, and the toast reads "+12 dB".
            _rtaMagnitudeAxisScrollDb -= visualDb;
            RepaintAfterMagnitudeAxisScroll();
            OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
            // A negative visualDb already formats with its own minus sign, so only positive values
            // get an explicit "+".
            string arrow = visualDb >= 0 ? "+" : string.Empty;
            PushToast($"Y axis: {arrow}{visualDb:0} dB");
            if (IsSidebarLiveRtaMonitorActive()
                || (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested))
            {
                DiagnosticLog.LiveRta(
                    $"[LiveRTA] yAxisScroll visualDb={visualDb:0} " +
                    $"totalScrollDb={_rtaMagnitudeAxisScrollDb:0.1} " +
                    $"range={_rtaMagnitudeAxisAppliedMin:0}…{_rtaMagnitudeAxisAppliedMax:0}");
            }
            return;
        }

        NudgeChartVerticalDisplayOffset(
            direction,
            ChartKeyboardNavigationHelper.ResolveVerticalOffsetStepDb(modifiers));
    }

    /// <summary>
    /// Follows the same context order as the nudge. In fixed-scroll mode, scroll and display offset
    /// are cleared together, and nothing happens if both are already within 0.05 dB of zero.
    /// </summary>
    internal void ResetChartVerticalNavigation(bool showToast = true)
    {
        if (IsNoiseTfMagnitudeViewportContext())
        {
            ResetNoiseTfMagnitudeViewport(showToast);
            return;
        }

        if (UsesFixedMagnitudeAxisScrollNavigation())
        {
            bool hadScroll = System.Math.Abs(_rtaMagnitudeAxisScrollDb) >= 0.05;
            bool hadOffset = System.Math.Abs(_chartVerticalDisplayOffsetDb) >= 0.05;
            if (!hadScroll && !hadOffset)
            {
                return;
            }

            _rtaMagnitudeAxisScrollDb = 0d;
            _chartVerticalDisplayOffsetDb = 0d;
            // Also resets chart auto-fit, so the manual reset returns to automatic fitting before
            // repainting.
            ResetChartDisplayAutoFitFromManualReset();
            RepaintAfterMagnitudeAxisScroll();
            OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
            if (showToast)
            {
                PushToast("Y axis reset");
            }

            return;
        }

        ResetChartVerticalDisplayOffset(showToast);
    }

    /// <summary>
    /// A nudge steps 6 dB, or 12 dB while Shift is held.
    /// </summary>
    private static double ResolveMagnitudeAxisScrollStepDb(ModifierKeys modifiers) =>
        (modifiers & ModifierKeys.Shift) == 0
            ? 6d
            : 12d;

    /// <summary>
    /// The contexts can overlap, so the order matters: noise TF first, then live RTA monitoring,
    /// then sweep, and otherwise a redraw of the RTA chart from its stored bands. Nothing happens
    /// without a plot.
    /// </summary>
    private void RepaintAfterMagnitudeAxisScroll()
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        if (IsNoiseTfMagnitudeViewportContext())
        {
            ApplyNoiseTfMagnitudeAxisView(force: true);
            AnalysisPlot.InvalidatePlot(updateData: false);
            return;
        }

        if (IsSidebarLiveRtaMonitorActive()
            || (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested))
        {
            ApplyRtaMagnitudeAxisForLiveRtaSpl();
            // Live RTA repaints from its last frame rather than waiting for the next analyzer
            // frame.
            TryRepaintLiveRtaChartFromLastFrame(force: true);
            return;
        }

        if (IsSweepMagnitudeYScrollContext())
        {
            ApplySweepMagnitudeAxisView(force: true);
            ApplySweepMagnitudeDisplayModeToChart(false);
            AnalysisPlot.InvalidatePlot(updateData: false);
            return;
        }

        ApplyRtaMagnitudeAxisForCurrentMode(force: true);
        RedrawRtaChartFromStoredBands();
        AnalysisPlot.InvalidatePlot(updateData: false);
    }

    /// <summary>Legacy RTA-only magnitude scroll entry (delegates to chart navigation).</summary>
    internal void NudgeRtaMagnitudeAxisView(int direction) =>
        NudgeChartVerticalNavigation(direction, ModifierKeys.None);

    /// <summary>
    /// Sets the sweep dB axis to a ±24 dB window shifted by the scroll. The call is skipped when
    /// both ends are within 0.05 dB of the last applied range, unless `force` is set. The applied
    /// range is recorded so the next call can skip.
    /// </summary>
    internal void ApplySweepMagnitudeAxisView(bool force = false)
    {
        if (AnalysisPlot is null)
        {
            return;
        }

        LinearAxis? dbAxis = DbAxis;
        if (dbAxis is null)
        {
            return;
        }

        const double baseMinDb = -24.0;
        const double baseMaxDb = 24.0;
        double offset = _rtaMagnitudeAxisScrollDb;
        double desiredMin = baseMinDb + offset;
        double desiredMax = baseMaxDb + offset;
        if (!force
            && Math.Abs(_rtaMagnitudeAxisAppliedMin - desiredMin) < 0.05
            && Math.Abs(_rtaMagnitudeAxisAppliedMax - desiredMax) < 0.05)
        {
            return;
        }

        AnalysisPlotFactory.RestoreDefaultMagnitudeAxisStyle(AnalysisPlot);
        AnalysisPlotFactory.ApplyLinearAxisViewRange(dbAxis, desiredMin, desiredMax);
        ApplySweepProfileFrequencyAxis("Sweep");
        _rtaMagnitudeAxisAppliedMin = desiredMin;
        _rtaMagnitudeAxisAppliedMax = desiredMax;
        OnPropertyChanged(nameof(ShowRtaMagnitudeAxisScrollControls));
    }

    /// <summary>
    /// True for the "Sweep" signal type in any letter case, for a sweep-measured series, or
    /// whenever `LastSweepValid` is set.
    /// </summary>
    private bool IsSweepMagnitudeYScrollContext() =>
        string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase)
        || _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured
        || LastSweepValid;

    private bool ShouldApplyRtaMagnitudeAxisStyle() =>
        ShouldApplyRtaRelativeDisplayNormalization()
        || SelectedRtaDisplayLevelMode == RtaDisplayLevelMode.AbsoluteDbfsBand;

    /// <summary>
    /// Setting the applied range to NaN makes the next tolerance check fail, because NaN compares
    /// false. The next axis apply is therefore never skipped.
    /// </summary>
    private void ResetRtaMagnitudeAxisViewState()
    {
        _rtaMagnitudeAxisScrollDb = 0d;
        _rtaMagnitudeAxisAppliedMin = double.NaN;
        _rtaMagnitudeAxisAppliedMax = double.NaN;
        ResetChartVerticalDisplayOffsetState();
    }

    /// <summary>
    /// Zeroing the recorded sample rate makes the next pipeline check record fresh parameters
    /// instead of resetting again.
    /// </summary>
    private void ResetRtaMeasureAccumulator(string reason)
    {
        _rtaMeasureAccumulator.Reset();
        _rtaAccumulatorLastSampleRate = 0;
        _rtaAccumulatorLastFftSize = 0;
        ResetRtaCoherenceDisplayState(reason);
        ZenveTecDiag.Log($"[RoomEQ] accumulator reset reason={reason}");
    }

    /// <summary>
    /// The first call after a reset only records the parameters. After that, a change of more than
    /// 0.5 Hz or any FFT size change resets the accumulator. For example, 48000 to 48000.3 is kept,
    /// while 44100 to 48000 or 8192 to 16384 resets.
    /// </summary>
    private void MaybeResetRtaMeasureAccumulatorForPipeline(double sampleRate, int fftSize)
    {
        if (_rtaAccumulatorLastSampleRate <= 0)
        {
            _rtaAccumulatorLastSampleRate = sampleRate;
            _rtaAccumulatorLastFftSize = fftSize;
            return;
        }

        if (Math.Abs(_rtaAccumulatorLastSampleRate - sampleRate) <= 0.5
            && _rtaAccumulatorLastFftSize == fftSize)
        {
            return;
        }

        ResetRtaMeasureAccumulator("sample_rate_or_fft_change");
        _rtaAccumulatorLastSampleRate = sampleRate;
        _rtaAccumulatorLastFftSize = fftSize;
    }

    /// <summary>
    /// NaN and infinite entries are not counted.
    /// </summary>
    private static int CountFiniteSpectrumPoints(IReadOnlyList<double> db)
    {
        int n = 0;
        for (int i = 0; i < db.Count; i++)
        {
            if (double.IsFinite(db[i]))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Only Good and High frames feed the room average.
    /// </summary>
    private static bool IsMicBandTrustedForRoomEqAccumulation(LiveSignalBand band) =>
        band is LiveSignalBand.Good or LiveSignalBand.High;

    /// <summary>
    /// Only mic bands classified Good or High are accumulated, and other frames are recorded as
    /// dropped. Frames with too few finite points return without being recorded as dropped. The
    /// pipeline check runs before the push so a frame from a new configuration is not mixed into
    /// the old average.
    /// </summary>
    private void TryPushPinkRoomEqAccumulatorFrame(
        double[] frequenciesHz,
        double[] magnitudeDb,
        LiveMeterSnapshot meterSnap,
        double sampleRate,
        int fftSize)
    {
        LiveSignalBand micBand = LiveSignalClassifier.ClassifyCold(
            meterSnap.MicDbfs,
            meterSnap.MicPeak);
        if (!IsMicBandTrustedForRoomEqAccumulation(micBand))
        {
            RecordPinkRoomEqInvalidFrame();
            return;
        }

        int points = CountFiniteSpectrumPoints(magnitudeDb);
        if (points < AsioChannelOptionCount)
        {
            return;
        }

        MaybeResetRtaMeasureAccumulatorForPipeline(sampleRate, fftSize);
        ConfigureAccumulatorFrameHop(sampleRate, fftSize);
        if (!_rtaMeasureAccumulator.PushFrame(frequenciesHz, magnitudeDb))
        {
            return;
        }

        LogAccumulatorPush();
        UpdatePinkRtaCaptureStatusLine();
    }

    private void TryPushPinkRoomEqAccumulatorPowerFrame(
        double[] frequenciesHz,
        double[] bandPower,
        LiveMeterSnapshot meterSnap,
        double sampleRate,
        int fftSize)
    {
        LiveSignalBand micBand = LiveSignalClassifier.ClassifyCold(
            meterSnap.MicDbfs,
            meterSnap.MicPeak);
        if (!IsMicBandTrustedForRoomEqAccumulation(micBand))
        {
            RecordPinkRoomEqInvalidFrame();
            return;
        }

        // In the power variant, only finite values above zero count as valid points.
        int points = 0;
        for (int i = 0; i < bandPower.Length; i++)
        {
            if (double.IsFinite(bandPower[i]) && bandPower[i] > 0.0)
            {
                points++;
            }
        }

        if (points < AsioChannelOptionCount)
        {
            return;
        }

        MaybeResetRtaMeasureAccumulatorForPipeline(sampleRate, fftSize);
        ConfigureAccumulatorFrameHop(sampleRate, fftSize);
        // A false return from the accumulator skips the push logging and the status-line update.
        if (!_rtaMeasureAccumulator.PushPowerFrame(frequenciesHz, bandPower))
        {
            return;
        }

        LogAccumulatorPush();
        UpdatePinkRtaCaptureStatusLine();
    }

    /// <summary>
    /// The hop is half an FFT in seconds, raised to at least the chart throttle interval. For
    /// example, 8192 at 48000 Hz gives about 0.085 s. A non-positive sample rate falls back to
    /// 0.050 s.
    /// </summary>
    private void ConfigureAccumulatorFrameHop(double sampleRate, int fftSize)
    {
        double hopS = sampleRate > 0 ? fftSize * 0.5 / sampleRate : 0.050;
        double chartThrottleS = ChartUiThrottleMs / 1000.0;
        _rtaMeasureAccumulator.SetFrameHopSeconds(Math.Max(chartThrottleS, hopS));
    }

    private void RecordPinkRoomEqInvalidFrame()
    {
        _rtaMeasureAccumulator.RecordDroppedInvalidFrame();
    }

    private void LogAccumulatorPush()
    {
        // Logs the valid point count of the current average and the frame count after each
        // accepted push.
        int points = _rtaMeasureAccumulator.CountValidPointsInAverage();
        ZenveTecDiag.Log(
            $"[RoomEQ] accumulatorInput=UnsmoothedRawFftPower profile={CurrentRtaProfileLogLabel} " +
            $"resolution={CurrentRtaResolutionLogLabel} fftSize={EffectiveRtaFftSize} " +
            $"push frame={_rtaMeasureAccumulator.FrameCount} " +
            $"validPoints={points}");

        // The pink-specific throttled log also reports valid frames and trusted seconds.
        if (IsPinkNoiseMeasureActive())
        {
            LogPinkRtaAccumulatorPushThrottled(
                _rtaMeasureAccumulator.ValidFrameCount,
                _rtaMeasureAccumulator.TrustedSeconds);
        }
    }

    /// <summary>
    /// Prefers the accumulator average, which needs at least the readiness minimum of seconds,
    /// banded to the selected resolution. If banding fails, it returns false without a fallback.
    /// Only technician mode falls back to a copy of the last displayed frame, with a frame count of
    /// 1.
    /// </summary>
    private bool TryGetRoomEqPinkCaptureSpectrum(
        out double[] frequenciesHz,
        out double[] measuredDb,
        out int frameCount,
        out double averageSeconds,
        out bool fromAccumulator)
    {
        frequenciesHz = Array.Empty<double>();
        measuredDb = Array.Empty<double>();
        frameCount = 0;
        averageSeconds = 0;
        fromAccumulator = false;

        if (_rtaMeasureAccumulator.TryGetAverage(
                out frequenciesHz,
                out measuredDb,
                out frameCount,
                out averageSeconds,
                minAverageSeconds: ResolvePinkMinReadySecondsForReadiness()))
        {
            fromAccumulator = true;
            // The unbanded raw average is stored before banding replaces the output arrays.
            StorePinkRtaAveragedRawCapture(frequenciesHz, measuredDb);
            if (!TryBandPinkRtaSpectrumAtSelectedResolution(
                    frequenciesHz,
                    measuredDb,
                    out var bandHz,
                    out var bandDb))
            {
                return false;
            }

            frequenciesHz = bandHz;
            measuredDb = bandDb;
            int pointCount = CountFiniteSpectrumPoints(measuredDb);
            ZenveTecDiag.Log(
                $"[RoomEQ] averageSource=RtaAccumulator " +
                $"accumulatorInput=UnsmoothedRawFftPower profile={CurrentRtaProfileLogLabel} " +
                $"resolution={CurrentRtaResolutionLogLabel} fftSize={EffectiveRtaFftSize} " +
                $"seconds={averageSeconds:0.##} frames={frameCount} " +
                $"points={pointCount}");
            return true;
        }

        if (!IsTechnicianMode)
        {
            return false;
        }

        var freq = _lastMeasuredFreq;
        var db = _lastMeasuredDb;
        // The fallback needs equal-length frequency and dB arrays, each holding at least
        // `AsioChannelOptionCount` entries.
        if (freq is null || freq.Length < AsioChannelOptionCount
            || db is null || db.Length < AsioChannelOptionCount
            || freq.Length != db.Length)
        {
            return false;
        }

        ZenveTecDiag.Log(
            "[RoomEQ] RTA accumulator unavailable; falling back to last displayed frame.");
        frequenciesHz = (double[])freq.Clone();
        measuredDb = (double[])db.Clone();
        frameCount = 1;
        // Reports the last sweep duration as the fallback's averaging time.
        averageSeconds = _lastMeasureSweepDurationSeconds;
        fromAccumulator = false;
        return true;
    }

    /// <summary>
    /// An accumulator capture is validated on frame count, seconds, point count and mic band. A
    /// fallback snapshot uses the snapshot validator. A validator's null reason falls back to the
    /// default not-ready message.
    /// </summary>
    private bool IsRoomEqPinkCaptureReady(
        LiveSignalBand micBand,
        out string statusMessage)
    {
        statusMessage = RoomEqNotReadyExtendedMessage;
        if (!TryGetRoomEqPinkCaptureSpectrum(
                out var freq,
                out var db,
                out var frames,
                out var seconds,
                out var fromAccumulator))
        {
            return false;
        }

        RoomEqPlanOptions roomOpts = BuildRoomEqPlanOptionsForCapture();
        if (fromAccumulator)
        {
            if (!RoomEqCaptureValidator.TryValidatePinkRtaAccumulator(
                    frames,
                    seconds,
                    freq.Length,
                    micBand,
                    roomOpts,
                    out var reason))
            {
                statusMessage = reason ?? RoomEqNotReadyExtendedMessage;
                return false;
            }

            statusMessage = $"Room Average ready — {seconds:0.0} s, {frames} frames";
            return true;
        }

        if (!RoomEqCaptureValidator.TryValidatePinkRtaCapture(
                freq,
                micBand,
                seconds,
                roomOpts,
                out var snapshotReason))
        {
            statusMessage = snapshotReason ?? RoomEqNotReadyExtendedMessage;
            return false;
        }

        statusMessage = "Room EQ ready — save room average.";
        return true;
    }

    /// <summary>
    /// While a pink measurement runs, the configured capture mode sets the minimum. Otherwise the
    /// Infinite mode's minimum applies.
    /// </summary>
    private double ResolvePinkMinReadySecondsForReadiness()
    {
        if (IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType))
        {
            return ResolvePinkMinReadySeconds();
        }

        return PinkRtaCaptureModeHelper.GetMinReadySeconds(PinkRtaCaptureMode.Infinite);
    }

    /// <summary>Best-effort chart while measure is running — average may be invalid until finalize.</summary>
    internal bool TryGetPinkRtaMeasureProgressChartSpectrum(
        out double[] frequenciesHz,
        out double[] magnitudeDb)
    {
        // Outside a pink measurement, this returns false with empty arrays. Otherwise it returns
        // the accumulator's best-effort average banded to the selected resolution.
        frequenciesHz = Array.Empty<double>();
        magnitudeDb = Array.Empty<double>();
        if (!IsPinkNoiseMeasureActive())
        {
            return false;
        }

        if (!_rtaMeasureAccumulator.TryGetBestEffortAverage(
                out var freq,
                out var db,
                out _,
                out _))
        {
            return false;
        }

        return TryBandPinkRtaSpectrumAtSelectedResolution(freq, db, out frequenciesHz, out magnitudeDb);
    }

    internal bool LastRtaMeasurementUntrusted => _lastRtaMeasurementUntrusted;

    /// <summary>
    /// Clears every RTA trust and average field before a new capture, then logs the cleared state.
    /// </summary>
    internal void ResetRtaSessionTrustForNewCapture()
    {
        LastRtaMeasurementValid = false;
        _lastRtaMeasurementUntrusted = false;
        RoomAverageReady = false;
        LastRtaAverageSeconds = 0;
        LastRtaAverageFrameCount = 0;
        LogMeasurementTrustState();
    }

    /// <summary>
    /// `LastSweepValid` is always cleared first. A capture that was not plotted is marked invalid
    /// immediately. A plotted one is trusted only if readiness passes and the spectrum can be
    /// re-read for its frame count and seconds.
    /// </summary>
    internal void ApplyPinkRtaTrustAfterFinalize(bool plotted)
    {
        LastSweepValid = false;
        if (!plotted)
        {
            ApplyInvalidPinkRtaTrust();
            LogMeasurementTrustState();
            NotifyRtaTrustDependentCommands();
            return;
        }

        // The spectrum is fetched twice, once inside the readiness check and once here, so its
        // raw-capture storing and logging run twice.
        if (IsRoomEqPinkCaptureReady(MicLiveBand, out _)
            && TryGetRoomEqPinkCaptureSpectrum(
                out _,
                out _,
                out var frames,
                out var seconds,
                out _))
        {
            LastRtaMeasurementValid = true;
            _lastRtaMeasurementUntrusted = false;
            RoomAverageReady = true;
            LastRtaAverageSeconds = seconds;
            LastRtaAverageFrameCount = frames;
            ZenveTecDiag.Log("[RoomEQ] trustSource=RtaAverage");
        }
        else
        {
            ApplyInvalidPinkRtaTrust();
            // An earlier saved room measurement is not touched here; its presence is only logged.
            if (HasRoomEqMeasurement)
            {
                ZenveTecDiag.Log(
                    "[RoomEQ] using previous trusted saved average; latest RTA capture untrusted");
            }
        }

        LogMeasurementTrustState();
        NotifyRtaTrustDependentCommands();
    }

    /// <summary>
    /// Marks the latest RTA capture as untrusted and zeroes its average statistics.
    /// </summary>
    private void ApplyInvalidPinkRtaTrust()
    {
        LastRtaMeasurementValid = false;
        _lastRtaMeasurementUntrusted = true;
        RoomAverageReady = false;
        LastRtaAverageSeconds = 0;
        LastRtaAverageFrameCount = 0;
    }

    internal void LogSweepTrustStateAfterFinalize()
    {
        LogMeasurementTrustState();
    }

    internal void LogMeasurementTrustState()
    {
        ZenveTecDiag.Log(
            $"[State] Sweep valid={LastSweepValid} untrusted={_lastAcousticMeasurementUntrusted}");
        ZenveTecDiag.Log(
            $"[State] RTA valid={LastRtaMeasurementValid} untrusted={_lastRtaMeasurementUntrusted} " +
            $"avgSeconds={LastRtaAverageSeconds:0.##} frames={LastRtaAverageFrameCount}");
    }

    internal void LogClassicSuggestEqBlocked(string reason)
    {
        ZenveTecDiag.Log($"[SuggestEQ] source=Sweep blocked={reason}");
    }

    internal void LogRoomEqSuggestBlocked(string reason)
    {
        ZenveTecDiag.Log($"[SuggestEQ] source=RoomEQ blocked={reason}");
    }

    /// <summary>
    /// Pink noise without a valid sweep gets a fixed message, because that capture has magnitude
    /// only. Every other case uses the phase/delay gate helper's message.
    /// </summary>
    internal string ResolveFinePhaseBlockedMessageForCurrentSignal()
    {
        if (!LastSweepValid && IsPinkNoiseSignalType(SelectedSignalType))
        {
            return "Fine Phase/FIR requires a valid Sweep measurement with phase/delay. " +
                   "Pink Noise only provides RTA magnitude.";
        }

        return FinePhaseDelayGateHelper.BuildBlockedMessage(BuildFinePhaseDelayGateInput());
    }

    /// <summary>
    /// Raises both trust-dependent properties and re-queries the can-execute state of the three EQ
    /// and save commands after any trust change.
    /// </summary>
    private void NotifyRtaTrustDependentCommands()
    {
        OnPropertyChanged(nameof(CanSuggestRoomEqPeq));
        OnPropertyChanged(nameof(CanSaveRoomAverage));
        SaveRoomAverageCommand.NotifyCanExecuteChanged();
        SuggestRoomEqPeqCommand.NotifyCanExecuteChanged();
        SuggestEqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reapplies the selected analysis profile with a forced resolution, and only in operator mode.
    /// </summary>
    internal void ApplyOperatorRtaDisplayPolicy()
    {
        if (!IsOperatorMode)
        {
            return;
        }

        ApplyRtaAnalysisProfileSettings(SelectedRtaAnalysisProfile, forceResolution: true);
    }

    internal bool IsPinkRtaMeasureVisualActive() =>
        IsPinkNoiseMeasureActive();

    /// <summary>
    /// Drops the cached visual display magnitudes and the logged-session marker.
    /// </summary>
    internal void ResetPinkMeasureVisualDisplayState()
    {
        _pinkMeasureVisualDisplayDb = null;
        _pinkMeasureVisualModeLoggedSession = 0;
    }

    internal void LogPinkMeasureVisualModeOnce()
    {
        if (!IsPinkRtaMeasureVisualActive())
        {
            return;
        }

        // Reads the session id with `Volatile.Read` and logs at most once per session id value.
        int sessionId = (int)Volatile.Read(ref _rtaSessionId);
        if (sessionId == _pinkMeasureVisualModeLoggedSession)
        {
            return;
        }

        _pinkMeasureVisualModeLoggedSession = sessionId;
        ZenveTecDiag.Log(
            "[PinkRTA] measure_visual_mode=SmoothFast " +
            "fftSize=8192 " +
            $"fps={PinkMeasureVisualDisplayHelper.EffectiveChartFps} " +
            "alpha=0.38 " +
            "blendBeta=0.30");
        ZenveTecDiag.Log(
            "[PinkRTA] accumulator_source=RawPowerAverage unchanged");
    }
}
