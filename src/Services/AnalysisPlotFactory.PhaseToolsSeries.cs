/*
 * Keeps the analysis plot's phase-tools curves and overlay annotations in step with new data and
 * view state. Line series are found by title, or by position for the plain phase line; their
 * points are cleared, refilled from parallel frequency/value lists, and then the model is
 * invalidated so OxyPlot redraws. The magnitude and relative-magnitude updates first rename a
 * generic "Data" series when the model looks like that view. They then insert a hidden coherence
 * series after it, fill it with γ² in dB and move it to the end of the series list so it draws on
 * top. The annotation helpers remove every annotation carrying their tag before adding fresh ones,
 * so repeated calls never stack copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

using AxisLineSeries = OxyPlot.Series.LineSeries;

using PlotModel = OxyPlot.PlotModel;
using TextAnnotation = OxyPlot.Annotations.TextAnnotation;
using AnalysisAnn = OxyPlot.Annotations;

namespace MineLix.Services;

/// <summary>Scene model for AnalysisTab PlotView (SPL, REW-style).</summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>
    /// Builds a new TextAnnotation carrying over only the listed display properties; any property
    /// not copied here keeps the new instance's default value.
    /// </summary>
    private static TextAnnotation ClonePhaseToolsTextAnnotation(TextAnnotation ta) =>
        new TextAnnotation
        {
            Layer = ta.Layer,
            Text = ta.Text,
            TextPosition = ta.TextPosition,
            TextRotation = ta.TextRotation,
            TextHorizontalAlignment = ta.TextHorizontalAlignment,
            TextVerticalAlignment = ta.TextVerticalAlignment,
            Font = ta.Font,
            FontSize = ta.FontSize,
            FontWeight = ta.FontWeight,
            TextColor = ta.TextColor,
            Background = ta.Background,
            Stroke = ta.Stroke,
            Tag = ta.Tag,
            EdgeRenderingMode = ta.EdgeRenderingMode,
        };

    /// <summary>
    /// Writes the phase curve into the first LineSeries of the model whatever its title, so this
    /// relies on the phase line being the first line series in the list.
    /// </summary>
    public static void UpdatePhaseToolsSeries(
        PlotModel model,
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        string? trackerFormat = null)
    {
        var phaseLine = model.Series.OfType<AxisLineSeries>().FirstOrDefault();
        if (phaseLine is null)
            return;

        phaseLine.Points.Clear();
        // On null, empty or mismatched input the series is left empty but the plot is still
        // invalidated, so the old curve disappears; for example 3 x values and 2 y values draw
        // nothing.
        if (x is null || y is null || x.Count == 0 || x.Count != y.Count)
        {
            model.InvalidatePlot(updateData: true);
            return;
        }

        for (int i = 0; i < x.Count; i++)
            phaseLine.Points.Add(new DataPoint(x[i], y[i]));

        // A blank format keeps whatever tracker format the series already had.
        if (!string.IsNullOrWhiteSpace(trackerFormat))
            phaseLine.TrackerFormatString = trackerFormat;

        model.InvalidatePlot(updateData: true);
    }

    /// <summary>
    /// After complex merge, replace the phase-line series with smoothed magnitude in dB and draw coherence γ² (0–1)
    /// in dB (<c>10·log10(γ²)</c>) on <see cref="SeriesCoherenceTitle"/> above the magnitude line when available.
    /// Legacy models migrate the original <c>"Data"</c> series to <see cref="PhaseToolsMagnitudeLineTitle"/> when the view is still Magnitude-shaped.
    /// </summary>
    public static void UpdatePhaseToolsMagnitudeSeries(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double>? magnitudeCoherenceGamma2,
        string? magTrackerFormat = null)
    {
        // The migration must run first: the coherence series is only inserted next to a line
        // already titled as the magnitude line.
        MigratePhaseToolsMagnitudePrimarySeriesTitleIfNeeded(model);
        EnsurePhaseToolsMagnitudeCoherenceSeries(model);

        AxisLineSeries? magLine = model.Series.OfType<AxisLineSeries>()
            .FirstOrDefault(ls => ls.Title == PhaseToolsMagnitudeLineTitle);
        AxisLineSeries? cohLine = model.Series.OfType<AxisLineSeries>()
            .FirstOrDefault(ls => ls.Title == SeriesCoherenceTitle);
        // Without a magnitude line nothing is cleared, so an existing coherence curve is left as
        // it was.
        if (magLine is null)
            return;

        magLine.Points.Clear();
        // Coherence is cleared and hidden up front, so every early return or missing γ² list
        // leaves no stale coherence from the previous update.
        if (cohLine is not null)
        {
            cohLine.Points.Clear();
            cohLine.IsVisible = false;
        }

        if (frequenciesHz is null || magnitudeDb is null || frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            model.InvalidatePlot(updateData: true);
            return;
        }

        for (int i = 0; i < frequenciesHz.Count; i++)
            magLine.Points.Add(new DataPoint(frequenciesHz[i], magnitudeDb[i]));

        if (!string.IsNullOrWhiteSpace(magTrackerFormat))
            magLine.TrackerFormatString = magTrackerFormat;

        // Coherence is drawn only when a γ² value exists for every frequency; otherwise it stays
        // hidden after the clear above.
        if (cohLine is not null
            && magnitudeCoherenceGamma2 is not null
            && magnitudeCoherenceGamma2.Count == frequenciesHz.Count)
        {
            ApplyCoherenceSeriesStyle(cohLine);
            bool anyPositiveCoh = false;
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                var g = magnitudeCoherenceGamma2[i];
                // Non-finite γ² becomes NaN, but the point is still added so the coherence points
                // stay index-aligned with the frequencies; the series becomes visible only if at
                // least one converted value is finite, so an all-NaN γ² list keeps it hidden.
                var cohDb = double.IsFinite(g) ? Gamma2ToDisplayDb(g) : double.NaN;
                if (double.IsFinite(cohDb))
                    anyPositiveCoh = true;
                cohLine.Points.Add(new DataPoint(frequenciesHz[i], cohDb));
            }

            cohLine.IsVisible = anyPositiveCoh;
            // Moving the series to the end of the list makes it render above the magnitude line.
            BringPhaseToolsCoherenceSeriesToFront(model, cohLine);
        }

        model.InvalidatePlot(updateData: true);
    }

    /// <summary>
    /// Renames the first generic <c>"Data"</c> line series when the margin scene is Magnitude (restore /
    /// legacy models) so log-Y rebuild keeps working.
    /// </summary>
    private static void MigratePhaseToolsMagnitudePrimarySeriesTitleIfNeeded(PlotModel model)
    {
        // Once a line already carries the magnitude title, no renaming is done.
        if (model.Series.OfType<AxisLineSeries>().Any(ls => ls.Title == PhaseToolsMagnitudeLineTitle))
            return;

        AxisLineSeries? dataSeries = null;
        // Only the first series titled "Data" is a candidate; later ones are ignored.
        foreach (AxisLineSeries s in model.Series.OfType<AxisLineSeries>())
        {
            if (s.Title == "Data")
            {
                dataSeries = s;
                break;
            }
        }

        if (dataSeries is null)
            return;

        // Exact ordinal match of the plot title against the magnitude line title marks the view as
        // magnitude.
        bool looksMagnitude = string.Equals(model.Title, PhaseToolsMagnitudeLineTitle, StringComparison.Ordinal);
        LinearAxis? axis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        // Fallback guess for untitled models: the left linear axis spans roughly minus to plus
        // DefaultDbAxisMax (each end within 0.5), a preferred-frequency log axis is present, and
        // the plot title is empty.
        bool axisGuess = axis is not null
            && Math.Abs(axis.Minimum + DefaultDbAxisMax) < 0.5
            && Math.Abs(axis.Maximum - DefaultDbAxisMax) < 0.5
            && model.Axes.Any(a => a is IsoPreferredFrequencyLogAxis)
            && string.IsNullOrEmpty(model.Title);

        if (looksMagnitude || axisGuess)
            dataSeries.Title = PhaseToolsMagnitudeLineTitle;
    }

    private static void EnsurePhaseToolsMagnitudeCoherenceSeries(PlotModel model)
    {
        if (model.Series.OfType<AxisLineSeries>().Any(ls => ls.Title == SeriesCoherenceTitle))
            return;

        // The index is taken over all series, not just line series, so it is valid for Insert on
        // model.Series.
        int magIdx = -1;
        for (int i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is AxisLineSeries ls && ls.Title == PhaseToolsMagnitudeLineTitle)
            {
                magIdx = i;
                break;
            }
        }

        if (magIdx < 0)
            return;

        // The new series starts hidden and empty; the update methods show it only after filling it
        // with finite values.
        var cohLine = new AxisLineSeries
        {
            Title = SeriesCoherenceTitle,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            IsVisible = false,
        };
        ApplyCoherenceSeriesStyle(cohLine);

        // Placed directly after the magnitude line; the update later moves it to the end when it
        // is drawn.
        model.Series.Insert(magIdx + 1, cohLine);
    }

    /// <summary>After replacing line segments while coherence is drawn behind, bring γ² to the end of series list (topmost).</summary>
    private static void BringPhaseToolsCoherenceSeriesToFront(PlotModel model, AxisLineSeries cohLine)
    {
        // A series not in the list, or already last, is left where it is.
        var idx = model.Series.IndexOf(cohLine);
        if (idx < 0 || idx == model.Series.Count - 1)
            return;

        // Removing and re-adding keeps the same instance, so callers holding cohLine still refer
        // to the series in the model.
        model.Series.RemoveAt(idx);
        model.Series.Add(cohLine);
    }

    /// <summary>
    /// Relative Magnitude margin: measured vs target delta in dB only (no axis remap).
    /// Shares coherence handling with <see cref="UpdatePhaseToolsMagnitudeSeries"/>.
    /// </summary>
    public static void UpdatePhaseToolsRelativeMagnitudeSeries(
        PlotModel model,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> relativeMagnitudeDb,
        IReadOnlyList<double>? magnitudeCoherenceGamma2,
        string? relTrackerFormat = null)
    {
        // Same order as the magnitude update: rename a legacy "Data" series first so the coherence
        // series can be placed after the relative line.
        MigratePhaseToolsRelativeMagnitudePrimarySeriesTitleIfNeeded(model);
        EnsurePhaseToolsRelativeMagnitudeCoherenceSeries(model);

        AxisLineSeries? primaryLine = model.Series.OfType<AxisLineSeries>()
            .FirstOrDefault(ls => ls.Title == PhaseToolsRelativeMagnitudeLineTitle);
        AxisLineSeries? cohLine = model.Series.OfType<AxisLineSeries>()
            .FirstOrDefault(ls => ls.Title == SeriesCoherenceTitle);
        if (primaryLine is null)
            return;

        primaryLine.Points.Clear();
        if (cohLine is not null)
        {
            cohLine.Points.Clear();
            cohLine.IsVisible = false;
        }

        // Empty or mismatched input leaves the relative line and coherence cleared but still
        // triggers a redraw.
        if (frequenciesHz is null || relativeMagnitudeDb is null || frequenciesHz.Count == 0
            || frequenciesHz.Count != relativeMagnitudeDb.Count)
        {
            model.InvalidatePlot(updateData: true);
            return;
        }

        for (int i = 0; i < frequenciesHz.Count; i++)
            primaryLine.Points.Add(new DataPoint(frequenciesHz[i], relativeMagnitudeDb[i]));

        if (!string.IsNullOrWhiteSpace(relTrackerFormat))
            primaryLine.TrackerFormatString = relTrackerFormat;

        // Coherence handling matches the magnitude update: γ² in dB, NaN for non-finite input,
        // visible only when any point is finite, then moved to the end.
        if (cohLine is not null
            && magnitudeCoherenceGamma2 is not null
            && magnitudeCoherenceGamma2.Count == frequenciesHz.Count)
        {
            ApplyCoherenceSeriesStyle(cohLine);
            bool anyPositiveCoh = false;
            for (int i = 0; i < frequenciesHz.Count; i++)
            {
                var g = magnitudeCoherenceGamma2[i];
                var cohDb = double.IsFinite(g) ? Gamma2ToDisplayDb(g) : double.NaN;
                if (double.IsFinite(cohDb))
                    anyPositiveCoh = true;
                cohLine.Points.Add(new DataPoint(frequenciesHz[i], cohDb));
            }

            cohLine.IsVisible = anyPositiveCoh;
            BringPhaseToolsCoherenceSeriesToFront(model, cohLine);
        }

        model.InvalidatePlot(updateData: true);
    }

    private static void MigratePhaseToolsRelativeMagnitudePrimarySeriesTitleIfNeeded(PlotModel model)
    {
        if (model.Series.OfType<AxisLineSeries>().Any(ls => ls.Title == PhaseToolsRelativeMagnitudeLineTitle))
            return;

        AxisLineSeries? dataSeries = null;
        foreach (AxisLineSeries s in model.Series.OfType<AxisLineSeries>())
        {
            if (s.Title == "Data")
            {
                dataSeries = s;
                break;
            }
        }

        if (dataSeries is null)
            return;

        // A null title yields false here rather than throwing; any title containing "Relative
        // Magnitude" counts.
        bool looksRelative = model.Title?.Contains("Relative Magnitude", StringComparison.Ordinal) == true;
        LinearAxis? axis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        // Same axis guess as the magnitude migration, plus a horizontal zero line annotation,
        // which tells a relative view apart from a plain magnitude view with the same axes.
        bool axisGuess = axis is not null
            && Math.Abs(axis.Minimum + DefaultDbAxisMax) < 0.5
            && Math.Abs(axis.Maximum - DefaultDbAxisMax) < 0.5
            && model.Axes.Any(a => a is IsoPreferredFrequencyLogAxis)
            && string.IsNullOrEmpty(model.Title)
            && HasPhaseToolsRelativeZeroLineAnnotation(model);

        if (looksRelative || axisGuess)
            dataSeries.Title = PhaseToolsRelativeMagnitudeLineTitle;
    }

    /// <summary>
    /// Looks for a horizontal LineAnnotation whose Y lies within 1e-9 of 0 dB; other annotation
    /// kinds and vertical lines are skipped.
    /// </summary>
    private static bool HasPhaseToolsRelativeZeroLineAnnotation(PlotModel model)
    {
        foreach (AnalysisAnn.Annotation ann in model.Annotations)
        {
            if (ann is not LineAnnotation la)
                continue;
            if (la.Type != LineAnnotationType.Horizontal)
                continue;
            if (Math.Abs(la.Y) < 1e-9)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Mirrors the magnitude version but anchors the coherence series after the relative-magnitude
    /// line; if any series already has the coherence title, no second one is added.
    /// </summary>
    private static void EnsurePhaseToolsRelativeMagnitudeCoherenceSeries(PlotModel model)
    {
        if (model.Series.OfType<AxisLineSeries>().Any(ls => ls.Title == SeriesCoherenceTitle))
            return;

        int magIdx = -1;
        for (int i = 0; i < model.Series.Count; i++)
        {
            if (model.Series[i] is AxisLineSeries ls && ls.Title == PhaseToolsRelativeMagnitudeLineTitle)
            {
                magIdx = i;
                break;
            }
        }

        if (magIdx < 0)
            return;

        var cohLine = new AxisLineSeries
        {
            Title = SeriesCoherenceTitle,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            IsVisible = false,
        };
        ApplyCoherenceSeriesStyle(cohLine);

        model.Series.Insert(magIdx + 1, cohLine);
    }

    /// <summary>REW-style mic-cal banner near the plot header.</summary>
    public static void SetMicCalAnalysisSubtitle(PlotModel model, bool micCalActive)
    {
        // Passing false clears the subtitle to null; the muted colour is set either way, and no
        // data refresh is needed because only header text changes.
        model.Subtitle = micCalActive ? MicCalModeSubtitle : null;
        model.SubtitleColor = LabelMuted;
        model.InvalidatePlot(updateData: false);
    }

    /// <summary>Dashed cyan vertical at catalog 1 kHz (visible only while Mic Cal is active).</summary>
    public static void SetMicCalOneKhzMarker(PlotModel model, bool visible)
    {
        // Walks backwards so RemoveAt does not shift unvisited items; every tagged marker is
        // removed, so turning it off or on again never leaves duplicates.
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (Equals(model.Annotations[i].Tag, TagMicCalOneKhzMarker))
                model.Annotations.RemoveAt(i);
        }

        if (!visible)
        {
            model.InvalidatePlot(updateData: false);
            return;
        }

        // The label is anchored in data coordinates at 1000 Hz and y = 21, so it moves with the
        // axes rather than staying at a fixed screen spot.
        model.Annotations.Add(new LineAnnotation
        {
            Tag = TagMicCalOneKhzMarker,
            Type = LineAnnotationType.Vertical,
            X = 1000.0,
            Color = Ca(200, 42, 212, 232),
            LineStyle = OxyPlot.LineStyle.Dash,
            StrokeThickness = 1.35,
            Layer = AnnotationLayer.AboveSeries,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            Text = "1 kHz",
            TextOrientation = AnnotationTextOrientation.Horizontal,
            TextPosition = new DataPoint(1000.0, 21.0),
            TextColor = Ca(230, 138, 200, 224),
            Font = "Segoe UI",
            FontSize = 9.0,
        });

        model.InvalidatePlot(updateData: false);
    }

    /// <summary>8 kHz to axis-max amber warning band when ACX / env heuristics suspect unreliable HF.</summary>
    public static void SetHighFrequencyReliabilityOverlay(PlotModel model, bool hfSuspectedUnreliable,
        bool nyquistBandLimited, double nyquistHz)
    {
        // Both overlay tags are cleared on every call, so passing false for both flags removes all
        // high-frequency overlays.
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            object? tag = model.Annotations[i].Tag;
            if (Equals(tag, TagHfReliabilityOverlay) || Equals(tag, TagHfNyquistOverlay))
                model.Annotations.RemoveAt(i);
        }

        if (hfSuspectedUnreliable)
        {
            // The band runs from 8000 Hz to the default frequency axis maximum, with a y range of
            // −220 to 140 so it fills the dB view; it sits below the series so curves stay
            // readable.
            model.Annotations.Add(new RectangleAnnotation
            {
                Tag = TagHfReliabilityOverlay,
                Layer = AnnotationLayer.BelowSeries,
                MinimumX = 8000,
                MaximumX = DefaultFreqAxisMax,
                MinimumY = -220.0,
                MaximumY = 140.0,
                Fill = Ca(56, 255, 165, 46),
                Stroke = OxyColors.Undefined,
            });
        }

        // The Nyquist band is added only for a positive Nyquist frequency below the axis maximum;
        // a frequency at or above the axis top has nothing to shade.
        if (nyquistBandLimited && nyquistHz > 0.0 && nyquistHz < DefaultFreqAxisMax)
        {
            // The left edge is clamped to the axis minimum, so a very low Nyquist value still
            // starts the band on the axis.
            double x0 = Math.Max(nyquistHz, DefaultFreqAxisMin);
            const double x1 = DefaultFreqAxisMax;
            // Bands narrower than 10 Hz are skipped, along with their label.
            if (x0 + 10.0 < x1)
            {
                model.Annotations.Add(new RectangleAnnotation
                {
                    Tag = TagHfNyquistOverlay,
                    Layer = AnnotationLayer.BelowSeries,
                    MinimumX = x0,
                    MaximumX = x1,
                    MinimumY = -220.0,
                    MaximumY = 140.0,
                    Fill = Ca(72, 255, 165, 46),
                    Stroke = OxyColors.Undefined,
                    ToolTip = "Vùng này không có dữ liệu thực do giới hạn sample rate",
                });

                // The geometric mean is the visual centre on a log frequency axis; for example x0
                // = 10000 and x1 = 40000 place the label at 20000 Hz.
                double midLog = Math.Sqrt(x0 * x1);
                // The label carries the same tag as the band, so the removal loop above clears
                // both together; it uses the same text as the band's tooltip.
                model.Annotations.Add(new OxyPlot.Annotations.TextAnnotation
                {
                    Tag = TagHfNyquistOverlay,
                    Layer = AnnotationLayer.AboveSeries,
                    Text = "Vùng này không có dữ liệu thực do giới hạn sample rate",
                    TextPosition = new DataPoint(midLog, 18.0),
                    FontSize = 10.0,
                    Font = "Segoe UI",
                    TextColor = Ca(255, 255, 196, 107),
                    Stroke = OxyColors.Undefined,
                    Background = OxyColor.FromArgb(120, 0x00, 0x00, 0x00),
                });
            }
        }

        model.InvalidatePlot(updateData: true);
    }

    /// <summary>
    /// Overload that shows only the 8 kHz warning band and never the Nyquist band.
    /// </summary>
    public static void SetHighFrequencyReliabilityOverlay(PlotModel model, bool hfSuspectedUnreliable) =>
        SetHighFrequencyReliabilityOverlay(model, hfSuspectedUnreliable, nyquistBandLimited: false, nyquistHz: 0);

    /// <summary>
    /// Counts annotations tagged with this exact string; it returns 0 when there are none.
    /// </summary>
    public static int CountRtaBarAnnotations(PlotModel model) =>
        model.Annotations.Count(a => Equals(a.Tag, "__galbevel_rta_bar__"));

    /// <summary>
    /// Returns 0 when no Measured series exists, as well as when it is empty.
    /// </summary>
    public static int MeasuredMagnitudePointCount(PlotModel model) =>
        model.Series.OfType<AxisLineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle)?.Points.Count ?? 0;

    /// <summary>True when the Measured line series is visible and contains at least one data point.</summary>
    public static bool IsMeasuredMagnitudeSeriesVisible(PlotModel model)
    {
        AxisLineSeries? ser = model.Series.OfType<AxisLineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        // Requires the series to exist, be visible and hold at least one point; a null Points
        // collection counts as zero.
        return ser is not null && ser.IsVisible && (ser.Points?.Count ?? 0) > 0;
    }

    /// <summary>Ensures RTA offline replay paints pink data on the scene (no-op if no Measured points yet).</summary>
    public static void EnsurePinkRtaMeasuredOrBarsVisible(PlotModel model, bool showLine, double axisMinY = double.NaN)
    {
        // Does nothing until the Measured series exists and has points.
        AxisLineSeries? ser = model.Series.OfType<AxisLineSeries>().FirstOrDefault(s => s.Title == SeriesMeasuredTitle);
        if (ser is null || ser.Points.Count == 0)
            return;

        // Only the line path forces visibility and redraws; with showLine false nothing is
        // changed.
        if (showLine)
        {
            ForcePinkRtaMeasuredLineVisible(model);
            model.InvalidatePlot(updateData: false);
        }
    }

    /// <summary>Pink noise measure: applies the resolved scale's view range and sanitized steps to the left dB axis.</summary>
    public static bool TryApplyPinkNoiseMeasureAxisStyle(PlotModel model, double scrollDb, out double appliedMinY, out double appliedMaxY)
    {
        // The out values stay NaN when the method returns false.
        appliedMinY = double.NaN;
        appliedMaxY = double.NaN;

        // Fails when there is no left-positioned linear axis to restyle.
        if (model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left) is not { } y)
            return false;

        var scale = MineLix.Services.Ui.RtaChartAxisScaleHelper.ResolvePinkNoiseMeasureScale();
        // The view range comes from the resolved scale shifted by scrollDb; Item1 is the lower
        // bound and Item2 the upper bound.
        var frame = MineLix.Services.Ui.RtaChartAxisScaleHelper.ResolveViewRange(scale, scrollDb);
        double yLo = frame.Item1;
        double yHi = frame.Item2;
        var sanitized = MineLix.Services.Ui.RtaChartAxisScaleHelper.SanitizeSteps(
            scale.MajorStep,
            scale.MinorStep,
            12.0,
            6.0);
        double majorStep = sanitized.Item1;
        double minorStep = sanitized.Item2;

        // The caller receives the same range that is applied to the axis below.
        appliedMinY = yLo;
        appliedMaxY = yHi;

        y.Title = scale.Title;
        y.MajorStep = majorStep;
        y.MinorStep = minorStep;
        ApplyLinearAxisViewRange(y, yLo, yHi);
        // These floors stop OxyPlot from choosing steps smaller than 1 dB major and 3 dB minor
        // when it adjusts ticks while zooming.
        y.MinimumMajorStep = 1.0;
        y.MinimumMinorStep = 3.0;
        y.MajorGridlineStyle = LineStyle.Solid;
        y.MinorGridlineStyle = LineStyle.Dot;
        y.MajorGridlineColor = RtaSmaartGrid;
        y.MinorGridlineColor = RtaSmaartGrid;
        y.TitleColor = RtaSmaartLabel;
        y.TextColor = RtaSmaartLabel;
        y.TicklineColor = RtaSmaartPlotBorder;
        y.AxislineColor = RtaSmaartPlotBorder;

        // The 0 dB reference line is removed for this scale before reporting success.
        RemoveRtaZeroDbLine(model);

        return true;
    }
}
