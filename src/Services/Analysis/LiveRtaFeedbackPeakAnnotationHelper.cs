/*
 * Maintains one tagged text label on an OxyPlot model at a peak's frequency, placed 1.5 dB above
 * the given chart level, and removes it when the inputs are unusable. Upsert finds an existing
 * annotation by its tag and updates it in place, or adds a new one above the series, so repeated
 * calls do not pile up labels. Clear removes every annotation that carries the tag.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace MineLix.Services.Analysis;

/// <summary>P6: plot-facing peak annotation (scheduled tick only).</summary>
public static class LiveRtaFeedbackPeakAnnotationHelper
{
    public const string AnnotationTag = "__galbevel_rta_feedback_peak__";

    /// <summary>
    /// Data-unit gap above the displayed line at the peak frequency — NOT screen pixels
    /// and NOT multiplied by Measure ZOOM.
    /// </summary>
    public const double LabelOffsetDb = 1.5;

    public static void Upsert(PlotModel? model, double peakHz, double chartDb, string text)
    {
        // A null model, blank text, non-finite values or a non-positive frequency remove any
        // existing label instead of drawing one; Clear handles the null model itself.
        if (model == null || string.IsNullOrWhiteSpace(text) || !double.IsFinite(peakHz) || peakHz <= 0.0 || !double.IsFinite(chartDb))
        {
            Clear(model);
            return;
        }

        var labelDb = chartDb + LabelOffsetDb;

        var fontSize = 33.0;
        var fontWeight = 700.0;

        TextAnnotation annotation;
        var existingIndex = -1;
        for (var i = 0; i < model.Annotations.Count; i++)
        {
            // Only a TextAnnotation with the exact tag string is reused, and the first match wins.
            if (model.Annotations[i] is TextAnnotation existing && existing.Tag as string == AnnotationTag)
            {
                existingIndex = i;
                break;
            }
        }

        if (existingIndex >= 0)
        {
            annotation = (TextAnnotation)model.Annotations[existingIndex];
            annotation.Text = text;
            annotation.TextPosition = new DataPoint(peakHz, labelDb);
            annotation.FontSize = fontSize;
            annotation.FontWeight = fontWeight;
            annotation.TextColor = OxyColor.FromArgb(0xFF, 0x3D, 0xFF, 0x6A);
        }
        else
        {
            annotation = new TextAnnotation
            {
                Tag = AnnotationTag,
                Layer = AnnotationLayer.AboveSeries,
                Text = text,
                TextPosition = new DataPoint(peakHz, labelDb),
                TextHorizontalAlignment = HorizontalAlignment.Center,
                TextVerticalAlignment = VerticalAlignment.Bottom,
                FontSize = fontSize,
                FontWeight = fontWeight,
                Font = "Segoe UI",
                TextColor = OxyColor.FromArgb(0xFF, 0x3D, 0xFF, 0x6A),
                Stroke = OxyColors.Transparent,
                Background = OxyColors.Transparent,
                Padding = new OxyThickness(0d)
            };
            model.Annotations.Add(annotation);
        }

        // Color, background and padding are reapplied on both paths, so an updated label ends up
        // styled the same as a new one.
        annotation.TextColor = OxyColor.FromArgb(0xFF, 0x3D, 0xFF, 0x6A);
        annotation.Background = OxyColors.Transparent;
        annotation.Padding = new OxyThickness(0d);
    }

    public static void Clear(PlotModel? model)
    {
        if (model == null)
            return;

        // Iterates backwards so RemoveAt does not shift indices not yet visited, which lets it
        // remove duplicates that share the tag.
        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            if (model.Annotations[i].Tag as string == AnnotationTag)
                model.Annotations.RemoveAt(i);
        }
    }
}
