/*
 * Draws the live pink-noise RTA magnitude trace onto the shared analysis plot, and also handles
 * the V-key average resets and the diagnostic logging around pink measurement.
 * HardDrawPinkRtaChart tries its sources in order: first the caller's snapshot, then the
 * accumulator capture spectrum, then a flat floor line. It maps magnitudes to display dB, widens
 * the frequency span, and pushes the points through AnalysisPlotFactory, retrying with the floor
 * line if that fails. The finalize path keeps copies of the measured arrays and then uses the same
 * draw. Methods share fields such as the applied axis min/max, first-frame and one-time log flags,
 * and a single 500 ms log throttle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot.Axes;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Returns true only when at least two points end up plotted. The reason string is written to
    /// the logs and also selects a full or light plot invalidation. The frequency and magnitude
    /// arrays must be non-null; only the coherence snapshot is null-checked.
    /// </summary>
    internal bool HardDrawPinkRtaChart(
        double[] chartFreqsSnapshot,
        double[] chartMagsSnapshot,
        double[] chartCohSnapshot,
        double splOffsetSnap,
        long analyzerMs,
        string reason)
    {
        // Without a plot model nothing can be drawn, so the skip is logged and the method reports
        // failure.
        if (AnalysisPlot == null)
        {
            LogPinkRtaChartPaintSkipOnce("NoPlotModel");
            return false;
        }

        // The axis style is applied first so that the axis bounds resolved next reflect the
        // freshly applied range instead of stale values.
        ForcePinkRtaAxisForMeasure();

        {
            LogPinkRtaChartBeforeState();

            // These fall back to -84 / -24 dB when no finite axis range has been applied yet.
            double axisMin = ResolvePinkRtaAxisMinY();
            double axisMax = ResolvePinkRtaAxisMaxY();

            double[] drawFreq;
            double[] drawMag;
            double minDb;
            double maxDb;

            // The snapshot is used only when it has at least two frequencies and an equal-length
            // magnitude array; otherwise the accumulator spectrum is tried.
            if (chartFreqsSnapshot.Length >= 2 && chartMagsSnapshot.Length == chartFreqsSnapshot.Length)
            {
                // Converts the absolute dB snapshot to display magnitudes including the SPL
                // offset. The raw min/max logged later come from these mapped values.
                var mapped = BuildPinkRtaHardDrawMagnitudes(
                    chartMagsSnapshot,
                    chartFreqsSnapshot,
                    splOffsetSnap,
                    axisMin,
                    axisMax);
                (minDb, maxDb) = ComputeMappedDbMinMax(mapped);
                // Produces the arrays actually handed to the plot from the snapshot frequencies
                // and the mapped magnitudes.
                ApplyRtaChartPlotPoints(chartFreqsSnapshot, mapped, out drawFreq, out drawMag);

                // When the span helper succeeds, drawFreq/drawMag are replaced by the extended
                // arrays, and only then is the frequency range logged.
                if (TryApplyPinkRtaDisplayFrequencySpan(
                        axisMin,
                        ref drawFreq,
                        ref drawMag,
                        out var rawMinHz,
                        out var rawMaxHz,
                        out var plotMinHz,
                        out var plotMaxHz))
                {
                    LogPinkRtaFreqRangeThrottled(
                        chartFreqsSnapshot,
                        drawFreq,
                        rawMinHz,
                        rawMaxHz,
                        plotMinHz,
                        plotMaxHz,
                        drawFreq.Length);
                }
            }
            else if (TryGetPinkRtaAccumulatorDrawSpectrum(out drawFreq, out drawMag))
            {
                // The accumulator path maps magnitudes the same way but skips the plot-point step,
                // so the spectrum goes straight to span extension.
                drawMag = BuildPinkRtaHardDrawMagnitudes(
                    drawMag,
                    drawFreq,
                    splOffsetSnap,
                    axisMin,
                    axisMax);
                (minDb, maxDb) = ComputeMappedDbMinMax(drawMag);
                // The result is ignored here. On failure the arrays stay as mapped.
                TryApplyPinkRtaDisplayFrequencySpan(
                    axisMin,
                    ref drawFreq,
                    ref drawMag,
                    out _,
                    out _,
                    out _,
                    out _);
            }
            else if (TryBuildPinkRtaFallbackFloorLine(axisMin, out drawFreq, out drawMag))
            {
                ZenveTecDiag.Log(
                    $"[PinkRTA] fallback_floor_line reason=ValidationFailOrNoVisiblePoints points={drawFreq.Length}");
                // Every point of the floor line has the same level, so the first element is both
                // the minimum and the maximum.
                minDb = maxDb = drawMag[0];
            }
            else
            {
                // Reached when no source yielded points; the skip is logged once with the caller's
                // reason.
                LogPinkRtaChartPaintSkipOnce("HardDrawNoSource", "reason=" + reason);
                return false;
            }

            // If the factory rejects the series, one retry is made with the floor line so the
            // chart does not stay empty.
            if (!AnalysisPlotFactory.HardApplyPinkRtaMeasuredLine(
                    AnalysisPlot,
                    drawFreq,
                    drawMag,
                    axisMin,
                    axisMax,
                    out var plottedCount,
                    out var drawMinDb,
                    out var drawMaxDb))
            {
                // On success the retry overwrites drawFreq/drawMag, so the style and stored series
                // below describe the floor line, not the rejected data.
                if (TryBuildPinkRtaFallbackFloorLine(axisMin, out drawFreq, out drawMag) &&
                    AnalysisPlotFactory.HardApplyPinkRtaMeasuredLine(
                        AnalysisPlot,
                        drawFreq,
                        drawMag,
                        axisMin,
                        axisMax,
                        out plottedCount,
                        out drawMinDb,
                        out drawMaxDb))
                {
                    ZenveTecDiag.Log(
                        $"[PinkRTA] fallback_floor_line reason=HardApplyFailed points={drawFreq.Length}");
                }
                else
                {
                    // Both the data and the floor line were rejected, so the frame counts as not
                    // drawn.
                    LogPinkRtaChartPaintSkipOnce("HardApplyFailed", "reason=" + reason);
                    return false;
                }
            }

            // Recording RTA as the series source lets ForcePinkRtaAxisForMeasure keep applying the
            // RTA axis even after pink measurement itself is no longer active.
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            ApplyPinkRtaHardDrawChartStyle(drawFreq, drawMag);
            if (ShouldShowRtaMeasuredLineTrace())
            {
                // Runs after styling so the line trace stays visible whatever the style step set.
                AnalysisPlotFactory.ForcePinkRtaMeasuredLineVisible(AnalysisPlot);
            }

            // Coherence is shown only when the live-coherence option allows it and the caller
            // actually passed a non-empty coherence snapshot.
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                ShouldShowRtaMeasuredLineTrace(),
                ShouldShowLiveRtaCoherenceOnChart(true) && chartCohSnapshot != null && chartCohSnapshot.Length > 0,
                useLightInvalidation: true);
            AnalysisPlotFactory.LogPinkRtaMeasuredVisibilityGuard(AnalysisPlot);
            // Finalize, octave-change and display-offset draws pass 0 to reapply overlays at once.
            // Ordinary live frames pass 500 so overlays are not rebuilt every frame.
            ReapplyAllMeasurementSnapshotOverlaysThrottled(
                PinkRtaHardDrawNeedsFullInvalidate(reason) ? 0 : 500);
            AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "PinkRTA");
            // OxyPlot's InvalidatePlot(true) also refreshes series data; false only repaints,
            // which is enough for routine live frames.
            AnalysisPlot.InvalidatePlot(PinkRtaHardDrawNeedsFullInvalidate(reason));

            LogPinkRtaDiag500ms(
                $"[PinkRTA] hard_draw_line points={plottedCount} rawMin={minDb:0.##} rawMax={maxDb:0.##} " +
                $"drawMin={drawMinDb:0.##} drawMax={drawMaxDb:0.##} visible=true reason={reason}");
            LogPinkRtaChartAfterState(plottedCount);

            // The live-chart flag and the method's result both require at least two plotted
            // points.
            _pinkRtaLiveChartPlotted = plottedCount >= 2;
            StoreDisplayedRtaPlotSeries(drawFreq, drawMag);
            // The first-frame message is written only while the flag is still false and this frame
            // plotted a line.
            if (!_pinkRtaFirstFramePlotted && _pinkRtaLiveChartPlotted)
            {
                _pinkRtaFirstFramePlotted = true;
                ZenveTecDiag.Log(
                    $"[PinkRTA] first_frame_plotted points={plottedCount} minDb={drawMinDb:0.##} maxDb={drawMaxDb:0.##} " +
                    $"style={RtaChartDisplayStyleHelper.ToUiLabel(SelectedRtaChartDisplayStyle)}");
            }
            LogRtaChartApplied(plottedCount, analyzerMs);

            return _pinkRtaLiveChartPlotted;
        }
    }

    /// <summary>
    /// Case-insensitive substring match. For example, "FinalizeAccumulator" and
    /// "FinalizeFloorMicGood" both contain "Finalize" and force a full invalidate.
    /// </summary>
    private static bool PinkRtaHardDrawNeedsFullInvalidate(string reason) =>
        reason.Contains("Finalize", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("OctaveChange", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("DisplayOffset", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a plot and at least two frequency points with an equal number of dB values;
    /// otherwise nothing is stored or drawn.
    /// </summary>
    internal bool TryPinkRtaFinalizeHardDraw(
        double[] plotFreq,
        double[] plotDb,
        double[]? coherenceGamma2,
        IReadOnlyList<double>? coherenceSourceFreqHz)
    {
        if (AnalysisPlot == null || plotFreq.Length < 2 || plotFreq.Length != plotDb.Length)
        {
            return false;
        }

        ForcePinkRtaAxisForMeasure();
        // Clones are kept so later changes to the caller's arrays do not alter the stored last
        // measurement.
        _lastMeasuredFreq = (double[])plotFreq.Clone();
        _lastMeasuredDb = (double[])plotDb.Clone();

        // The coherence array goes in as the coherence snapshot, where it only decides whether the
        // coherence series is shown.
        if (HardDrawPinkRtaChart(
                plotFreq,
                plotDb,
                coherenceGamma2,
                SplOffsetDb,
                analyzerMs: 0,
                "FinalizeAccumulator"))
        {
            ZenveTecDiag.Log(
                $"[PinkRTA] finalize_hard_draw_from_accumulator points={plotFreq.Length}");
            return true;
        }

        // When the accumulator draw fails, a floor line is drawn only if the mic band is Good or
        // High, so the chart is not left blank while the input is clearly alive.
        if (MicLiveBand is LiveSignalBand.Good or LiveSignalBand.High &&
            TryBuildPinkRtaFallbackFloorLine(ResolvePinkRtaAxisMinY(), out var floorFreq, out var floorDb) &&
            HardDrawPinkRtaChart(floorFreq, floorDb, null, SplOffsetDb, analyzerMs: 0, "FinalizeFloorMicGood"))
        {
            ZenveTecDiag.Log("[PinkRTA] finalize_floor_line reason=NoAccumulatorSpectrumButMicGood");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Alias that forwards every argument unchanged to TryPinkRtaFinalizeHardDraw.
    /// </summary>
    internal bool TryPinkRtaFinalizePlotFromAccumulator(
        double[] plotFreq,
        double[] plotDb,
        double[]? coherenceGamma2,
        IReadOnlyList<double>? coherenceSourceFreqHz) =>
        TryPinkRtaFinalizeHardDraw(plotFreq, plotDb, coherenceGamma2, coherenceSourceFreqHz);

    /// <summary>
    /// Acts only during an active pink-noise measurement, passing the line-trace preference and the
    /// resolved axis floor to the factory.
    /// </summary>
    internal void EnsurePinkRtaMeasuredVisibleWhenMeasuring()
    {
        if (AnalysisPlot == null || !IsPinkNoiseMeasureActive())
        {
            return;
        }

        AnalysisPlotFactory.EnsurePinkRtaMeasuredOrBarsVisible(
            AnalysisPlot,
            ShouldShowRtaMeasuredLineTrace(),
            ResolvePinkRtaAxisMinY());
    }

    /// <summary>
    /// The flag is set by NotifyPinkRtaBarsFallbackToLine, and nothing in this code clears it.
    /// </summary>
    internal bool ShouldForcePinkRtaLineFallbackForStyle()
    {
        return _pinkRtaSessionLineFallback;
    }

    /// <summary>
    /// Called when bar drawing produced no bars. From then on, style selection is told to force the
    /// line fallback.
    /// </summary>
    internal void NotifyPinkRtaBarsFallbackToLine(int pointCount, double minDb, double maxDb)
    {
        _pinkRtaSessionLineFallback = true;
        ZenveTecDiag.Log(
            $"[PinkRTA] bars_fallback_to_line reason=BarCountZero points={pointCount} " +
            $"minDb={minDb:0.##} maxDb={maxDb:0.##}");
    }

    /// <summary>
    /// Skips the plot-less case, the case where neither pink measurement nor an RTA-sourced series
    /// is current, and any noise TF mode or noise TF series, which keep their own axis.
    /// </summary>
    internal void ForcePinkRtaAxisForMeasure()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        if (!IsPinkNoiseMeasureActive() && _measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured)
        {
            return;
        }

        if (IsNoiseTfOperatorMode() || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured)
        {
            return;
        }

        // The factory computes the range from the current scroll offset. If it declines, the
        // previously applied min/max stay in place.
        if (!AnalysisPlotFactory.TryApplyPinkNoiseMeasureAxisStyle(
                AnalysisPlot,
                _rtaMagnitudeAxisScrollDb,
                out var axisMin,
                out var axisMax))
        {
            return;
        }

        // These stored bounds are what ResolvePinkRtaAxisMinY/MaxY return to the draw and
        // floor-line code.
        _rtaMagnitudeAxisAppliedMin = axisMin;
        _rtaMagnitudeAxisAppliedMax = axisMax;
        AnalysisPlotFactory.TryApplyRtaSmaartLiveChartChrome(AnalysisPlot, active: true);
        RefreshStackedAnalysisChartSeam();
        // The left linear axis is treated as the magnitude axis for this viewport log.
        var mag = AnalysisPlot.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (mag != null)
        {
            LogPinkRtaDiag500ms(
                $"[PinkRTA] axis_viewport actualMin={mag.ActualMinimum:0.##} actualMax={mag.ActualMaximum:0.##} " +
                $"min={mag.Minimum:0.##} max={mag.Maximum:0.##}");
        }

        // The force-axis message is logged only once, on the first successful application.
        if (_pinkRtaForceAxisLogged)
        {
            return;
        }

        _pinkRtaForceAxisLogged = true;
        ZenveTecDiag.Log(
            $"[PinkRTA] force_rta_axis min={axisMin:0.##} max={axisMax:0.##} reason=PinkNoiseMeasure");
        LogPinkRtaDiag500ms(
            $"[PinkRTA] axis_state min={axisMin:0.##} max={axisMax:0.##}");
    }

    /// <summary>
    /// Converts absolute dB to displayed magnitudes with the SPL offset by delegating to
    /// BuildRtaChartDisplayMagnitudes, discarding its extra output.
    /// </summary>
    internal double[] BuildPinkRtaHardDrawMagnitudes(
        double[] absoluteDb,
        double[] freqHz,
        double splOffsetDb,
        double axisMin,
        double axisMax)
    {
        return BuildRtaChartDisplayMagnitudes(absoluteDb, freqHz, splOffsetDb, out _);
    }

    internal void StoreDisplayedRtaPlotSeries(double[] plotFreqHz, double[] displayedRtaDb)
    {
        // An invalid series leaves the previously stored displayed series untouched.
        if (plotFreqHz.Length < 2 || plotFreqHz.Length != displayedRtaDb.Length)
        {
            return;
        }

        _lastDisplayedRtaPlotFreq = (double[])plotFreqHz.Clone();
        _lastDisplayedRtaPlotDb = (double[])displayedRtaDb.Clone();
    }

    private void ApplyPinkRtaHardDrawChartStyle(double[] bandFreq, double[] bandDb)
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // Bars mode is logged once; the style itself is applied on every call.
        if (SelectedRtaDisplayLineMode == RtaDisplayLineMode.BandedPoints &&
            !_pinkRtaForceLineInBarsModeLogged)
        {
            _pinkRtaForceLineInBarsModeLogged = true;
            ZenveTecDiag.Log("[PinkRTA] hard_draw_bars_mode");
        }

        AnalysisPlotFactory.ApplyRtaMeasuredLineStyle(
            AnalysisPlot,
            SelectedRtaDisplayLineMode,
            bandFreq,
            bandDb,
            IsTechnicianMode,
            _rtaMagnitudeAxisAppliedMin,
            IsOperatorRtaCleanView,
            true);
    }

    /// <summary>
    /// Succeeds only for a capture spectrum of at least two bins with matching dB length. Callers
    /// must ignore the out arrays when it returns false.
    /// </summary>
    private bool TryGetPinkRtaAccumulatorDrawSpectrum(out double[] freq, out double[] db)
    {
        freq = Array.Empty<double>();
        db = Array.Empty<double>();

        if (!TryGetRoomEqPinkCaptureSpectrum(
                out freq,
                out db,
                out _,
                out _,
                out _) ||
            freq.Length < 2 ||
            db.Length != freq.Length)
        {
            return false;
        }

        return true;
    }

    /// <summary>Horizontal line when accumulator/PCM drawing has no valid bins.</summary>
    private bool TryBuildPinkRtaFallbackFloorLine(
        double axisMin,
        out double[] freq,
        out double[] db)
    {
        // With the default axis minimum of -84 dB, every point sits at -83 dB, just inside the
        // visible range. The template array is cloned so edits to the returned array cannot change
        // it.
        var floor = axisMin + 1.0;
        freq = (double[])PinkRtaFallbackFloorFreqHz.Clone();
        db = new double[freq.Length];
        for (var i = 0; i < db.Length; i++)
        {
            db[i] = floor;
        }

        return true;
    }

    /// <summary>
    /// A non-finite applied value means no axis range has been stored yet, so fixed defaults are
    /// used.
    /// </summary>
    private double ResolvePinkRtaAxisMinY()
    {
        return double.IsFinite(_rtaMagnitudeAxisAppliedMin)
            ? _rtaMagnitudeAxisAppliedMin
            : -84d;
    }

    private double ResolvePinkRtaAxisMaxY()
    {
        return double.IsFinite(_rtaMagnitudeAxisAppliedMax)
            ? _rtaMagnitudeAxisAppliedMax
            : -24d;
    }

    private void LogPinkRtaChartBeforeState()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        LogPinkRtaDiag500ms(
            $"[PinkRTA] chart_before measuredPoints={AnalysisPlotFactory.MeasuredMagnitudePointCount(AnalysisPlot)} " +
            $"visible={AnalysisPlotFactory.IsMeasuredMagnitudeSeriesVisible(AnalysisPlot)}");
    }

    private void LogPinkRtaChartAfterState(int pointCount)
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        LogPinkRtaDiag500ms(
            $"[PinkRTA] chart_after measuredPoints={pointCount} " +
            $"visible={AnalysisPlotFactory.IsMeasuredMagnitudeSeriesVisible(AnalysisPlot)} " +
            $"barCount={AnalysisPlotFactory.CountRtaBarAnnotations(AnalysisPlot)}");
    }

    /// <summary>
    /// Skips non-finite values. For example, [-70, NaN, -50] gives (-70, -50), while an empty or
    /// all-NaN list gives (NaN, NaN).
    /// </summary>
    private static (double Min, double Max) ComputeMappedDbMinMax(IReadOnlyList<double> mappedDb)
    {
        var minDb = double.PositiveInfinity;
        var maxDb = double.NegativeInfinity;
        for (var i = 0; i < mappedDb.Count; i++)
        {
            var v = mappedDb[i];
            if (!double.IsFinite(v))
            {
                continue;
            }

            if (v < minDb)
            {
                minDb = v;
            }

            if (v > maxDb)
            {
                maxDb = v;
            }
        }

        return double.IsFinite(minDb) ? (minDb, maxDb) : (double.NaN, double.NaN);
    }

    /// <summary>
    /// A single timestamp is shared by every caller, so at most one message per half second gets
    /// through in total, and different messages suppress each other. The first call always logs
    /// because the timestamp starts at zero.
    /// </summary>
    private void LogPinkRtaDiag500ms(string message)
    {
        var now = Stopwatch.GetTimestamp();
        var intervalTicks = (long)(Stopwatch.Frequency * 0.5);
        if (_pinkRtaLastDiagLogTicks > 0 && now - _pinkRtaLastDiagLogTicks < intervalTicks)
        {
            return;
        }

        _pinkRtaLastDiagLogTicks = now;
        ZenveTecDiag.Log(message);
    }

    private void LogPinkRtaFreqRangeThrottled(
        IReadOnlyList<double> rawFreqHz,
        IReadOnlyList<double> plotFreqHz,
        double rawMinHz,
        double rawMaxHz,
        double plotMinHz,
        double plotMaxHz,
        int plotPoints)
    {
        // Recomputes the raw range from the finite input frequencies and replaces the helper's raw
        // bounds whenever a finite value is found.
        if (rawFreqHz.Count > 0)
        {
            var rawMin = double.PositiveInfinity;
            var rawMax = double.NegativeInfinity;
            for (var i = 0; i < rawFreqHz.Count; i++)
            {
                var hz = rawFreqHz[i];
                if (!double.IsFinite(hz))
                {
                    continue;
                }

                if (hz < rawMin)
                {
                    rawMin = hz;
                }

                if (hz > rawMax)
                {
                    rawMax = hz;
                }
            }

            if (double.IsFinite(rawMin))
            {
                rawMinHz = rawMin;
            }

            if (double.IsFinite(rawMax))
            {
                rawMaxHz = rawMax;
            }
        }

        LogPinkRtaDiag500ms(
            $"[PinkRTA] freq_range rawMin={rawMinHz:0.##} rawMax={rawMaxHz:0.##} " +
            $"plotMin={plotMinHz:0.##} plotMax={plotMaxHz:0.##} points={plotPoints}");
    }

    /// <summary>
    /// On failure the arrays are left unchanged and every range output is NaN.
    /// </summary>
    private bool TryApplyPinkRtaDisplayFrequencySpan(
        double axisMinY,
        ref double[] plotFreq,
        ref double[] plotDb,
        out double rawMinHz,
        out double rawMaxHz,
        out double plotMinHz,
        out double plotMaxHz)
    {
        rawMinHz = rawMaxHz = plotMinHz = plotMaxHz = double.NaN;
        var points = plotFreq.Length;
        if (!PinkRtaLowFrequencyFloorHelper.TryExtendDisplayFrequencySpan(
                plotFreq,
                plotDb,
                axisMinY,
                out var extFreq,
                out var extDb,
                out rawMinHz,
                out rawMaxHz,
                out plotMinHz,
                out plotMaxHz))
        {
            return false;
        }

        // The extension is logged only when points were actually added. For example, raw data
        // starting at 100 Hz extended down to 31.5 Hz logs a low-frequency floor fill. Data
        // already reaching 20 kHz but extended below 32 Hz from a start under 80 Hz logs an LF
        // hold instead.
        if (extFreq.Length > points)
        {
            if (extFreq[0] <= 32.01 &&
                rawMinHz >= 80d)
            {
                LogPinkRtaDiag500ms(
                    $"[PinkRTA] low_freq_floor_fill from={31.5:0.##} " +
                    $"to={rawMinHz:0.##} reason=NoValidLowFreqBins");
            }
            else if (extFreq[^1] >= 19999.49 && rawMaxHz < 19999.49)
            {
                LogPinkRtaDiag500ms(
                    $"[PinkRTA] hf_span_fill from={rawMaxHz:0.##} " +
                    $"to={20000d:0.##} reason=HoldLastBandLevel");
            }
            else if (extFreq[0] <= 32.01)
            {
                LogPinkRtaDiag500ms(
                    $"[PinkRTA] lf_span_hold from={31.5:0.##} " +
                    $"to={rawMinHz:0.##} reason=HoldFirstBandLevel");
            }
        }

        plotFreq = extFreq;
        plotDb = extDb;
        return true;
    }

    /// <summary>
    /// The toolkit generates a RefreshMeasureUiCommand from this method for UI binding.
    /// </summary>
    [RelayCommand]
    private void RefreshMeasureUi()
    {
        RefreshPinkRtaTransferFunctionFromHotkey();
    }

    /// <summary>V-key: smooth RTA average reset only — keeps Pink / Input Monitor running.</summary>
    internal void RefreshPinkRtaTransferFunctionFromHotkey()
    {
        // Noise TF mode takes precedence and gets its own reset. The pink reset runs only during
        // an active pink measurement.
        if (IsNoiseTfOperatorMode())
        {
            RefreshNoiseTfTransferFunctionFromHotkey();
            return;
        }

        if (!IsPinkNoiseMeasureActive())
        {
            return;
        }

        // All averaged state and the wall clock are reset before the status lines refresh, so the
        // status shows the cleared state rather than the old average.
        ResetRtaMeasureAccumulator("hotkey_v_refresh");
        ResetPinkMeasureVisualDisplayState();
        ClearPinkRtaAveragedRawCapture();
        _measureWallClock?.Restart();
        UpdatePinkRtaCaptureStatusLine();
        RefreshOperatorCleanChartStatus();

        var msg = Loc.T("Operator_PinkRtaRefreshToast");
        StatusMessage = msg;
        PushToast(msg);
        ZenveTecDiag.Log("[PinkRTA] hotkey_v refresh average reset (noise still running)");
    }

    /// <summary>Noise TF V-key: clear the Welch average so a fresh placement does not lag the previous one.</summary>
    internal void RefreshNoiseTfTransferFunctionFromHotkey()
    {
        if (!IsNoiseTfOperatorMode())
        {
            return;
        }

        if (!IsNoiseTfPipelineActive())
        {
            return;
        }

        // Interlocked exchanges clear the shared payload and request fields as atomic writes.
        _noiseTfService.Reset();
        Interlocked.Exchange(ref _noiseTfLatestUiPayload, null);
        Interlocked.Exchange(ref _noiseTfLatestDisplayContext, null);
        Interlocked.Exchange(ref _noiseTfTrimRefreshRequested, 0);
        // Queued delay estimates from before the reset are discarded so they are not applied to
        // the fresh average.
        while (_noiseTfDelayEstimateQueue.TryDequeue(out _))
        {
            // drain stale delay estimates
        }

        // Cached frames and trace arrays are cleared so nothing from the previous placement is
        // rendered again.
        _noiseTfLastMeasurementFrame = null;
        _noiseTfLastRenderedDisplayFrame = null;
        _noiseTfFreqHz = null;
        _noiseTfMagDb = null;
        _noiseTfPhaseDeg = null;
        _noiseTfCoherence = null;

        NoiseTfCoherenceMean = 0;
        ClearNoiseTfLiveChartTracesAfterAverageReset();
        RefreshOperatorCleanChartStatus();

        var msg = Loc.T("Operator_NoiseTfRefreshToast");
        StatusMessage = msg;
        PushToast(msg);
        ZenveTecDiag.Log("[NoiseTF] hotkey_v refresh Welch average reset (play/measure still running; delay/trim kept)");
    }

    private void ClearNoiseTfLiveChartTracesAfterAverageReset()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // Makes the measured series visible again after the reset.
        AnalysisPlotFactory.TrySetMeasuredMagnitudeSeriesVisible(AnalysisPlot, visible: true);
        _liveRtaMeasuredLineHidden = false;
    }

    /// <summary>
    /// Cancelling the previous token stops an earlier trace's timer on its next tick. Each new
    /// trace therefore replaces the old one instead of running alongside it.
    /// </summary>
    internal void BeginPinkStopStateTrace(string trigger)
    {
        _pinkStopStateTraceCts?.Cancel();
        _pinkStopStateTraceCts?.Dispose();
        _pinkStopStateTraceCts = new CancellationTokenSource();
        var token = _pinkStopStateTraceCts.Token;

        DiagnosticLog.PinkStopState("trace_begin trigger=" + trigger);
        LogPinkStopStateSnapshot("trace_t0");

        // Falls back to the calling thread's dispatcher when there is no WPF application.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        var startedAt = Environment.TickCount64;
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(AudioIoHealthWatchActiveIntervalMs)
        };
        timer.Tick += (_, _) =>
        {
            if (token.IsCancellationRequested)
            {
                timer.Stop();
                return;
            }

            var elapsedMs = Environment.TickCount64 - startedAt;
            LogPinkStopStateSnapshot($"trace_{elapsedMs}ms");
            // Sampling stops after the first tick at or beyond 3000 ms from the start.
            if (elapsedMs >= 3000)
            {
                DiagnosticLog.PinkStopState($"trace_end trigger={trigger} elapsedMs={elapsedMs}");
                timer.Stop();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Elapsed-time fields are logged as -1 when no capture frame or no chart update has been
    /// recorded yet.
    /// </summary>
    private void LogPinkStopStateSnapshot(string phase)
    {
        var monitor = _liveMicMonitor.CurrentReading;
        var nowUtc = DateTime.UtcNow;
        var lastFrameAgeMs = monitor.LastFrameUtc is { } lastFrameUtc
            ? (long)Math.Max(0, (nowUtc - lastFrameUtc).TotalMilliseconds)
            : -1L;
        var rtaLastChartMs = _rtaLastChartAppliedTicks > 0
            ? (long)((Stopwatch.GetTimestamp() - _rtaLastChartAppliedTicks) * 1000.0 / Stopwatch.Frequency)
            : -1;
        // A gate count of zero is logged as an I/O refresh in flight.
        var ioRefreshInFlight = _operatorIoRefreshGate.CurrentCount == 0;
        var meterGeneration = ResolveAppliedRoutingSnapshot()?.ApplyGeneration ?? 0;

        DiagnosticLog.PinkStopState(
            $"{phase} " +
            $"pinkGeneratorRunning={_pinkPlaybackLoopHost != null} " +
            $"ambientEnabled={AmbientRtaLiveEnabled} " +
            $"inputMonitorActive={_inputMonitorActive} " +
            $"inputMonitorStarting={IsInputMonitorStartPending()} " +
            $"isCapturing={_audioEngine.IsCapturing} " +
            $"captureFrameCount={monitor.CallbackCount} " +
            $"lastCaptureFrameAgeMs={lastFrameAgeMs} " +
            $"rtaTimerEnabled={_rtaTimer?.IsEnabled == true} " +
            $"rtaFrameCount={Volatile.Read(ref _rtaSuccessTicks)} " +
            $"lastRtaUpdateAgeMs={rtaLastChartMs} " +
            $"ioRefreshInFlight={ioRefreshInFlight} " +
            $"ioRefreshGateHeld={ioRefreshInFlight} " +
            $"asioSessionAlive={AudioSessionOwner != AudioSessionOwner.None || _audioEngine.IsCapturing} " +
            $"meterGeneration={meterGeneration} " +
            $"activeGeneration={Volatile.Read(ref _inputMonitorGeneration)} " +
            $"uiMicState={OperatorMicSmartStatusText} " +
            $"micDbfs={FormatPinkStopMicDbfs()}");
    }

    /// <summary>
    /// A start counts as pending if one is scheduled, or if the ambient mic monitor is wanted but
    /// neither the monitor nor capture is running yet.
    /// </summary>
    private bool IsInputMonitorStartPending()
    {
        return Volatile.Read(ref _inputMonitorSchedulePending) != 0
               || (IsPinkAmbientMicMonitorDesired()
                   && !_inputMonitorActive
                   && !_audioEngine.IsCapturing);
    }

    /// <summary>
    /// Prefers the live RMS reading, then the smoothed UI value tagged "(ema)", then the level
    /// text, then a dash.
    /// </summary>
    private string FormatPinkStopMicDbfs()
    {
        var monitor = _liveMicMonitor.CurrentReading;
        if (monitor.HasInputFrames && double.IsFinite(monitor.MicRmsDbfs))
        {
            return monitor.MicRmsDbfs.ToString("0.0", CultureInfo.InvariantCulture);
        }

        if (double.IsFinite(_micDbfsEmaUi))
        {
            return $"{_micDbfsEmaUi:0.0}(ema)";
        }

        return MicLevelDbText ?? "—";
    }

    internal void LogMicLedStateIfChanged(string reason, long lastFrameAgeMs, long elapsedMs, string? stateOverride = null)
    {
        // Logs only in pink, live-RTA or ambient monitoring contexts, and only when the LED state
        // text differs from the last one logged.
        if (!IsOperatorPinkNoiseMode() &&
            !IsPinkRtaLiveDisplayActive() &&
            !IsPinkAmbientMicMonitorDesired() &&
            !IsSidebarLiveRtaMonitorActive())
        {
            return;
        }

        var state = stateOverride ?? OperatorMicSmartStatusText;
        if (string.Equals(_lastMicLedDiagState, state, StringComparison.Ordinal))
        {
            return;
        }

        _lastMicLedDiagState = state;
        var monitor = _liveMicMonitor.CurrentReading;
        // A dBFS value is logged only when the last frame is at most 1000 ms old; otherwise a dash
        // is logged.
        var micDbfs = monitor.HasInputFrames &&
                      lastFrameAgeMs >= 0 &&
                      lastFrameAgeMs <= 1000 &&
                      double.IsFinite(monitor.MicRmsDbfs)
            ? monitor.MicRmsDbfs
            : double.NaN;
        DiagnosticLog.MicLed(
            $"state={state} reason={reason} lastFrameAgeMs={lastFrameAgeMs} elapsedMs={elapsedMs} " +
            $"micDbfs={(double.IsFinite(micDbfs) ? micDbfs.ToString("0.0", CultureInfo.InvariantCulture) : "—")} " +
            $"captureLive={IsOperatorMicCaptureLiveForDisplay()} " +
            $"capturing={_audioEngine.IsCapturing} monitorActive={_inputMonitorActive}");
    }

    /// <summary>
    /// Uses its own 250 ms throttle, separate from the 500 ms pink diagnostic throttle.
    /// </summary>
    internal void LogRtaTimerTickThrottled()
    {
        var now = Environment.TickCount64;
        if (_lastRtaTimerTickLogTicks > 0 && now - _lastRtaTimerTickLogTicks < 250)
        {
            return;
        }

        _lastRtaTimerTickLogTicks = now;
        DiagnosticLog.RtaTimer(
            $"tick listening={IsRtaListening} fftActive={ShouldRunRtaFftAnalysis()} " +
            $"capturing={_audioEngine.IsCapturing} monitorActive={_inputMonitorActive}");
    }

    /// <summary>
    /// Read-only views of the last polarity and sweep-trust results.
    /// </summary>
    internal MeasuredPolarityReport? LastMeasuredPolarityReport => _lastMeasuredPolarityReport;

    internal SweepPolarityResult? LastSweepPolarityResult => _lastSweepPolarityResult;

    internal SweepMeasurementTrust LastSweepMeasurementTrust => _lastSweepMeasurementTrust;

    internal bool PolarityChangedSinceLastStable => _polarityChangedSinceLastStable;
}
