/*
 * Builds the OxyPlot model for the target curve editor: a dark-themed plot with a logarithmic
 * frequency axis, a linear gain axis, a line series for the curve and a scatter series for anchor
 * points. CreateModel returns the model and hands back both series through out parameters, so
 * callers can fill their points without looking them up. Each call makes new objects, and only the
 * static colours are shared.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services.Analysis;

namespace MineLix.Services;

/// <summary>Shared Target Curve Editor XY axes + line/scatter bindings (instant session + electroacoustic workspace).</summary>
public static class TargetCurveEditorPlotHelper
{
    /// <summary>
    /// The series Titles are set to these keys; with the legend hidden, they are never drawn as
    /// labels.
    /// </summary>
    public const string LineSeriesKey = "TargetCurve";
    public const string ScatterSeriesKey = "Anchors";
    public const double FreqMinHz = 20;
    public const double FreqMaxHz = 20_000;
    public const double DbAxisDefaultMin = -12;
    public const double DbAxisDefaultMax = 12;

    static readonly OxyColor PlotFace = C(8, 10, 14);
    static readonly OxyColor PlotChrome = C(5, 7, 10);
    static readonly OxyColor PlotBorder = C(58, 68, 88);
    static readonly OxyColor LabelMuted = C(184, 196, 216);
    static readonly OxyColor GridMajor = C(74, 86, 110);
    static readonly OxyColor GridMinor = C(46, 54, 72);
    static readonly OxyColor CurveColor = C(0, 232, 224);
    static readonly OxyColor MarkerColor = C(255, 224, 136);

    /// <summary>
    /// Opaque RGB colour; every palette field above is built through it.
    /// </summary>
    static OxyColor C(byte r, byte g, byte b) => OxyColor.FromRgb(r, g, b);

    public static PlotModel CreateModel(out LineSeries lineSeries, out ScatterSeries scatterSeries)
    {
        // OxyThickness order is left, top, right, bottom, so the wider left and bottom margins
        // leave room for the axis titles and tick labels.
        var plot = new PlotModel
        {
            PlotMargins = new OxyThickness(52, 10, 12, 42),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelMuted,
            IsLegendVisible = false,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 11,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        };
        // The visible range opens at 31.5 Hz, above FreqMinHz, and ends at FreqMaxHz.
        var xAxis = new IsoPreferredFrequencyLogAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = 31.5,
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
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        };
        // With the default ±12 dB range, a 3 dB major step gives nine major gridlines from −12 to
        // +12.
        var yAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = DbAxisDefaultMin,
            Maximum = DbAxisDefaultMax,
            Title = "Gain (dB)",
            TitleColor = LabelMuted,
            TickStyle = TickStyle.Inside,
            AxislineColor = PlotBorder,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            FontSize = 10,
            MajorStep = 3,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        };
        plot.Axes.Add(xAxis);
        plot.Axes.Add(yAxis);
        // The tracker text rounds frequency to whole hertz and gain to two decimals, for example
        // 1000 Hz and -3.25 dB.
        lineSeries = new LineSeries
        {
            Title = LineSeriesKey,
            Color = CurveColor,
            StrokeThickness = 1.35,
            LineStyle = LineStyle.Solid,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness,
            TrackerFormatString = "Target\n{X:0} Hz\n{Y:0.00} dB"
        };
        scatterSeries = new ScatterSeries
        {
            Title = ScatterSeriesKey,
            MarkerType = MarkerType.Circle,
            MarkerSize = 7,
            MarkerFill = MarkerColor,
            MarkerStroke = PlotBorder,
            MarkerStrokeThickness = 1,
            TrackerFormatString = "Anchor\n{X:0} Hz\n{Y:0.00} dB"
        };
        // The line is added before the scatter series, so OxyPlot draws the anchor markers on top
        // of the curve.
        plot.Series.Add(lineSeries);
        plot.Series.Add(scatterSeries);
        return plot;
    }
}
