/*
 * Keeps a set of tagged OxyPlot rectangle annotations in a PlotModel as vertical bars, one per
 * band. Each bar spans log-spaced band edges and rises from the axis baseline to the band level.
 * SyncBars does this in one pass: it reuses existing tagged rectangles in order, adds new ones
 * when there are too few and removes the surplus. The other path is EnsureBarGeometry, which
 * rebuilds zero-height bars from explicit edges, followed by UpdateBarLevels, which sets heights
 * by position in the annotation list. Both calls must therefore see the bands in the same order.
 * Only the tag identifies bar annotations, so other annotations are left alone.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>Smaart-style vertical RTA bars drawn as log-frequency rectangles from the chart baseline to each band level.</summary>
public static class RtaVerticalBarPlotHelper
{
    /// <summary>
    /// Every bar method finds its rectangles by comparing against this exact tag string.
    /// </summary>
    public const string BarAnnotationTag = "__galbevel_rta_bar__";

    /// <summary>Gap between adjacent bar edges as fraction of band width (visual only).</summary>
    public const double BarGapFraction = 0.18;

    public static OxyColor BarFill => GalbevelThemeManager.ChartPalette.TraceRtaBar;
    /// <summary>
    /// A fully transparent stroke, so bars show only their fill.
    /// </summary>
    public static OxyColor BarStroke => OxyColor.FromArgb(0, 0, 0, 0);

    public static void ClearBars(PlotModel model)
    {
        // Iterates backward so that RemoveAt does not shift indices that have not been visited
        // yet.
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (model.Annotations[i].Tag is string tag && tag == BarAnnotationTag)
            {
                model.Annotations.RemoveAt(i);
            }
        }
    }

    /// <summary>Re-create every bar when display grid shape changes (or first build). Z-order: callers should append traces after calling this.</summary>
    public static int EnsureBarGeometry(PlotModel model, IReadOnlyList<BarGeometry> geometry, double axisMinY)
    {
        // Clears first, so repeated calls never duplicate bars.
        ClearBars(model);
        if (geometry.Count == 0)
        {
            return 0;
        }

        OxyColor fill = BarFill;
        OxyColor stroke = BarStroke;
        int count = 0;
        foreach (BarGeometry g in geometry)
        {
            double loX = g.LowHz;
            double hiX = g.HighHz;
            if (!double.IsFinite(loX) || !double.IsFinite(hiX) || loX <= 0.0 || hiX <= loX)
            {
                // Skipped entries make the returned count smaller than geometry.Count, and
                // UpdateBarLevels then pairs every later bar with an earlier level.
                continue;
            }

            // Half the gap is trimmed from each side: a 100–200 Hz band gives gap = 100 × 0.18 ×
            // 0.5 = 9, so the bar spans 109–191 Hz.
            double gap = (hiX - loX) * BarGapFraction * 0.5;
            loX += gap;
            hiX -= gap;
            if (hiX <= loX)
            {
                continue;
            }

            // Starts with zero height because MinimumY equals MaximumY; UpdateBarLevels supplies
            // the real top.
            RectangleAnnotation ann = new()
            {
                Tag = BarAnnotationTag,
                Layer = AnnotationLayer.BelowSeries,
                MinimumX = loX,
                MaximumX = hiX,
                MinimumY = axisMinY,
                MaximumY = axisMinY,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = 0.0,
            };
            model.Annotations.Add(ann);
            count++;
        }

        return count;
    }

    /// <summary>Fast path: same band count as <see cref="EnsureBarGeometry"/>.</summary>
    public static int UpdateBarLevels(PlotModel model, IReadOnlyList<double> bandLevelDb, double axisMinY)
    {
        int barIndex = 0;
        int updated = 0;
        foreach (Annotation a in model.Annotations)
        {
            // Pairs the n-th tagged rectangle with bandLevelDb[n]; extra levels are ignored, and
            // bars left over once the levels run out keep their previous height.
            if (a is not RectangleAnnotation ra || (a.Tag as string) != BarAnnotationTag)
            {
                continue;
            }

            if (barIndex >= bandLevelDb.Count)
            {
                break;
            }

            double top = ResolveRenderableBarTopDb(bandLevelDb[barIndex], axisMinY);
            if (top < axisMinY)
            {
                top = axisMinY;
            }

            // Keeps every bar at least 1e-6 tall, so a non-finite or too-low level still leaves a
            // valid rectangle at the baseline.
            if (top - axisMinY < 1e-6)
            {
                top = axisMinY + 1e-6;
            }

            ra.MinimumY = axisMinY;
            ra.MaximumY = top;
            barIndex++;
            updated++;
        }

        return updated;
    }

    public static int SyncBars(PlotModel model, IReadOnlyList<double> bandCenterFreqHz, IReadOnlyList<double> bandLevelDb, double axisMinY, bool visible)
    {
        // A hidden chart or mismatched lists remove all bars.
        if (!visible || bandCenterFreqHz.Count == 0 || bandCenterFreqHz.Count != bandLevelDb.Count)
        {
            ClearBars(model);
            return 0;
        }

        double minY = axisMinY;
        if (!double.IsFinite(minY))
        {
            // A non-finite baseline falls back to the left linear axis minimum, or -36 if there is
            // no such axis.
            LinearAxis? left = model.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Position == AxisPosition.Left);
            minY = left?.Minimum ?? -36.0;
        }

        List<RectangleAnnotation> existing = new();
        foreach (Annotation a in model.Annotations)
        {
            if (a is RectangleAnnotation ra && ra.Tag as string == BarAnnotationTag)
            {
                existing.Add(ra);
            }
        }

        OxyColor fill = BarFill;
        OxyColor stroke = BarStroke;

        int used = 0;
        int drawn = 0;
        for (int i = 0; i < bandCenterFreqHz.Count; i++)
        {
            double fc = bandCenterFreqHz[i];
            double lvl = bandLevelDb[i];
            // Skipped bands use no annotation, so the bars that are drawn stay contiguous in reuse
            // order.
            if (!double.IsFinite(fc) || fc <= 0.0 || !AudioMeasurementDisplayFrequencyPolicy.IsFrequencyVisible(fc))
            {
                continue;
            }

            (double loX, double hiX) = ComputeBandEdges(bandCenterFreqHz, i);
            if (!double.IsFinite(loX) || !double.IsFinite(hiX) || loX <= 0.0 || hiX <= loX)
            {
                continue;
            }

            double gap = (hiX - loX) * BarGapFraction * 0.5;
            loX += gap;
            hiX -= gap;
            if (hiX <= loX)
            {
                continue;
            }

            double minX = minY;
            double topDb = ResolveRenderableBarTopDb(lvl, minX);
            if (topDb < minX)
            {
                topDb = minX;
            }

            if (topDb - minX < 1e-6)
            {
                topDb = minX + 1e-6;
            }

            RectangleAnnotation ann;
            // Reuses existing rectangles in their annotation-list order before creating new ones.
            if (used < existing.Count)
            {
                ann = existing[used];
            }
            else
            {
                ann = new RectangleAnnotation
                {
                    Tag = BarAnnotationTag,
                    Layer = AnnotationLayer.BelowSeries,
                    StrokeThickness = 0.0,
                };
                model.Annotations.Add(ann);
                existing.Add(ann);
            }

            ann.MinimumX = loX;
            ann.MaximumX = hiX;
            ann.MinimumY = minX;
            ann.MaximumY = topDb;
            ann.Fill = fill;
            ann.Stroke = stroke;
            used++;
            drawn++;
        }

        // Removes the unused surplus, starting from the end of the list.
        for (int i = existing.Count - 1; i >= used; i--)
        {
            model.Annotations.Remove(existing[i]);
        }

        return drawn;
    }

    /// <summary>
    /// Reapplies BarFill, which is read from the theme palette on each call, to every bar.
    /// </summary>
    public static void RefreshBarColors(PlotModel model)
    {
        OxyColor fill = BarFill;
        OxyColor stroke = BarStroke;
        foreach (Annotation a in model.Annotations)
        {
            if (a is RectangleAnnotation ra && (a.Tag as string) == BarAnnotationTag)
            {
                ra.Fill = fill;
                ra.Stroke = stroke;
            }
        }
    }

    /// <summary>Log-spaced edges between adjacent ISO centers.</summary>
    public static (double LoHz, double HiHz) ComputeBandEdges(IReadOnlyList<double> centers, int index)
    {
        double c = centers[index];
        double loX;
        double hiX;
        if (centers.Count == 1)
        {
            // A single center gets edges at c/√2 and c·√2; for example, 1000 Hz gives 707.1–1414.2
            // Hz.
            double q = Math.Sqrt(2.0);
            return (c / q, c * q);
        }

        if (index == 0)
        {
            // The first band's lower edge extends a full spacing below it: centers 31.5 and 63
            // give lo = 992.25 / 63 = 15.75 and hi = √1984.5 ≈ 44.5.
            loX = (c * c) / centers[index + 1];
            hiX = Math.Sqrt(c * centers[index + 1]);
        }
        else if (index == centers.Count - 1)
        {
            loX = Math.Sqrt(centers[index - 1] * c);
            // The last band likewise extends a full spacing above it, at c² divided by the
            // previous center.
            hiX = (c * c) / centers[index - 1];
        }
        else
        {
            // Interior edges are geometric means of neighboring centers: 500, 1000 and 2000 give
            // 707.1 and 1414.2.
            loX = Math.Sqrt(centers[index - 1] * c);
            hiX = Math.Sqrt(c * centers[index + 1]);
        }

        // Unsorted or degenerate centers that produce inverted edges fall back to the ±√2 span.
        if (loX <= 0.0 || hiX <= loX)
        {
            double q = Math.Sqrt(2.0);
            loX = c / q;
            hiX = c * q;
        }

        return (loX, hiX);
    }

    private static double ResolveRenderableBarTopDb(double levelDb, double axisMin)
    {
        // Non-finite levels collapse to the baseline; finite levels below it are raised to it.
        if (!double.IsFinite(levelDb))
        {
            return axisMin;
        }

        return Math.Max(levelDb, axisMin);
    }

    public sealed record BarGeometry(double LowHz, double HighHz);
}
