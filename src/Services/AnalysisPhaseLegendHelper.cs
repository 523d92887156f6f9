/*
 * Configures the single OxyPlot legend of the RTA phase chart so that only the series titled
 * "Phase" can appear in it. The entry is shown as a compact vertical box in the top-right corner,
 * inside the plot area. RefreshSingleItemLegend decides for each line series whether it renders in
 * the legend, and hides the whole legend when no visible Phase line remains. It then calls
 * ApplyCompactPhaseLegend to restyle the first legend.
 */
using System.Linq;
using OxyPlot;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace MineLix.Services;

/// <summary>
/// Legenda única da RTA: a magnitude fica fora da legenda; a fase resume em "Phase".
/// </summary>
public static class AnalysisPhaseLegendHelper
{
    public const string MainPhaseLegendTitle = "Phase";

    /// <summary>
    /// Blank or whitespace-only names fall back to "Snapshot", and other names are trimmed, so "
    /// A1 " becomes "A1".
    /// </summary>
    public static string SnapshotOverlayTrackerTitle(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? "Snapshot" : displayName.Trim();

    /// <summary>Canto superior direito, legenda compacta.</summary>
    public static void ApplyCompactPhaseLegend(PlotModel model)
    {
        var legend = model.Legends.FirstOrDefault();
        // A model without a legend is left untouched, and only the first legend is ever styled.
        if (legend is null)
        {
            return;
        }

        legend.LegendPosition = LegendPosition.TopRight;
        legend.LegendPlacement = LegendPlacement.Inside;
        legend.LegendOrientation = LegendOrientation.Vertical;
        legend.LegendSymbolLength = 10;
        legend.LegendSymbolMargin = 0;
        legend.LegendItemSpacing = 0;
        legend.LegendPadding = 1;
        legend.LegendMargin = 1;
    }

    /// <summary>Exibe apenas a fase (uma linha); resíduo fica oculto na legenda.</summary>
    public static void RefreshSingleItemLegend(PlotModel model)
    {
        foreach (var line in model.Series.OfType<LineSeries>())
        {
            if (line.Title == MainPhaseLegendTitle)
            {
                // The Phase entry follows the line's own visibility, so hiding the trace also
                // removes its legend entry.
                line.RenderInLegend = line.IsVisible;
                continue;
            }

            if (line.Title == "Fine residual")
            {
                line.RenderInLegend = false;
                continue;
            }

            line.RenderInLegend = false;
        }

        // If no visible Phase line renders in the legend, the legend box is hidden rather than
        // drawn empty.
        model.IsLegendVisible = model.Series.OfType<LineSeries>().Any(s =>
            s.Title == MainPhaseLegendTitle
            && s.IsVisible
            && s.RenderInLegend);
        ApplyCompactPhaseLegend(model);
    }
}
