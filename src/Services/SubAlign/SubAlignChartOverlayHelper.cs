/*
 * Draws SubAlign analysis curves and a shaded crossover band onto existing magnitude and phase
 * plot models, and takes them off again. Every item it adds carries a tag with a fixed prefix,
 * which is how removal finds its own series and annotations without touching the plot's other
 * content. Apply always removes first, so repeated calls replace the overlay instead of stacking
 * copies, and a call with visible false just clears it. Each change ends by refreshing the legend
 * helper and invalidating the plot so the view redraws.
 */
using System;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;

namespace MineLix.Services.SubAlign;

/// <summary>
/// SubAlign Lab: optional diagnostic overlay on the main FR plots only.
/// </summary>
public static class SubAlignChartOverlayHelper
{
    /// <summary>
    /// Tags are matched by ordinal prefix, and any LineSeries whose tag starts with one of these
    /// prefixes counts as overlay and is removed by Remove.
    /// </summary>
    public const string TagMagPrefix = "subalign|mag|";
    public const string TagPhasePrefix = "subalign|phase|";
    public const string TagBand = "subalign|band";

    private static readonly OxyColor FullColor = OxyColor.FromArgb(220, 76, 175, 255);
    private static readonly OxyColor SubColor = OxyColor.FromArgb(220, 255, 152, 0);
    private static readonly OxyColor AlignedColor = OxyColor.FromArgb(220, 102, 187, 106);
    private static readonly OxyColor CurrentSumColor = OxyColor.FromArgb(180, 171, 171, 171);
    private static readonly OxyColor PredictedSumColor = OxyColor.FromArgb(220, 0, 230, 118);

    public static void Remove(PlotModel? magnitudePlot, PlotModel? phasePlot)
    {
        RemoveFromModel(magnitudePlot);
        RemoveFromModel(phasePlot);
    }

    public static void Apply(
        PlotModel? magnitudePlot,
        PlotModel? phasePlot,
        SubAlignAnalysisResult result,
        bool visible)
    {
        Remove(magnitudePlot, phasePlot);
        // A missing result or an empty frequency axis leaves both plots cleared, because Remove
        // has already run above.
        if (!visible || result == null || result.OverlayFrequenciesHz == null || result.OverlayFrequenciesHz.Length == 0)
        {
            return;
        }

        if (magnitudePlot != null)
        {
            if (result.OverlayCurrentSumDb != null && result.OverlayCurrentSumDb.Length > 0)
            {
                AddSeries(magnitudePlot, result.OverlayFrequenciesHz, result.OverlayCurrentSumDb,
                    TagMagPrefix + "current_sum", "SubAlign · Current Sum", CurrentSumColor, 1.2, LineStyle.Dash);
            }

            // Both branches draw the same predicted curve. Only the legend title changes,
            // depending on whether the virtual delay was applied.
            if (result.VirtualDelayApplied && result.OverlayPredictedSumDb != null && result.OverlayPredictedSumDb.Length > 0)
            {
                AddSeries(magnitudePlot, result.OverlayFrequenciesHz, result.OverlayPredictedSumDb,
                    TagMagPrefix + "predicted_sum", "SubAlign · After Virtual Delay", PredictedSumColor, 1.6, LineStyle.Solid);
            }
            else if (!result.VirtualDelayApplied && result.OverlayPredictedSumDb != null && result.OverlayPredictedSumDb.Length > 0)
            {
                AddSeries(magnitudePlot, result.OverlayFrequenciesHz, result.OverlayPredictedSumDb,
                    TagMagPrefix + "predicted_sum", "SubAlign · Predicted Sum", PredictedSumColor, 1.6, LineStyle.Solid);
            }
        }

        if (phasePlot != null)
        {
            if (result.OverlayFullPhaseDeg != null && result.OverlayFullPhaseDeg.Length > 0)
            {
                AddSeries(phasePlot, result.OverlayFrequenciesHz, result.OverlayFullPhaseDeg,
                    TagPhasePrefix + "full", "SubAlign · FULL Phase", FullColor, 1.4, LineStyle.Solid);
            }

            if (result.OverlaySubPhaseDeg != null && result.OverlaySubPhaseDeg.Length > 0)
            {
                AddSeries(phasePlot, result.OverlayFrequenciesHz, result.OverlaySubPhaseDeg,
                    TagPhasePrefix + "sub", "SubAlign · SUB Phase", SubColor, 1.4, LineStyle.Solid);
            }

            if (result.VirtualDelayApplied && result.OverlayAlignedPhaseDeg != null && result.OverlayAlignedPhaseDeg.Length > 0)
            {
                AddSeries(phasePlot, result.OverlayFrequenciesHz, result.OverlayAlignedPhaseDeg,
                    TagPhasePrefix + "aligned", "SubAlign · Aligned SUB", AlignedColor, 1.5, LineStyle.Dash);
            }
            else if (result.OverlayAlignedPhaseDeg != null && result.OverlayAlignedPhaseDeg.Length > 0)
            {
                AddSeries(phasePlot, result.OverlayFrequenciesHz, result.OverlayAlignedPhaseDeg,
                    TagPhasePrefix + "aligned", "SubAlign · Aligned SUB", AlignedColor, 1.5, LineStyle.Dash);
            }

            // The band rectangle goes on each non-null plot after its curves and spans BandLowHz
            // to BandHighHz.
            SetCrossoverBand(phasePlot, result.BandLowHz, result.BandHighHz);
        }

        if (magnitudePlot != null)
        {
            SetCrossoverBand(magnitudePlot, result.BandLowHz, result.BandHighHz);
        }
    }

    private static void SetCrossoverBand(PlotModel model, double lowHz, double highHz)
    {
        // Earlier band rectangles are dropped first, so this method can also be called on its own
        // without leaving duplicates. Going backwards keeps the remaining indices valid while
        // items are removed.
        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (model.Annotations[i].Tag is string tag && tag == TagBand)
            {
                model.Annotations.RemoveAt(i);
            }
        }

        // The rectangle's vertical extent is copied as fixed numbers from the left axis's actual
        // range at this moment, so it covers the Y span shown now.
        var (minY, maxY) = ResolveAnnotationYRange(model);
        model.Annotations.Add(new RectangleAnnotation
        {
            Tag = TagBand,
            Layer = AnnotationLayer.BelowSeries,
            MinimumX = lowHz,
            MaximumX = highHz,
            MinimumY = minY,
            MaximumY = maxY,
            Fill = OxyColor.FromArgb(36, 255, 152, 0),
            Stroke = OxyColor.FromArgb(120, 255, 152, 0),
            StrokeThickness = 1
        });
        // false redraws without recomputing series data, which is enough because only an
        // annotation changed.
        model.InvalidatePlot(false);
    }

    private static (double Min, double Max) ResolveAnnotationYRange(PlotModel model)
    {
        var y = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (y == null)
        {
            // Without a left axis, the band falls back to spanning -1 to 1.
            return (-1, 1);
        }

        return (y.ActualMinimum, y.ActualMaximum);
    }

    private static void RemoveFromModel(PlotModel? model)
    {
        if (model == null)
        {
            return;
        }

        for (var i = model.Series.Count - 1; i >= 0; i--)
        {
            // Only LineSeries with a string tag are considered, and scanning from the end lets
            // RemoveAt run inside the loop.
            if (model.Series[i] is LineSeries ls && ls.Tag is string tag &&
                (tag.StartsWith(TagMagPrefix, StringComparison.Ordinal) ||
                 tag.StartsWith(TagPhasePrefix, StringComparison.Ordinal)))
            {
                model.Series.RemoveAt(i);
            }
        }

        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (model.Annotations[i].Tag is string tag && tag == TagBand)
            {
                model.Annotations.RemoveAt(i);
            }
        }

        AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
        // true asks OxyPlot to update data as well, because series were removed.
        model.InvalidatePlot(true);
    }

    private static void AddSeries(
        PlotModel model,
        double[] freq,
        double[] y,
        string tag,
        string title,
        OxyColor color,
        double thickness,
        LineStyle lineStyle)
    {
        var series = new LineSeries
        {
            Title = title,
            Tag = tag,
            Color = color,
            StrokeThickness = thickness,
            LineStyle = lineStyle,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            RenderInLegend = tag.Contains("phase", StringComparison.Ordinal)
        };

        // Frequency and value arrays are paired up to the shorter length. A pair with a NaN or
        // infinite coordinate is left out instead of being plotted.
        var n = Math.Min(freq.Length, y.Length);
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(freq[i]) && double.IsFinite(y[i]))
            {
                series.Points.Add(new DataPoint(freq[i], y[i]));
            }
        }

        // A curve with no finite points is not added at all, so an all-NaN array leaves no empty
        // series or legend entry.
        if (series.Points.Count == 0)
        {
            return;
        }

        model.Series.Add(series);
        AnalysisPhaseLegendHelper.RefreshSingleItemLegend(model);
        model.InvalidatePlot(true);
    }
}
