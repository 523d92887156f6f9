/*
 * Recolors an existing plot model from the theme manager's current chart palette. It sets the
 * chrome and plot-area colors, then every axis, every legend and each line series by title. It
 * then recolors the tagged zero-dB line annotation and passes the model to
 * RtaVerticalBarPlotHelper.RefreshBarColors before a redraw. ApplyChartTheme is the entry point,
 * and MapSeriesColor and RefreshRtaZeroLineColor are its steps. A null model is ignored, so
 * callers can theme before a plot exists.
 */
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services;

public static class AnalysisPlotChartThemeHelper
{
    public static void ApplyChartTheme(PlotModel? model)
    {
        if (model is null)
        {
            return;
        }

        var p = GalbevelThemeManager.ChartPalette;

        model.Background = p.PlotChrome;
        model.PlotAreaBackground = p.PlotFace;
        model.PlotAreaBorderColor = p.PlotBorder;
        model.PlotAreaBorderThickness = new OxyThickness(1);
        model.TextColor = p.LabelBright;
        model.TitleColor = p.LabelMuted;

        foreach (var axis in model.Axes)
        {
            axis.AxislineColor = p.PlotBorder;
            axis.TitleColor = p.LabelMuted;
            axis.TextColor = p.LabelBright;
            axis.TicklineColor = p.TickLine;
            axis.MajorGridlineColor = p.GridMajor;
            axis.MinorGridlineColor = p.GridMinor;
            // Extra gridlines use the same palette color as the tagged zero-dB annotation.
            axis.ExtraGridlineColor = p.ZeroLine;
            axis.MajorGridlineThickness = 1;
            axis.MinorGridlineThickness = 0.5;
        }

        foreach (var leg in model.Legends)
        {
            leg.LegendBackground = p.LegendBackground;
            leg.LegendBorder = p.PlotBorder;
        }

        foreach (var line in model.Series.OfType<LineSeries>())
        {
            // A series with an unknown title keeps its current color as the fallback.
            line.Color = MapSeriesColor(line.Title, p, line.Color);
        }

        RefreshRtaZeroLineColor(model);
        RtaVerticalBarPlotHelper.RefreshBarColors(model);
        // InvalidatePlot(false) redraws without refreshing series data, since only colors changed.
        model.InvalidatePlot(false);
    }

    private static OxyColor MapSeriesColor(string? title, GalbevelChartThemePalette p, OxyColor fallback)
    {
        // "Magnitude" shares the measured trace color, and "Data" shares the simulated trace
        // color.
        return title switch
        {
            "Measured" => p.TraceMeasured,
            "Target" => p.TraceTarget,
            "Simulated" => p.TraceSimulated,
            "Phase" => p.TracePhase,
            "Coherence" => p.TraceCoherence,
            "Magnitude" => p.TraceMeasured,
            "Data" => p.TraceSimulated,
            _ => fallback
        };
    }

    private static void RefreshRtaZeroLineColor(PlotModel model)
    {
        foreach (var ann in model.Annotations)
        {
            if (ann is not LineAnnotation horizontal)
            {
                continue;
            }

            var tag = ann.Tag;
            // Only line annotations tagged with this exact string are recolored, and the static
            // Equals compares the tag to the string by value.
            if (!Equals(tag, "__galbevel_rta_zero_db__"))
            {
                continue;
            }

            horizontal.Color = GalbevelThemeManager.ChartPalette.ZeroLine;
        }
    }
}
