/*
 * Keeps the phase pane of an OxyPlot model in sync with analysis data. It fills the live sweep
 * phase trace and an optional fine-residual trace from matching frequency and phase lists, keeping
 * only frequencies that a visibility predicate accepts. In bold mode it also keeps a wider glow
 * copy of the live trace, ordered just beneath it. It also draws FIR preview layers: a predicted
 * phase trace, a dashed zero target inside the region, stacked text annotations and a
 * verified-after trace. Series are found by title, axes by position or key, and annotations by
 * tag, so repeated updates reuse or remove existing items instead of stacking duplicates.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services;

public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Finds the live phase series, the optional fine-residual series and the left linear axis,
    /// then either empties and hides the traces or refills them through one of two paths. The
    /// lightweight path updates points in place through a scratch buffer; the full path rebuilds
    /// the point lists. With deferPlotInvalidation the caller must call InvalidatePlot itself.
    /// </summary>
    public static void UpdateAnalysisPhaseChart(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        bool visible,
        string? phaseAxisTitle = null,
        double phaseAxisMinimum = -180,
        double phaseAxisMaximum = 180,
        IReadOnlyList<double>? fineResidualDegrees = null,
        bool showFineResidual = false,
        bool useLightInvalidation = false,
        bool deferPlotInvalidation = false,
        bool smaartBoldLivePhase = false,
        double seriesOpacity = 1.0,
        Func<double, bool>? isFrequencyVisible = null)
    {
        // Only the first series with this title is updated; any later duplicate is left alone.
        var phase = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesSweepPhaseTitle);
        var fineResidual = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesTfFineResidualTitle);
        // The phase axis here is the first left-positioned linear axis, whereas
        // ApplyAutoFirPreviewPhaseAxisZoom looks it up by PhaseAxisKey.
        var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        // Without the live series or the axis the method changes nothing, not even invalidation.
        if (phase == null || phaseAxis == null)
            return;

        Func<double, bool> isVisible = isFrequencyVisible ?? AudioMeasurementDisplayFrequencyPolicy.IsFrequencyVisible;

        // The colour is taken from the current theme on every call before alpha is applied, so the
        // RGB follows theme changes.
        phase.Color = GalbevelThemeManager.ChartPalette.TracePhase;
        double opacity = Math.Clamp(seriesOpacity, 0, 1);
        if (smaartBoldLivePhase)
            phase.StrokeThickness = 2.6;
        // Opacity 0.5 gives Math.Round(127.5) = 128, and opacity 0 gives 0, which is clamped up to
        // 40, so the trace never becomes fully transparent.
        byte alpha = (byte)Math.Clamp((int)Math.Round(255 * opacity), 40, 255);
        phase.Color = OxyColor.FromArgb(alpha, phase.Color.R, phase.Color.G, phase.Color.B);

        // Either flag selects the in-place update path and the performance counters.
        bool lightweight = useLightInvalidation | deferPlotInvalidation;

        // A hidden request, missing lists, an empty frequency list or a count mismatch all clear
        // and hide both traces. The glow, region overlay and FIR preview artifacts are removed
        // too, so no stale layers outlive the data.
        if (!visible || frequenciesHz == null || phaseDegrees == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != phaseDegrees.Count)
        {
            if (phase.Points.Count > 0)
            {
                phase.Points.Clear();
                if (lightweight)
                    UiPerformanceCounters.RecordSeriesPointClear();
            }

            if (fineResidual != null && fineResidual.Points.Count > 0)
            {
                fineResidual.Points.Clear();
                if (lightweight)
                    UiPerformanceCounters.RecordSeriesPointClear();
            }

            phase.IsVisible = false;
            if (fineResidual != null)
                fineResidual.IsVisible = false;

            ClearLivePhaseGlow(model);
            RemovePhaseRegionOverlay(model);
            RemovePhaseFirPreviewArtifacts(model);
            AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
            // The model is invalidated with a full data update even when light invalidation was
            // requested, because point lists may have been cleared.
            if (!deferPlotInvalidation)
                model.InvalidatePlot(updateData: true);
            return;
        }

        if (lightweight)
        {
            UiPerformanceCounters.RecordLiveChartFrame();
            // The same scratch buffer is reused on each call; its count is reset and its capacity
            // is grown to the input size before filling.
            var buffer = LiveChartDisplayScratch.NoiseTfPhase;
            buffer.ClearCount();
            buffer.EnsureCapacity(frequenciesHz.Count);
            int count = 0;
            // Frequencies [10, 20, 30] with 10 rejected give X = [20, 30] and count 2; only the
            // first count slots are handed to the updater.
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                double hz = frequenciesHz[i];
                if (!isVisible(hz))
                    continue;
                buffer.X[count] = hz;
                buffer.Y[count] = phaseDegrees[i];
                count++;
            }

            buffer.SetCount(count);
            if (count > 0)
                OxyPlotSeriesPointUpdater.UpdateXyInPlace(phase, buffer.X, buffer.Y, buffer.Count);
            else if (phase.Points.Count > 0)
            {
                phase.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }
        }
        else
        {
            // The fine residual is cleared here as well, so the later residual loop appends to an
            // empty list.
            phase.Points.Clear();
            fineResidual?.Points.Clear();
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                if (isVisible(frequenciesHz[i]))
                    phase.Points.Add(new DataPoint(frequenciesHz[i], phaseDegrees[i]));
            }
        }

        // The residual is shown only when requested, when its series exists, and when its list
        // matches the frequency count.
        if (fineResidual != null && showFineResidual && fineResidualDegrees != null &&
            fineResidualDegrees.Count == frequenciesHz.Count)
        {
            if (lightweight)
                OxyPlotSeriesPointUpdater.UpdateXyInPlaceFiltered(fineResidual, frequenciesHz, fineResidualDegrees, isVisible);
            else
            {
                for (int i = 0; i < frequenciesHz.Count; i++)
                {
                    if (isVisible(frequenciesHz[i]))
                        fineResidual.Points.Add(new DataPoint(frequenciesHz[i], fineResidualDegrees[i]));
                }
            }

            fineResidual.IsVisible = true;
        }
        else if (fineResidual != null)
        {
            // On the full path the residual points were already cleared above, so only lightweight
            // mode has to clear them here.
            if (lightweight && fineResidual.Points.Count > 0)
            {
                fineResidual.Points.Clear();
                UiPerformanceCounters.RecordSeriesPointClear();
            }

            fineResidual.IsVisible = false;
        }

        phaseAxis.Title = string.IsNullOrWhiteSpace(phaseAxisTitle) ? "Phase (deg)" : phaseAxisTitle;
        phaseAxis.Minimum = phaseAxisMinimum;
        phaseAxis.Maximum = phaseAxisMaximum;
        // A span of exactly 360 degrees, such as -180..180 or 0..360, gets 45° major and 15° minor
        // ticks. Any other span keeps whatever steps the axis already had.
        if (double.IsFinite(phaseAxisMinimum) && double.IsFinite(phaseAxisMaximum) &&
            Math.Abs(phaseAxisMaximum - phaseAxisMinimum - 360) < 1e-6)
        {
            phaseAxis.MajorStep = 45;
            phaseAxis.MinorStep = 15;
        }

        // The live series is made visible before the glow sync, because SyncLivePhaseGlow copies
        // its points and mirrors its visibility.
        phase.IsVisible = true;
        if (smaartBoldLivePhase)
            SyncLivePhaseGlow(model, phase);
        else
            ClearLivePhaseGlow(model);

        BringLivePhaseSeriesToFront(model);
        AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
        // Light invalidation redraws without asking series to refresh their data.
        if (!deferPlotInvalidation)
            model.InvalidatePlot(updateData: !useLightInvalidation);
    }

    /// <summary>
    /// Moves the last glow series found, then the last live series found, to the end of the series
    /// list. The glow is drawn above other traces and the live trace is drawn on top of the glow.
    /// </summary>
    public static void BringLivePhaseSeriesToFront(PlotModel model)
    {
        LineSeries? glow = null;
        LineSeries? live = null;
        for (int i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is not LineSeries ls)
                continue;
            if (IsLivePhaseGlowSeries(ls))
                glow = ls;
            else if (ls.Title == SeriesSweepPhaseTitle)
                live = ls;
        }

        if (glow != null)
        {
            model.Series.Remove(glow);
            model.Series.Add(glow);
        }

        if (live != null)
        {
            model.Series.Remove(live);
            model.Series.Add(live);
        }
    }

    /// <summary>
    /// A glow series is recognised by either its title or its tag, so series created elsewhere with
    /// only one of them still match.
    /// </summary>
    private static bool IsLivePhaseGlowSeries(LineSeries ls) =>
        string.Equals(ls.Title, "PhaseGlow", StringComparison.Ordinal) ||
        Equals(ls.Tag, "noise_tf_phase_glow");

    /// <summary>
    /// Iterates backwards so RemoveAt does not shift unvisited items, removing every glow series
    /// present.
    /// </summary>
    private static void ClearLivePhaseGlow(PlotModel model)
    {
        for (int i = model.Series.Count - 1; i >= 0; i--)
        {
            if (model.Series[i] is LineSeries ls && IsLivePhaseGlowSeries(ls))
                model.Series.RemoveAt(i);
        }
    }

    /// <summary>
    /// Creates the glow series once and reuses it afterwards. On each call it recolours the glow
    /// from the live colour, resets its thickness to 4.5, copies the live points one by one and
    /// hides the glow when the live trace is hidden or empty.
    /// </summary>
    private static void SyncLivePhaseGlow(PlotModel model, LineSeries live)
    {
        var glow = model.Series.OfType<LineSeries>().FirstOrDefault(IsLivePhaseGlowSeries);
        if (glow == null)
        {
            glow = new LineSeries
            {
                Title = "PhaseGlow",
                Tag = "noise_tf_phase_glow",
                StrokeThickness = 4.5,
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                EdgeRenderingMode = EdgeRenderingMode.PreferSpeed,
                RenderInLegend = false,
                BrokenLineStyle = LineStyle.Solid,
                IsVisible = true
            };
            model.Series.Add(glow);
        }

        glow.Color = NoiseTfPhaseTraceVisibilityPolicy.LiveGlowColor(live.Color);
        glow.StrokeThickness = 4.5;
        glow.Points.Clear();
        for (int i = 0; i < live.Points.Count; i++)
            glow.Points.Add(live.Points[i]);

        glow.IsVisible = live.IsVisible && live.Points.Count > 0;
    }

    /// <summary>
    /// The visible flag is applied only when the measured series has points; an empty series keeps
    /// its current visibility.
    /// </summary>
    public static void EnsureMeasuredMagnitudeVisible(PlotModel model, bool visible = true)
    {
        var measured = model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        if (measured == null)
            return;

        if (measured.Points.Count > 0)
            measured.IsVisible = visible;
    }

    /// <summary>
    /// Prefers the axis's rendered extents and falls back to its configured Minimum and Maximum,
    /// then to ±720, when a pair is non-finite or not increasing. The result is padded by 2% of the
    /// span, with at least 5: -180..180 gives a pad of 7.2 (-187.2..187.2), and 0..100 gives a pad
    /// of 5.
    /// </summary>
    public static (double, double) ResolvePhaseRegionAnnotationYRange(PlotModel model)
    {
        var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (phaseAxis == null)
            return (-720, 720);

        double min = phaseAxis.ActualMinimum;
        double max = phaseAxis.ActualMaximum;
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            min = phaseAxis.Minimum;
            max = phaseAxis.Maximum;
        }

        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
            return (-720, 720);

        double pad = Math.Max((max - min) * 0.02, 5);
        return (min - pad, max + pad);
    }

    /// <summary>
    /// Removes every annotation carrying the region overlay tag, iterating backwards so removals do
    /// not skip items.
    /// </summary>
    public static void RemovePhaseRegionOverlay(PlotModel model)
    {
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (Equals(model.Annotations[i].Tag, TagPhaseRegionOverlay))
                model.Annotations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Pins the annotation to the stacked phase chart's frequency and phase axes by key, so it does
    /// not bind to default axes.
    /// </summary>
    public static void BindStackedPhaseChartAnnotationAxes(Annotation annotation)
    {
        annotation.XAxisKey = AnalysisPhaseChartFreqAxisKey;
        annotation.YAxisKey = PhaseAxisKey;
    }

    public static void PurgeInvalidPhaseChartAnnotations(PlotModel model) =>
        PurgeInvalidStackedPhaseChartAnnotations(model);

    /// <summary>
    /// Drops annotations whose axis key is an empty string or names an axis missing from the model.
    /// A null key is kept, since it selects the default axis. For example, a YAxisKey naming a
    /// removed axis drops the annotation, while null keys survive.
    /// </summary>
    private static void PurgeInvalidStackedPhaseChartAnnotations(PlotModel model)
    {
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            var ann = model.Annotations[i];
            if (ann.XAxisKey == string.Empty || ann.YAxisKey == string.Empty)
                model.Annotations.RemoveAt(i);
            else if (!string.IsNullOrEmpty(ann.XAxisKey) &&
                     model.Axes.All(a => !string.Equals(a.Key, ann.XAxisKey, StringComparison.Ordinal)))
                model.Annotations.RemoveAt(i);
            else if (!string.IsNullOrEmpty(ann.YAxisKey) &&
                     model.Axes.All(a => !string.Equals(a.Key, ann.YAxisKey, StringComparison.Ordinal)))
                model.Annotations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Removes any region overlay annotation and redraws without a data refresh.
    /// </summary>
    public static void SetPhaseRegionOverlay(PlotModel model, double? lowHz, double? highHz, bool visible)
    {
        if (model == null)
            return;

        RemovePhaseRegionOverlay(model);
        model.InvalidatePlot(updateData: false);
    }

    /// <summary>
    /// Maps the badge text onto a safety overlay. "SAFE" and "DANGEROUS" keep their wording, and
    /// any other non-blank badge becomes LAB ONLY. A blank badge with the untrusted flag yields a
    /// fixed lab-only overlay; otherwise no overlay is added.
    /// </summary>
    [Obsolete("Use overload with PhaseFirPreviewSafetyOverlay.")]
    public static void UpdatePhaseFirPreviewOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> predictedPhaseDeg,
        PhaseRegionBounds region,
        bool visible,
        bool untrustedWatermark,
        bool useRelativePhaseInRegion,
        string? magnitudeSafetyBadge)
    {
        PhaseFirPreviewSafetyOverlay? overlay = null;
        if (!string.IsNullOrWhiteSpace(magnitudeSafetyBadge))
        {
            string previewLine = magnitudeSafetyBadge switch
            {
                "SAFE" => "FIR Mag: SAFE",
                "DANGEROUS" => "FIR Mag: DANGEROUS",
                _ => "FIR Mag: LAB ONLY"
            };

            overlay = new PhaseFirPreviewSafetyOverlay(
                "Phase: —",
                previewLine,
                untrustedWatermark ? "Export: Lab Only" : "Export: Official",
                null,
                null);
        }
        else if (untrustedWatermark)
            overlay = new PhaseFirPreviewSafetyOverlay("Phase: —", "FIR Mag: LAB ONLY", "Export: Lab Only", null, null);

        // Forwards with no preview plan, so relative mode in this path never resolves a baseline.
        UpdatePhaseFirPreviewOverlay(
            model,
            frequenciesHz,
            predictedPhaseDeg,
            region,
            visible,
            useRelativePhaseInRegion,
            overlay,
            previewPlan: null);
    }

    /// <summary>
    /// Removes earlier preview artifacts first, so each call starts from a clean chart. With a
    /// valid region it draws the predicted display phase, skipping non-finite values, plus a dashed
    /// zero line over frequencies inside the region. With a safety overlay it also adds the text
    /// annotations.
    /// </summary>
    public static void UpdatePhaseFirPreviewOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> predictedPhaseDeg,
        PhaseRegionBounds region,
        bool visible,
        bool useRelativePhaseInRegion = false,
        PhaseFirPreviewSafetyOverlay? safetyOverlay = null,
        PhaseZeroFirPlan? previewPlan = null)
    {
        if (model == null)
            return;

        RemovePhaseFirPreviewArtifacts(model);

        // On invalid input the chart only redraws without a data refresh after the artifacts have
        // been removed.
        if (!visible || frequenciesHz == null || predictedPhaseDeg == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != predictedPhaseDeg.Count)
        {
            model.InvalidatePlot(updateData: false);
            return;
        }

        // A baseline is resolved only in relative mode with a valid region and a preview plan;
        // otherwise the display helper gets null.
        PhaseZeroFirPhaseReference.BaselineFit? baseline = null;
        if (useRelativePhaseInRegion && region is { IsValid: true } && previewPlan != null)
            baseline = PhaseFirResidualPreviewHelper.ResolveBaseline(previewPlan, region);

        var phaseDisplay = PhaseFirPreviewDisplayHelper.BuildRegionOnlyDisplayPhase(
            frequenciesHz,
            predictedPhaseDeg,
            region ?? new PhaseRegionBounds(0, 0),
            useRelativePhaseInRegion && region is { IsValid: true },
            baseline);

        var predicted = GetOrCreateLineSeries(
            model,
            SeriesPhaseFirPredictedTitle,
            OxyColor.FromArgb(255, 51, 255, 238),
            3.25,
            LineStyle.Solid);
        predicted.Points.Clear();
        // Without a valid region the predicted series stays empty and is hidden at the next step.
        if (region is { IsValid: true })
        {
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                if (double.IsFinite(phaseDisplay[i]))
                    predicted.Points.Add(new DataPoint(frequenciesHz[i], phaseDisplay[i]));
            }
        }

        predicted.IsVisible = predicted.Points.Count > 0;

        if (region is { IsValid: true })
        {
            var target = GetOrCreateLineSeries(
                model,
                SeriesPhaseTargetZeroTitle,
                OxyColor.FromArgb(255, 102, 255, 153),
                1.5,
                LineStyle.Dash);
            target.Points.Clear();
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                // Region bounds are inclusive: for a 100–1000 Hz region, 1000 Hz gets a zero point
                // and 1000.1 Hz does not.
                if (frequenciesHz[i] < region.LowHz || frequenciesHz[i] > region.HighHz)
                    continue;
                target.Points.Add(new DataPoint(frequenciesHz[i], 0.0));
            }

            target.IsVisible = target.Points.Count > 0;
        }

        if (safetyOverlay != null)
            AddPhaseFirSafetyOverlayAnnotations(model, region, safetyOverlay);

        model.InvalidatePlot(updateData: true);
    }

    /// <summary>
    /// Replaces the verified-after trace. It needs visible data, matching counts and a valid
    /// region, and it skips non-finite phase values.
    /// </summary>
    public static void UpdateVerifiedAfterPhaseOverlay(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> verifiedPhaseDeg,
        PhaseRegionBounds region,
        bool visible)
    {
        if (model == null)
            return;

        RemoveVerifiedAfterPhaseSeries(model);

        if (!visible || frequenciesHz == null || verifiedPhaseDeg == null ||
            frequenciesHz.Count == 0 || frequenciesHz.Count != verifiedPhaseDeg.Count ||
            region is not { IsValid: true })
        {
            model.InvalidatePlot(updateData: false);
            return;
        }

        var verified = GetOrCreateLineSeries(
            model,
            SeriesPhaseFirVerifiedAfterTitle,
            OxyColor.FromArgb(255, 255, 170, 85),
            2.75,
            LineStyle.Solid);
        verified.Points.Clear();
        for (int i = 0; i < frequenciesHz.Count; i++)
        {
            if (double.IsFinite(verifiedPhaseDeg[i]))
                verified.Points.Add(new DataPoint(frequenciesHz[i], verifiedPhaseDeg[i]));
        }

        verified.IsVisible = verified.Points.Count > 0;
        model.InvalidatePlot(updateData: true);
    }

    public static void ClearVerifiedAfterPhaseOverlay(PlotModel model)
    {
        if (model == null)
            return;

        RemoveVerifiedAfterPhaseSeries(model);
        model.InvalidatePlot(updateData: false);
    }

    /// <summary>
    /// Counts a verified-after series only when it is both visible and non-empty, so a hidden or
    /// empty leftover reports false.
    /// </summary>
    public static bool HasVerifiedAfterPhaseSeries(PlotModel model) =>
        model.Series.OfType<LineSeries>().Any(s => s.Title == SeriesPhaseFirVerifiedAfterTitle &&
                                                    s.IsVisible && s.Points.Count > 0);

    /// <summary>
    /// Copies the snapshot's five chart lines into the overlay record in the same order.
    /// </summary>
    public static PhaseFirPreviewSafetyOverlay BuildSafetyOverlay(AutoFirPreviewSafetySnapshot safety) =>
        new(
            safety.PhaseChartLine,
            safety.MagnitudeChartLine,
            safety.ExportChartLine,
            safety.FirEffectChartLine,
            safety.FirEffectWarningLine);

    /// <summary>
    /// Anchors all rows at the region's low frequency, or at 500 when the region is null. Rows are
    /// stacked downward at phase values 162, 146 and 130, with optional rows at 114 and 98, in
    /// phase-axis units, because each annotation is bound to the phase axis key.
    /// </summary>
    private static void AddPhaseFirSafetyOverlayAnnotations(
        PlotModel model,
        PhaseRegionBounds region,
        PhaseFirPreviewSafetyOverlay overlay)
    {
        double anchorX = region?.LowHz ?? 500;
        var lines = new List<(string Text, OxyColor Color, double Y)>
        {
            (overlay.PhaseLine, ResolvePhaseOverlayColor(overlay.PhaseLine), 162),
            (overlay.MagnitudeLine, ResolveMagnitudeOverlayColor(overlay.MagnitudeLine), 146),
            (overlay.ExportLine, ResolveExportOverlayColor(overlay.ExportLine), 130)
        };
        if (!string.IsNullOrWhiteSpace(overlay.FirEffectLine))
            lines.Add((overlay.FirEffectLine!, OxyColor.FromArgb(255, 170, 221, 255), 114));
        if (!string.IsNullOrWhiteSpace(overlay.FirEffectWarningLine))
            lines.Add((overlay.FirEffectWarningLine!, OxyColor.FromArgb(255, 255, 170, 68), 98));

        foreach (var item in lines)
        {
            var ann = new TextAnnotation
            {
                Tag = TagPhaseFirPreviewWatermark,
                Layer = AnnotationLayer.AboveSeries,
                Text = item.Text,
                TextPosition = new DataPoint(anchorX, item.Y),
                FontSize = 11,
                FontWeight = 600,
                TextColor = item.Color,
                Background = OxyColor.FromArgb(150, 0, 0, 0)
            };
            // Binding to named axes keeps these annotations on the phase pane and lets the purge
            // routine detect them if those axes disappear.
            AnalysisPlotFactory.BindStackedPhaseChartAnnotationAxes(ann);
            model.Annotations.Add(ann);
        }
    }

    /// <summary>
    /// The first keyword match wins, so a line containing both "Failed" and "Weak" gets the
    /// "Failed" colour. A line with neither keyword gets the default colour.
    /// </summary>
    private static OxyColor ResolvePhaseOverlayColor(string line)
    {
        if (line.Contains("Failed", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 85, 85);
        if (line.Contains("Weak", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 170, 68);
        return OxyColor.FromArgb(255, 102, 255, 153);
    }

    /// <summary>
    /// Matching ignores case; "DANGEROUS" is checked before "LAB ONLY", and any other text gets the
    /// default colour.
    /// </summary>
    private static OxyColor ResolveMagnitudeOverlayColor(string line)
    {
        if (line.Contains("DANGEROUS", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 51, 51);
        if (line.Contains("LAB ONLY", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 170, 68);
        return OxyColor.FromArgb(255, 102, 255, 153);
    }

    /// <summary>
    /// "Locked" takes precedence over "Lab Only"; "Export: Official" and other text fall through to
    /// the default colour.
    /// </summary>
    private static OxyColor ResolveExportOverlayColor(string line)
    {
        if (line.Contains("Locked", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 85, 85);
        if (line.Contains("Lab Only", StringComparison.OrdinalIgnoreCase))
            return OxyColor.FromArgb(255, 255, 170, 68);
        return OxyColor.FromArgb(255, 102, 255, 153);
    }

    /// <summary>
    /// When enabled, sets the key-matched phase axis to ±180. When disabled, the bounds are left as
    /// they are rather than restored. The chart is redrawn either way.
    /// </summary>
    public static void ApplyAutoFirPreviewPhaseAxisZoom(PlotModel? model, bool enabled)
    {
        if (model == null)
            return;

        var phaseAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Key == PhaseAxisKey);
        if (phaseAxis == null)
            return;

        if (enabled)
        {
            phaseAxis.Minimum = -180;
            phaseAxis.Maximum = 180;
        }

        // Без сброса зума/панорамы — только числовые границы оси.
        model.InvalidatePlot(updateData: false);
    }

    /// <summary>
    /// Removes the preview series and annotations, then redraws without a data refresh.
    /// </summary>
    public static void ClearPhaseFirPreviewOverlay(PlotModel model)
    {
        if (model == null)
            return;

        RemovePhaseFirPreviewArtifacts(model);
        model.InvalidatePlot(updateData: false);
    }

    /// <summary>Compare chart: убирает только fir-preview ряды, не трогая Live и Measured.</summary>
    public static void ClearPhaseFirPreviewOnly(PlotModel model) =>
        ClearPhaseFirPreviewOverlay(model);

    /// <summary>Compare chart: есть ли fir-preview ряды на графике фазы.</summary>
    public static bool HasPhaseFirPreviewSeries(PlotModel model) =>
        model.Series.OfType<LineSeries>().Any(s =>
            s.Title == SeriesPhaseFirPredictedTitle ||
            s.Title == SeriesPhaseTargetZeroTitle);

    /// <summary>Compare chart: есть ли видимый Verified After ряд.</summary>
    public static bool HasPhaseFirVerifiedAfterSeries(PlotModel model) =>
        HasVerifiedAfterPhaseSeries(model);

    /// <summary>
    /// Returns the first line series with an exactly matching title, or null when none exists.
    /// </summary>
    public static LineSeries? FindPhaseSeries(PlotModel model, string title) =>
        model.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == title);
}
