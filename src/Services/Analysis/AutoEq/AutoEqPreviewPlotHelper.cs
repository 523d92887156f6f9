/*
 * Builds an OxyPlot chart that compares an Auto EQ plan's predicted before, target and predicted
 * after curves on a log frequency axis from 20 Hz to 20 kHz. Build starts from a styled base model
 * with both axes and adds a line series for each enabled curve. It then refits the level axis to
 * the values of the drawn curves and adds a shaded band for a selected filter. The after curve is
 * drawn only when the state helper reports a built plan, and CountVisibleTraces repeats the same
 * three checks so its count matches what Build draws. Each call returns a new model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public static class AutoEqPreviewPlotHelper
{
    public const string SeriesBeforeTitle = "Before EQ";
    public const string SeriesTargetTitle = "Target";
    public const string SeriesAfterTitle = "Predicted After EQ";

    /// <summary>
    /// Tag set on the filter highlight rectangle, which marks it apart from any other annotation on
    /// the model.
    /// </summary>
    private const string HighlightTag = "__autoeq_filter_highlight__";

    public const double FreqMinHz = 20;
    public const double FreqMaxHz = 20000;
    public const double DbDefaultMin = -24;
    public const double DbDefaultMax = 12;

    private static readonly OxyColor PlotFace = C(8, 10, 14);
    private static readonly OxyColor PlotChrome = C(5, 7, 10);
    private static readonly OxyColor PlotBorder = C(58, 68, 88);
    private static readonly OxyColor LabelMuted = C(184, 196, 216);
    private static readonly OxyColor GridMajor = C(74, 86, 110);
    private static readonly OxyColor GridMinor = C(46, 54, 72);

    private static readonly OxyColor BeforeColor = C(138, 155, 184);
    private static readonly OxyColor TargetColor = C(255, 224, 136);
    private static readonly OxyColor AfterColor = C(0, 232, 224);
    /// <summary>
    /// Uses the same hue as the after curve at alpha 48 of 255, so the band stays faint behind the
    /// traces.
    /// </summary>
    private static readonly OxyColor HighlightFill = OxyColor.FromAColor(48, C(0, 232, 224));

    private static OxyColor C(byte r, byte g, byte b) => OxyColor.FromRgb(r, g, b);

    public static PlotModel Build(
        AutoEqPlan plan,
        bool showBefore,
        bool showTarget,
        bool showAfter,
        double? highlightFrequencyHz = null,
        double? highlightQ = null)
    {
        PlotModel model = CreateBaseModel();
        // Computed once and passed to AutoFitDbAxis as well, so the axis is fitted to exactly the
        // curves drawn. Passing showAfter there would let a failed or outdated plan's after values
        // stretch the axis.
        bool drawAfter = showAfter && AutoEqPreviewStateHelper.ShouldDrawAfterTrace(plan);

        if (showBefore)
        {
            AddSeries(model, SeriesBeforeTitle, BeforeColor, plan.PredictedFrequencyHz, plan.PredictedBeforeDb);
        }

        if (showTarget)
        {
            AddSeries(model, SeriesTargetTitle, TargetColor, plan.PredictedFrequencyHz, plan.TargetDb);
        }

        if (drawAfter)
        {
            AddSeries(model, SeriesAfterTitle, AfterColor, plan.PredictedFrequencyHz, plan.PredictedAfterDb);
        }

        AutoFitDbAxis(model, plan, showBefore, showTarget, drawAfter);
        // Added last and independent of the fitted level range; with no valid frequency this adds
        // nothing.
        AddFilterHighlight(model, highlightFrequencyHz, highlightQ);
        return model;
    }

    /// <summary>
    /// Counts enabled traces only; it does not check whether a series would end up with any finite
    /// points.
    /// </summary>
    public static int CountVisibleTraces(AutoEqPlan plan, bool showBefore, bool showTarget, bool showAfter)
    {
        int count = 0;
        if (showBefore)
        {
            count++;
        }

        if (showTarget)
        {
            count++;
        }

        if (showAfter && AutoEqPreviewStateHelper.ShouldDrawAfterTrace(plan))
        {
            count++;
        }

        return count;
    }

    private static PlotModel CreateBaseModel()
    {
        // Margins are left 52, top 10, right 12, bottom 42, which leaves room for the left tick
        // labels and the bottom axis title.
        PlotModel model = new()
        {
            PlotMargins = new OxyThickness(52, 10, 12, 42),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelMuted,
            IsLegendVisible = true,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 10,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
        };

        // The frequency range stays fixed at 20 Hz–20 kHz; only the level axis is changed later.
        model.Axes.Add(new IsoPreferredFrequencyLogAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = FreqMinHz,
            Maximum = FreqMaxHz,
            Base = 10,
            Title = "Frequency (Hz)",
            TitleColor = LabelMuted,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            FontSize = 10,
        });

        // These limits are the starting range only. AutoFitDbAxis finds this axis by its Left
        // position and overwrites Minimum and Maximum.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = DbDefaultMin,
            Maximum = DbDefaultMax,
            Title = "Level (dB)",
            TitleColor = LabelMuted,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            MajorStep = 6,
            FontSize = 10,
        });

        return model;
    }

    private static void AddSeries(
        PlotModel model,
        string title,
        OxyColor color,
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db)
    {
        // Style is chosen by comparing the title with SeriesTargetTitle: the target is dashed at
        // 1.5 and every other curve is solid at 1.35. The tracker shows whole hertz and the level
        // to two decimals.
        LineSeries series = new()
        {
            Title = title,
            Color = color,
            StrokeThickness = title == SeriesTargetTitle ? 1.5 : 1.35,
            LineStyle = title == SeriesTargetTitle ? LineStyle.Dash : LineStyle.Solid,
            MarkerType = MarkerType.None,
            TrackerFormatString = title + "\n{X:0} Hz\n{Y:0.00} dB",
        };

        // Pairs points only up to the shorter array, so mismatched lengths drop the extra entries
        // instead of indexing out of range.
        int count = Math.Min(freqHz.Count, db.Count);
        for (int index = 0; index < count; index++)
        {
            // NaN or infinite points are skipped, not added, so the line joins straight across
            // them.
            if (double.IsFinite(freqHz[index]) && double.IsFinite(db[index]))
            {
                series.Points.Add(new DataPoint(freqHz[index], db[index]));
            }
        }

        model.Series.Add(series);
    }

    private static void AutoFitDbAxis(
        PlotModel model,
        AutoEqPlan plan,
        bool showBefore,
        bool showTarget,
        bool showAfter)
    {
        // If no left linear axis exists, the model is left as it is.
        LinearAxis? dbAxis = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (dbAxis is null)
        {
            return;
        }

        List<double> values = new();
        CollectValues(values, showBefore, plan.PredictedBeforeDb);
        CollectValues(values, showTarget, plan.TargetDb);
        CollectValues(values, showAfter, plan.PredictedAfterDb);

        // No enabled curve, or only non-finite values, restores the default -24 to +12 dB range.
        if (values.Count == 0)
        {
            dbAxis.Minimum = DbDefaultMin;
            dbAxis.Maximum = DbDefaultMax;
            return;
        }

        double min = values.Min();
        double max = values.Max();
        // Padding is at least 3 dB or 12% of the span, and the limits snap outward to multiples of
        // 3. For min -10 and max 5, the span is 15 and 1.8 < 3, so pad is 3: floor(-13/3)*3 = -15
        // and ceil(8/3)*3 = 9.
        double pad = Math.Max(3, (max - min) * 0.12);
        dbAxis.Minimum = Math.Floor((min - pad) / 3) * 3;
        dbAxis.Maximum = Math.Ceiling((max + pad) / 3) * 3;

        // Falls back to the defaults if the computed range is empty or inverted.
        if (dbAxis.Maximum <= dbAxis.Minimum)
        {
            dbAxis.Minimum = DbDefaultMin;
            dbAxis.Maximum = DbDefaultMax;
        }
    }

    /// <summary>
    /// Unlike AddSeries, this reads every entry of the curve, not only the ones paired with a
    /// frequency.
    /// </summary>
    private static void CollectValues(List<double> values, bool enabled, IReadOnlyList<double> db)
    {
        if (!enabled)
        {
            return;
        }

        foreach (double value in db)
        {
            if (double.IsFinite(value))
            {
                values.Add(value);
            }
        }
    }

    private static void AddFilterHighlight(PlotModel model, double? frequencyHz, double? q)
    {
        // A missing or non-positive frequency means no highlight.
        if (!frequencyHz.HasValue || frequencyHz.Value <= 0)
        {
            return;
        }

        double center = frequencyHz.Value;
        // A missing or non-positive Q falls back to 1.4.
        double qValue = q is > 0 ? q.Value : 1.4;
        // Total band width is center / Q. For 1000 Hz at Q 2 the half width is 250, giving a band
        // from 750 to 1250 Hz before clamping to the axis range.
        double halfBandwidth = center / (qValue * 2.0);
        double minX = Math.Max(FreqMinHz, center - halfBandwidth);
        double maxX = Math.Min(FreqMaxHz, center + halfBandwidth);

        // Layered below the series so the curves stay visible over the band.
        model.Annotations.Add(new RectangleAnnotation
        {
            Tag = HighlightTag,
            Layer = AnnotationLayer.BelowSeries,
            Fill = HighlightFill,
            MinimumX = minX,
            MaximumX = maxX,
            MinimumY = double.NaN,
            MaximumY = double.NaN,
        });
    }
}
