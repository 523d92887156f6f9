/*
 * Removes the IR marker annotations from an OxyPlot model by matching each annotation's string tag
 * against a fixed set of tag constants, leaving every other annotation in place. The same partial
 * class also holds a top-only plot-area border and two small result records.
 */
using OxyPlot;

namespace MineLix.Services;

public static partial class AnalysisPlotFactory
{
    private static void ClearIrAnnotations(PlotModel model)
    {
        // The loop walks backwards so that RemoveAt only shifts entries that have already been
        // checked. A forward loop would skip the element right after each removal.
        for (var i = model.Annotations.Count - 1; i >= 0; i--)
        {
            // A tag that is null or not a string becomes null here, matches no constant, and so
            // the annotation is kept.
            var tag = model.Annotations[i].Tag as string;
            var isIrAnnotation = tag is TagIrZeroLine
                or TagIrOnsetEnd
                or TagIrDirectArrival
                or TagIrRawDirect
                or TagIrSyncError
                or TagIrPolarityDirect
                or TagIrOnsetStart
                or TagIrSignedPeak
                or TagIrOppositePeak
                or TagIrPositivePeak
                or TagIrNegativePeak;

            if (isIrAnnotation)
            {
                model.Annotations.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// OxyThickness takes left, top, right, bottom, so only the top edge gets a one-pixel border.
    /// </summary>
    private static readonly OxyThickness StackedPhasePlotAreaBorder = new(0, 1, 0, 0);

    public sealed record PhaseFirPreviewSafetyOverlay(
        string PhaseLine,
        string MagnitudeLine,
        string ExportLine,
        string? FirEffectLine = null,
        string? FirEffectWarningLine = null);

    public sealed record RtaMeasuredLineStyleResult(int BarCount, bool LineFallbackApplied);
}
