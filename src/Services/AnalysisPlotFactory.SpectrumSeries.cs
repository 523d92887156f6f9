/*
 * Finds, creates, fills, shows and hides OxyPlot line series on a shared PlotModel, matching each
 * series by its title, for spectrum, coherence, target and phase overlays. Spectrum data enters
 * through ApplySpectrumSnapshot, which checks the frequency/magnitude pairs, filters them for
 * display and then writes the points. On the deferred path it reuses shared scratch buffers and
 * updates the points in place; otherwise it rebuilds the point list and redraws. The measured,
 * target, simulated and diagnostic-preview updaters wrap it, then refit the dB axis, restore the
 * fixed frequency range and invalidate the plot. Legend helpers decide which series render in the
 * legend. Most methods end with InvalidatePlot, passing true when point data changed and false for
 * style or visibility changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>
/// Shared <see cref="PlotModel"/> series/legend/axis helpers used by analysis, wizard, and target inspector charts.
/// </summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Removes every line series carrying the verified-after phase title, not just the first match.
    /// </summary>
    private static void RemoveVerifiedAfterPhaseSeries(PlotModel model)
    {
        // Walks backwards so RemoveAt never shifts an index that has not been visited yet.
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is LineSeries ls && ls.Title == SeriesPhaseFirVerifiedAfterTitle)
                model.Series.RemoveAt(i);
        }
    }

    /// <summary>
    /// Clears applied-preview prediction overlays (0° target line, predicted-after trace, watermark) while keeping
    /// the combined Target legend curve when still valid.
    /// </summary>
    private static void RemovePhaseFirPreviewArtifacts(PlotModel model)
    {
        // Iterates in reverse for the same reason as the removal loop above. Series with other
        // titles, including the Target curve, are left alone.
        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is LineSeries ls &&
                (ls.Title == SeriesPhaseFirPredictedTitle ||
                 ls.Title == SeriesPhaseTargetZeroTitle))
            {
                model.Series.RemoveAt(i);
            }
        }

        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            // The static Equals accepts a null Tag, so annotations without a tag are simply
            // skipped.
            if (Equals(model.Annotations[i].Tag, TagPhaseFirPreviewWatermark))
                model.Annotations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns the first line series with this title if one exists. In that case the colour,
    /// thickness and style arguments are ignored and the existing styling is kept.
    /// </summary>
    private static LineSeries GetOrCreateLineSeries(PlotModel model, string title, OxyColor color, double thickness, LineStyle lineStyle)
    {
        var existing = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == title);
        if (existing != null)
            return existing;

        // The tracker shows whole Hz and a signed phase with one decimal, for example 1234.6 Hz
        // and -12.34 display as "1235 Hz" and "-12.3°".
        var s = new LineSeries
        {
            Title = title,
            Color = color,
            StrokeThickness = thickness,
            LineStyle = lineStyle,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            MarkerType = MarkerType.None,
            TrackerFormatString = title + "\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°"
        };
        model.Series.Add(s);
        return s;
    }

    /// <summary>
    /// A null model is a no-op. Stale annotations are purged before the axes are reset. The
    /// horizontal log axis goes back to the helper's fixed range and the left linear axis is zoomed
    /// to ±180°. The plot is invalidated without a data update because no points change.
    /// </summary>
    public static void ResetAnalysisPhaseChartAxes(PlotModel? model)
    {
        if (model == null)
            return;
        PurgeInvalidStackedPhaseChartAnnotations(model);
        var freqAxis = model.Axes.OfType<LogarithmicAxis>().FirstOrDefault(a => a.IsHorizontal());
        if (freqAxis != null)
            AudioChartAxisRangeHelper.ApplyFixedRange(freqAxis, "PhaseReset");
        var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        phaseAxis?.Zoom(-180, 180);
        model.InvalidatePlot(false);
    }

    /// <summary>
    /// Puts target back on the helper's fixed range. A null target does nothing.
    /// </summary>
    public static void SyncFrequencyAxisZoom(LogarithmicAxis source, LogarithmicAxis target)
    {
        if (target == null)
            return;
        AudioChartAxisRangeHelper.ApplyFixedRange(target, "PhaseSync");
    }

    /// <summary>
    /// Delegates to AudioChartAxisRangeHelper. logMode is only passed through as a label.
    /// </summary>
    public static void EnsureFixedFrequencyAxisRange(PlotModel model, string logMode = "General")
    {
        AudioChartAxisRangeHelper.EnsureFixedFrequencyAxisRange(model, logMode);
    }

    /// <summary>
    /// Noise-TF coherence data counts first. Only when none has points does EnsureCoherenceSeries
    /// run (it may add series) before the display coherence series are checked.
    /// </summary>
    public static bool CoherenceSeriesHasDrawablePoints(PlotModel model)
    {
        if (model.Series.OfType<LineSeries>().Any(s => IsNoiseTfCoherenceSeries(s) && s.Points.Count > 0))
            return true;

        EnsureCoherenceSeries(model);
        return model.Series.OfType<LineSeries>().Any(s =>
            IsCoherenceDisplaySeries(s) && s.Points.Count > 0);
    }

    public static void SetSweepDisplaySeriesVisibility(
        PlotModel model,
        bool showMagnitudeSeries,
        bool showCoherenceSeries,
        bool useLightInvalidation = false)
    {
        // The measured trace stays hidden when it has no points, even if magnitude display is
        // requested.
        var measured = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        if (measured != null)
            measured.IsVisible = showMagnitudeSeries && measured.Points.Count > 0;

        EnsureCoherenceSeries(model);
        var changed = false;
        // Coherence series likewise appear only when they hold points. changed records whether any
        // visibility actually flipped.
        foreach (var coherenceSeries in model.Series.OfType<LineSeries>().Where(IsCoherenceDisplaySeries))
        {
            var previous = coherenceSeries.IsVisible;
            coherenceSeries.IsVisible = showCoherenceSeries && coherenceSeries.Points.Count > 0;
            if (previous != coherenceSeries.IsVisible)
                changed = true;
        }

        // Under light invalidation a data update happens only if some coherence visibility
        // changed. For example useLightInvalidation=true with nothing flipped gives
        // InvalidatePlot(false). Without light invalidation the data update is always requested.
        model.InvalidatePlot(!useLightInvalidation || changed);
    }

    /// <summary>
    /// Shows or hides the blue measured-magnitude polyline when cached <c>Points</c> still exist.
    /// Used to satisfy chart toggles without rebuilding 1/24 series geometry.
    /// </summary>
    public static bool TrySetMeasuredMagnitudeSeriesVisible(
        PlotModel model,
        bool visible,
        bool useLightInvalidation = true,
        bool deferPlotInvalidation = false)
    {
        var line = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        // Returns false when the series is missing or empty, telling the caller it must rebuild
        // geometry instead of toggling.
        if (line == null || line.Points.Count == 0)
            return false;
        line.IsVisible = visible;
        // With deferPlotInvalidation the caller owns the redraw.
        if (!deferPlotInvalidation)
            model.InvalidatePlot(!useLightInvalidation);
        return true;
    }

    public static bool MeasuredMagnitudeSeriesHasPoints(PlotModel model)
    {
        return model.Series.OfType<LineSeries>().Any(s =>
            s.Title == SeriesMeasuredTitle && s.Points.Count > 0);
    }

    public static void ClearLiveRtaBarsOnly(PlotModel model, bool useLightInvalidation = true)
    {
        // Clears only the RTA bars. Line series keep their points and visibility.
        RtaVerticalBarPlotHelper.ClearBars(model);
        model.InvalidatePlot(!useLightInvalidation);
    }

    /// <summary>
    /// Removes cached measured-magnitude polyline geometry.
    /// </summary>
    public static void ClearMeasuredMagnitudeSeriesPoints(PlotModel model, bool useLightInvalidation = true)
    {
        var line = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        if (line == null)
            return;
        // Points are dropped and the series hidden, so TrySetMeasuredMagnitudeSeriesVisible
        // returns false until new data arrives.
        line.Points.Clear();
        line.IsVisible = false;
        model.InvalidatePlot(!useLightInvalidation);
    }

    /// <summary>
    /// Live RTA display-only teardown: hide pink RTA bars, blue magnitude polyline, and amber coherence.
    /// Does not clear target / simulated / sweep spectrum series.
    /// </summary>
    public static void HideLivePinkRtaChartVisuals(PlotModel model, bool useLightInvalidation = true)
    {
        RtaVerticalBarPlotHelper.ClearBars(model);
        // Passing false for defer makes this call redraw immediately, before coherence is hidden
        // below.
        TrySetMeasuredMagnitudeSeriesVisible(model, false, useLightInvalidation, false);
        foreach (var series in model.Series.OfType<LineSeries>().Where(IsCoherenceDisplaySeries))
            series.IsVisible = false;
        model.InvalidatePlot(!useLightInvalidation);
    }

    public static string FormatFrequencyAxisLabel(double v)
    {
        // Values from 999.5 up are shown in kHz, so anything that rounds to 1000 gets a "k" label.
        if (v >= 999.5)
        {
            var kv = v / 1000.0;
            var rounded = Math.Round(kv);
            // Within 0.02 of a whole kHz the integer form is used, as in 1000 → "1k". Otherwise
            // one optional decimal is kept, as in 2500 → "2.5k" and 12500 → "12.5k".
            return Math.Abs(kv - rounded) < 0.02
                ? string.Create(CultureInfo.InvariantCulture, $"{(int)rounded}k")
                : string.Create(CultureInfo.InvariantCulture, $"{kv:0.#}k");
        }

        // Values within 0.06 of DefaultFreqAxisMin always print as "31.5", whatever their exact
        // value.
        if (Math.Abs(v - DefaultFreqAxisMin) < 0.06)
            return "31.5";

        // Up to two decimals with trailing zeros dropped, for example 63 → "63" and 31.25 →
        // "31.25".
        return v.ToString("0.##", CultureInfo.InvariantCulture).TrimEnd('.');
    }

    /// <summary>
    /// Replaces points for <paramref name="seriesTitle"/> with a validated sweep snapshot.
    /// Invalid input clears that series only and leaves others intact.
    /// </summary>
    public static bool ApplySpectrumSnapshot(
        PlotModel model,
        string seriesTitle,
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? magnitudeDb,
        bool adjustDbAxisToFit = true,
        bool setVisibleWhenValid = true,
        bool deferPlotInvalidation = false)
    {
        // An unknown title returns false without touching the model.
        var line = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == seriesTitle);
        if (line == null)
            return false;

        // A null, empty or length-mismatched input clears and hides the series on both paths,
        // unlike a validation rejection further down.
        if (frequenciesHz == null || magnitudeDb == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            line.Points.Clear();
            line.IsVisible = false;
            if (adjustDbAxisToFit)
                AdjustDbAxisToAllLineSeries(model);
            if (!deferPlotInvalidation)
                model.InvalidatePlot(true);
            return false;
        }

        // The deferred path is the live-frame path: it neither invalidates nor reapplies the fixed
        // frequency range.
        if (deferPlotInvalidation)
        {
            UiPerformanceCounters.RecordLiveChartFrame();
            // Shared scratch buffers are reused each frame and overwritten on every call.
            var filteredScratch = LiveChartDisplayScratch.SpectrumFilter;
            var displayScratch = LiveChartDisplayScratch.SpectrumDisplay;

            // A validation rejection keeps the previous points and visibility and logs why.
            if (!SpectrumPlotValidation.TryFilterInto(frequenciesHz, magnitudeDb, filteredScratch, out var rejected))
            {
                DiagnosticLog.Ui($"ApplySpectrumSnapshot keep previous '{seriesTitle}': {rejected.FormatSummary()}");
                return false;
            }

            // When no display pairs survive the frequency policy, the series is emptied and
            // hidden. The point clear is counted only if there were points.
            if (!AudioMeasurementDisplayFrequencyPolicy.TryFilterDisplayPairsInto(filteredScratch, displayScratch))
            {
                if (line.Points.Count > 0)
                {
                    line.Points.Clear();
                    UiPerformanceCounters.RecordSeriesPointClear();
                }

                line.IsVisible = false;
                return false;
            }

            // Only the first displayScratch.Count entries are written into the series.
            OxyPlotSeriesPointUpdater.UpdateXyInPlace(line, displayScratch.X, displayScratch.Y, displayScratch.Count);
            line.IsVisible = setVisibleWhenValid;
            if (adjustDbAxisToFit)
                AdjustDbAxisToAllLineSeries(model);
            return true;
        }

        // Non-deferred validation: as on the deferred path, a rejection keeps the previous trace.
        if (!SpectrumPlotValidation.TryFilter(frequenciesHz, magnitudeDb, out var f, out var m, out var report))
        {
            // Preserve last good trace instead of wiping the visible chart on partial / stale sweeps.
            DiagnosticLog.Ui($"ApplySpectrumSnapshot keep previous '{seriesTitle}': {report.FormatSummary()}");
            return false;
        }

        // Here an empty display result does redraw immediately, unlike the deferred branch.
        if (!AudioMeasurementDisplayFrequencyPolicy.TryFilterDisplayPairs(f, m, out var displayX, out var displayY))
        {
            if (line.Points.Count > 0)
                line.Points.Clear();
            line.IsVisible = false;
            model.InvalidatePlot(true);
            return false;
        }

        // Full rebuild: the old points are dropped and one DataPoint is added per display pair.
        line.Points.Clear();
        for (var i = 0; i < displayX.Length; i++)
            line.Points.Add(new DataPoint(displayX[i], displayY[i]));

        line.IsVisible = setVisibleWhenValid;
        if (adjustDbAxisToFit)
            AdjustDbAxisToAllLineSeries(model);
        // Restores the fixed frequency range after a full rebuild so a refit never widens the X
        // axis.
        EnsureFixedFrequencyAxisRange(model, "SpectrumSnapshot");
        model.InvalidatePlot(true);
        return true;
    }

    public static bool UpdateMeasuredSpectrum(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        bool adjustDbAxisToFit = true,
        IReadOnlyList<double>? magnitudeCoherenceGamma2 = null,
        bool useLightChartInvalidation = false,
        bool updateCoherenceSeries = true,
        bool deferPlotInvalidation = false)
    {
        // A mismatched or empty input returns false before any series or coherence state is
        // touched.
        if (frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
            return false;

        // Coherence uses the magnitude frequencies only when gamma² has exactly the same count.
        // Otherwise both arguments to ApplyCoherenceGamma2Snapshot are null.
        var xsCoh = updateCoherenceSeries &&
                    magnitudeCoherenceGamma2 is { Count: > 0 } g2 &&
                    g2.Count == frequenciesHz.Count
            ? frequenciesHz
            : null;

        // On the light path the magnitude snapshot skips dB fitting, and fitting runs only through
        // the coherence update. With updateCoherenceSeries false the dB axis is therefore not
        // refit here.
        if (useLightChartInvalidation)
        {
            var cleared = ApplySpectrumSnapshot(
                model, SeriesMeasuredTitle, frequenciesHz, magnitudeDb, adjustDbAxisToFit: false,
                setVisibleWhenValid: true,
                deferPlotInvalidation: true);
            // The colour is reapplied after every snapshot so the measured trace keeps the current
            // theme palette.
            ApplyLiveMeasuredMagnitudeTraceColor(model);
            if (updateCoherenceSeries)
            {
                ApplyCoherenceGamma2Snapshot(
                    model,
                    xsCoh,
                    xsCoh != null ? magnitudeCoherenceGamma2 : null,
                    adjustDbAxisToFit,
                    deferPlotInvalidation: true);
            }

            // Invalidation here never requests a data update, even though points were replaced in
            // place.
            if (!deferPlotInvalidation)
                model.InvalidatePlot(false);
            EnsureFixedFrequencyAxisRange(model, "MeasuredSpectrumLight");
            // The returned value is the snapshot's success flag, not whether anything was cleared.
            return cleared;
        }
        var clearedFull = ApplySpectrumSnapshot(
            model, SeriesMeasuredTitle, frequenciesHz, magnitudeDb, adjustDbAxisToFit: false,
            setVisibleWhenValid: true,
            deferPlotInvalidation: false);
        ApplyLiveMeasuredMagnitudeTraceColor(model);
        if (updateCoherenceSeries)
        {
            ApplyCoherenceGamma2Snapshot(
                model,
                xsCoh,
                xsCoh != null ? magnitudeCoherenceGamma2 : null,
                adjustDbAxisToFit,
                deferPlotInvalidation: false);
            // The coherence update received adjustDbAxisToFit, so the magnitude path does no
            // separate fit here.
            return clearedFull;
        }

        // Without a coherence update, the dB axis is fitted across all line series here and the
        // plot redrawn.
        if (adjustDbAxisToFit)
        {
            AdjustDbAxisToAllLineSeries(model);
            EnsureFixedFrequencyAxisRange(model, "MeasuredSpectrum");
            model.InvalidatePlot(true);
            return clearedFull;
        }

        EnsureFixedFrequencyAxisRange(model, "MeasuredSpectrum");
        return clearedFull;
    }

    public static void ApplyLiveMeasuredMagnitudeTraceColor(PlotModel model)
    {
        if (model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle)
            is not { } series)
            return;

        // Takes the colour from GalbevelThemeManager's live palette, so a theme change shows up on
        // the next call.
        series.Color = GalbevelThemeManager.ChartPalette.TraceMeasured;
    }

    public static void UpdateDiagnosticPreviewSpectrum(
        PlotModel model,
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? magnitudeDb,
        bool visible = true)
    {
        // Always fits the dB axis. visible only takes effect when the data passes validation.
        ApplySpectrumSnapshot(model, SeriesDiagnosticPreviewTitle, frequenciesHz, magnitudeDb,
            adjustDbAxisToFit: true, setVisibleWhenValid: visible);
    }

    public static void SetDiagnosticPreviewVisible(PlotModel model, bool visible)
    {
        var line = model.Series.OfType<LineSeries>().FirstOrDefault(x =>
            x.Title == SeriesDiagnosticPreviewTitle);
        if (line == null)
            return;
        line.IsVisible = visible;
        model.InvalidatePlot(false);
    }

    /// <summary>
    /// Guard: title must be Target, not <see cref="SeriesSimulatedTitle"/>, and keep a distinct teal default color.
    /// </summary>
    public static void UpdateTargetSpectrum(PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        bool adjustDbAxisToFit = true)
    {
        // Invalid input returns before the style reset, so the current Target styling survives a
        // rejected update.
        if (frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
            return;
        ResetTargetSeriesDefaultStyle(model);
        // The Target curve is written hidden. SetTargetReferenceSeriesVisible is what shows it.
        ApplySpectrumSnapshot(model, SeriesTargetTitle, frequenciesHz, magnitudeDb, adjustDbAxisToFit,
            setVisibleWhenValid: false);
    }

    /// <summary>Legend-enabled “Target”; curve visibility matches the Target toggle.</summary>
    public static void SetTargetReferenceSeriesVisible(PlotModel model, bool visible)
    {
        if (model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesTargetTitle) is not { } ls)
            return;
        // The curve is never shown without points, and its legend entry follows the resulting
        // visibility.
        ls.IsVisible = visible && ls.Points.Count > 0;
        ls.RenderInLegend = ls.IsVisible;
        model.InvalidatePlot(true);
    }

    /// <summary>
    /// Re-applies the locked teal/bouquet trace against the current measured magnitude geometry.
    /// Called after analysis restarts, RTA resync, spectrum snapshot replacement, or any path that
    /// could redraw the chart without knowing the locked target preview state. Idempotent —
    /// caller supplies the complete locked target array.
    /// </summary>
    public static void ApplyGalbevelLockedTargetOverlay(
        PlotModel model,
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? magnitudeDb,
        bool emphasizeCustomCurve,
        bool showOnChart = true)
    {
        if (model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesTargetTitle) is not { } ls)
            return;

        // Points are cleared before input is checked, so invalid input always leaves an empty,
        // hidden Target.
        ls.Points.Clear();
        if (frequenciesHz == null || magnitudeDb == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            // Every line series is flagged for the legend again, but the legend itself is switched
            // off.
            ls.IsVisible = false;
            foreach (var s in model.Series.OfType<LineSeries>())
                s.RenderInLegend = true;
            model.IsLegendVisible = false;
            model.InvalidatePlot(true);
            return;
        }

        // Points are copied as given. Unlike ApplySpectrumSnapshot there is no validation or
        // display filtering.
        for (var i = 0; i < frequenciesHz.Count; i++)
            ls.Points.Add(new DataPoint(frequenciesHz[i], magnitudeDb[i]));

        ls.LineStyle = LineStyle.Dash;
        // An emphasized custom curve is drawn thicker, 2.0 instead of 1.45.
        ls.StrokeThickness = emphasizeCustomCurve ? 2.0 : 1.45;
        ls.Color = emphasizeCustomCurve ? Ca(250, 0, 240, 228) : Ca(145, 0, 188, 182);
        ls.IsVisible = showOnChart;
        ls.RenderInLegend = showOnChart;

        // Keep Target visible in the legend so the bouquet ("Current"/"Warm") reads
        // alongside Measured and Coherence. Every other series is hidden from the legend.
        foreach (var s in model.Series.OfType<LineSeries>())
        {
            // Only Measured, Coherence and Target may appear in the legend. Target's own flag is
            // overwritten here to true, even when showOnChart is false.
            var hide = s.Title is not (SeriesMeasuredTitle or SeriesCoherenceTitle or SeriesTargetTitle);
            s.RenderInLegend = hide ? false : true;
        }

        model.IsLegendVisible = true;
        // Only the first legend is styled. A model without legends keeps the legend visible flag
        // with default placement.
        if (model.Legends.FirstOrDefault() is Legend legend)
        {
            legend.LegendPosition = LegendPosition.TopRight;
            legend.LegendPlacement = LegendPlacement.Inside;
            legend.LegendOrientation = LegendOrientation.Vertical;
            legend.LegendBackground = Ca(210, 12, 14, 20);
            legend.LegendBorder = PlotBorder;
        }

        model.InvalidatePlot(true);
    }

    /// <summary>Back to the default teal solid trace; legend off.</summary>
    public static void ResetTargetSeriesDefaultStyle(PlotModel model)
    {
        // Does not invalidate the plot, so callers must redraw or follow with a snapshot.
        if (model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesTargetTitle) is not { } ls)
            return;
        ls.LineStyle = LineStyle.Solid;
        ls.Color = C(0, 232, 224);
        ls.StrokeThickness = 1.25;
        ls.RenderInLegend = true;
        foreach (var s in model.Series.OfType<LineSeries>())
            s.RenderInLegend = true;
        model.IsLegendVisible = false;
    }

    /// <summary>
    /// Invalid input returns before ApplySpectrumSnapshot, so the simulated trace is left unchanged
    /// rather than cleared.
    /// </summary>
    public static void UpdateSimulatedSpectrum(PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        bool adjustDbAxisToFit = true,
        bool visibleWhenValid = true)
    {
        if (frequenciesHz.Count != magnitudeDb.Count || frequenciesHz.Count == 0)
            return;

        ApplySpectrumSnapshot(model, SeriesSimulatedTitle, frequenciesHz, magnitudeDb, adjustDbAxisToFit, visibleWhenValid);
    }

    public static void ApplyGalbevelLockedSimpleThreeLineLegend(PlotModel model)
    {
        var anyVisible = false;
        foreach (var s in model.Series.OfType<LineSeries>())
        {
            // These five titles appear in the legend only while visible. Every other line series
            // is kept out of the legend.
            if (s.Title is SeriesMeasuredTitle or SeriesCoherenceTitle or SeriesTargetTitle
                      or SeriesPredictedResponseTitle or SeriesEqCorrectionTitle)
            {
                s.RenderInLegend = s.IsVisible;
                if (s.IsVisible)
                    anyVisible = true;
            }
            else
            {
                s.RenderInLegend = false;
            }
        }

        // Scatter series are never listed in the legend.
        foreach (var s in model.Series.OfType<ScatterSeries>())
            s.RenderInLegend = false;

        // The legend is shown only when at least one listed series is visible.
        model.IsLegendVisible = anyVisible;
        model.InvalidatePlot(false);
    }

    public static void RefitVerticalAxis(PlotModel model)
    {
        // Fits the dB axis across all line series, then requests a full data update.
        AdjustDbAxisToAllLineSeries(model);
        model.InvalidatePlot(true);
    }
}
