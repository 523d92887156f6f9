/*
 * Builds the OxyPlot chart models for the Phase Tools and Auto EQ views, and deep-copies them for
 * an expanded view. There are four factories: full-size and thumbnail charts with a log frequency
 * axis, and full-size and thumbnail impulse charts with a time axis. Each one returns a new model
 * with two axes, one line series that holds no points, and at most one reference-line annotation.
 * All of them draw on the same shared style members of this partial class, so they share chrome,
 * border and gridline colours. ClonePlotModelForExpandedView copies a finished model through
 * per-type helpers, and only the axis, legend, series and annotation types those helpers recognise
 * are carried over.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Services;

/// <summary>Phase Tools / Impulse / Auto EQ-style OxyPlot models.</summary>
public static partial class AnalysisPlotFactory
{
    /// <summary>31.5 Hz–20 kHz <see cref="DefaultFreqAxisMin"/>/<see cref="DefaultFreqAxisMax"/> frequency chart for Phase Tools / Auto EQ dialog.</summary>
    public static PlotModel CreatePhaseToolsLogModel(string title, string yAxisTitle, double yMin, double yMax, bool addZeroLine = false,
        string primarySeriesTitle = "Data")
    {
        // OxyThickness takes left, top, right and bottom. The wide left (52) and bottom (42)
        // margins leave space for the tick labels and axis titles this chart shows, unlike the
        // thumbnails below.
        var plot = new PlotModel
        {
            Title = title,
            TitleColor = LabelMuted,
            PlotMargins = new OxyThickness(52, 18, 14, 42),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 11
        };
        // The frequency range is fixed to DefaultFreqAxisMin and DefaultFreqAxisMax and does not
        // depend on the data. Base 10 sets the logarithm used to place frequencies along the axis,
        // and FormatFrequencyAxisLabel turns each tick value into its label text.
        plot.Axes.Add(new IsoPreferredFrequencyLogAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = DefaultFreqAxisMin,
            Maximum = DefaultFreqAxisMax,
            Base = 10d,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            LabelFormatter = FormatFrequencyAxisLabel
        });
        // The caller's yMin and yMax are used as given, with no check. If yMin is not below yMax,
        // that range goes straight to OxyPlot.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = yMin,
            Maximum = yMax,
            Title = yAxisTitle,
            TitleColor = LabelMuted,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor
        });
        // This is the model's only series and it starts with no points. Its title defaults to
        // "Data" unless primarySeriesTitle is given.
        plot.Series.Add(new LineSeries
        {
            Title = primarySeriesTitle,
            Color = C(71, 176, 255),
            StrokeThickness = 1.8,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        });
        // The dashed horizontal line at Y = 0 is added only on request. It shows only when 0 lies
        // between yMin and yMax; for example, with a range of 0 to 1 it sits on the lower edge.
        if (addZeroLine)
            plot.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                Color = Ca(140, 232, 238, 248),
                LineStyle = LineStyle.Dash,
                StrokeThickness = 1
            });
        // Nothing is cached, so every call returns a separate model with its own axes, series and
        // annotation.
        return plot;
    }

    /// <summary>
    /// Compact log-X / linear-Y trace for pairwise relationship tiles. Uses the same base-10 frequency axis as the main Phase Tools charts
    /// but renders no titles, legend, or tick labels.
    /// </summary>
    public static PlotModel CreatePhaseToolsLogThumbnailModel(double yMin, double yMax, bool addZeroLine = false,
        string primarySeriesTitle = "Data")
    {
        // The thumbnail uses the same chrome as the full chart, but with 6/4-pixel margins, an
        // 8-point font, no title or subtitle, and the legend turned off, so that it fits a small
        // tile.
        var plot = new PlotModel
        {
            Title = string.Empty,
            TitleColor = LabelMuted,
            Subtitle = string.Empty,
            PlotMargins = new OxyThickness(6, 4, 6, 4),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 8,
            IsLegendVisible = false
        };
        // The frequency bounds are the same as in CreatePhaseToolsLogModel, so a thumbnail covers
        // the same band as the full chart. The formatter returns an empty string for every tick
        // and both tick sizes are 0. Only the gridlines and the axis line stay visible.
        plot.Axes.Add(new IsoPreferredFrequencyLogAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = DefaultFreqAxisMin,
            Maximum = DefaultFreqAxisMax,
            Base = 10d,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            Title = string.Empty,
            TitleColor = LabelMuted,
            LabelFormatter = _ => string.Empty,
            MajorTickSize = 0,
            MinorTickSize = 0,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = GridMajor
        });
        // The Y range is fixed by the caller, as in the full chart. Labels and ticks are
        // suppressed in the same way as on the frequency axis.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = yMin,
            Maximum = yMax,
            Title = string.Empty,
            TitleColor = LabelMuted,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            LabelFormatter = _ => string.Empty,
            MajorTickSize = 0,
            MinorTickSize = 0,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = GridMajor
        });
        // The stroke is 2 here, against 1.8 on the full chart, and the colour is the same.
        plot.Series.Add(new LineSeries
        {
            Title = primarySeriesTitle,
            Color = C(71, 176, 255),
            StrokeThickness = 2,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        });
        // The optional zero line has the same colour and dash as on the full-size chart.
        if (addZeroLine)
            plot.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                Color = Ca(140, 232, 238, 248),
                LineStyle = LineStyle.Dash,
                StrokeThickness = 1
            });
        return plot;
    }

    /// <summary>
    /// Compact linear-X / amplitude-Y impulse trace for pairwise relationship tiles (0 ms reference line, no tick labels).
    /// </summary>
    public static PlotModel CreatePhaseToolsImpulseThumbnailModel()
    {
        // The palette is read once, at the moment this model is built. The trace and zero-line
        // colours set below keep whatever values the palette held at that time.
        var p = GalbevelThemeManager.ChartPalette;
        var plot = new PlotModel
        {
            Title = string.Empty,
            TitleColor = LabelMuted,
            Subtitle = string.Empty,
            PlotMargins = new OxyThickness(6, 4, 6, 4),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 8,
            IsLegendVisible = false
        };
        // The time window is fixed at -20 to 300, the same as CreatePhaseToolsImpulseModel, whose
        // axis title gives the unit as ms. This shows 20 ms before the zero reference.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = -20,
            Maximum = 300,
            Title = string.Empty,
            TitleColor = LabelMuted,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            LabelFormatter = _ => string.Empty,
            MajorTickSize = 0,
            MinorTickSize = 0,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = GridMajor
        });
        // No Minimum or Maximum is set, so OxyPlot sets the amplitude range from the series data
        // each time the plot updates.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = string.Empty,
            TitleColor = LabelMuted,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor,
            LabelFormatter = _ => string.Empty,
            MajorTickSize = 0,
            MinorTickSize = 0,
            AxislineStyle = LineStyle.Solid,
            AxislineColor = GridMajor
        });
        // Unlike the other factories, the trace colour comes from the theme palette instead of a
        // fixed C(...) value.
        plot.Series.Add(new LineSeries
        {
            Title = "Data",
            Color = p.TraceSimulated,
            StrokeThickness = 2,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        });
        // The dotted vertical line at X = 0 marks time zero. Because X spans -20 to 300, it is
        // always within view.
        plot.Annotations.Add(new LineAnnotation
        {
            Type = LineAnnotationType.Vertical,
            X = 0,
            Color = p.ZeroLine,
            LineStyle = LineStyle.Dot,
            StrokeThickness = 1
        });
        return plot;
    }

    /// <summary>
    /// Builds the full-size impulse chart with the same chrome and margins as
    /// CreatePhaseToolsLogModel. Time runs along a fixed -20 to 300 ms axis, amplitude auto-scales,
    /// and the trace and zero line use fixed colours instead of the theme palette that the impulse
    /// thumbnail uses.
    /// </summary>
    public static PlotModel CreatePhaseToolsImpulseModel(string title)
    {
        var plot = new PlotModel
        {
            Title = title,
            TitleColor = LabelMuted,
            PlotMargins = new OxyThickness(52, 18, 14, 42),
            Background = PlotChrome,
            PlotAreaBackground = PlotFace,
            PlotAreaBorderThickness = new OxyThickness(1),
            PlotAreaBorderColor = PlotBorder,
            TextColor = LabelBright,
            DefaultFont = "Segoe UI Semibold",
            DefaultFontSize = 11
        };
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = -20,
            Maximum = 300,
            Title = "Time (ms)",
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor
        });
        // With no Minimum or Maximum set, the amplitude axis auto-ranges to the data, so impulses
        // of any scale fit the plot.
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Amplitude",
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = GridMajor,
            MinorGridlineColor = GridMinor
        });
        plot.Series.Add(new LineSeries
        {
            Title = "Data",
            Color = C(255, 184, 77),
            StrokeThickness = 1.6,
            MarkerType = MarkerType.None,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        });
        // This vertical dotted line marks 0 ms. Its alpha is 120, a little fainter than the 140
        // used for the zero lines on the frequency charts.
        plot.Annotations.Add(new LineAnnotation
        {
            Type = LineAnnotationType.Vertical,
            X = 0,
            Color = Ca(120, 232, 238, 248),
            LineStyle = LineStyle.Dot,
            StrokeThickness = 1
        });
        return plot;
    }

    /// <summary>Deep-copies an Oxy <see cref="PlotModel"/> for the expanded-view overlay (new axes, series, annotations, legends).</summary>
    public static PlotModel? ClonePlotModelForExpandedView(PlotModel? source)
    {
        // A null source gives a null result instead of an exception.
        if (source is null)
            return null;

        // Only the chart-level properties listed here carry over. Any other PlotModel setting
        // takes its OxyPlot default in the copy.
        var p = new PlotModel
        {
            Title = source.Title,
            TitleColor = source.TitleColor,
            Subtitle = source.Subtitle,
            SubtitleColor = source.SubtitleColor,
            PlotMargins = source.PlotMargins,
            Background = source.Background,
            PlotAreaBackground = source.PlotAreaBackground,
            PlotAreaBorderThickness = source.PlotAreaBorderThickness,
            PlotAreaBorderColor = source.PlotAreaBorderColor,
            TextColor = source.TextColor,
            DefaultFont = source.DefaultFont,
            DefaultFontSize = source.DefaultFontSize,
            IsLegendVisible = source.IsLegendVisible,
            EdgeRenderingMode = source.EdgeRenderingMode
        };
        // Only legends that are Legend instances are copied. Any other kind of legend in
        // source.Legends is skipped.
        foreach (var leg in source.Legends)
            if (leg is Legend l)
                p.Legends.Add(CloneLegend(l));

        // Every axis is copied, and the source order is kept. Keys are copied too, so series that
        // refer to axes by key can still find them.
        foreach (var ax in source.Axes)
            p.Axes.Add(ClonePhaseToolsAxis(ax));
        // Only LineSeries are copied. A model holding any other series type loses it in the
        // expanded view.
        foreach (var s in source.Series)
            if (s is LineSeries ls)
                p.Series.Add(ClonePhaseToolsLineSeries(ls));
        // Only line and text annotations are carried over. Other annotation types are dropped
        // without notice.
        foreach (var a in source.Annotations)
        {
            if (a is LineAnnotation la)
                p.Annotations.Add(ClonePhaseToolsLineAnnotation(la));
            else if (a is TextAnnotation ta)
                p.Annotations.Add(ClonePhaseToolsTextAnnotation(ta));
        }

        return p;
    }

    /// <summary>
    /// Copies an axis by checking its type in order. The IsoPreferredFrequencyLogAxis check comes
    /// first, so such an axis takes its own branch even if it would also match a later test.
    /// </summary>
    private static Axis ClonePhaseToolsAxis(Axis axis)
    {
        if (axis is IsoPreferredFrequencyLogAxis iso)
        {
            return new IsoPreferredFrequencyLogAxis
            {
                Position = iso.Position,
                IsAxisVisible = iso.IsAxisVisible,
                Key = iso.Key,
                Minimum = iso.Minimum,
                Maximum = iso.Maximum,
                MinimumPadding = iso.MinimumPadding,
                MaximumPadding = iso.MaximumPadding,
                Base = iso.Base,
                PowerPadding = iso.PowerPadding,
                MajorGridlineStyle = iso.MajorGridlineStyle,
                MinorGridlineStyle = iso.MinorGridlineStyle,
                MajorGridlineColor = iso.MajorGridlineColor,
                MinorGridlineColor = iso.MinorGridlineColor,
                TickStyle = iso.TickStyle,
                Title = iso.Title,
                TitleColor = iso.TitleColor,
                StringFormat = iso.StringFormat,
                LabelFormatter = iso.LabelFormatter,
                AxislineStyle = iso.AxislineStyle,
                AxislineColor = iso.AxislineColor,
                MajorTickSize = iso.MajorTickSize,
                MinorTickSize = iso.MinorTickSize
            };
        }

        // A plain LogarithmicAxis is copied as an IsoPreferredFrequencyLogAxis, so the expanded
        // copy uses the same axis type as the factory charts. Both log branches copy Base and
        // PowerPadding.
        if (axis is LogarithmicAxis la)
        {
            return new IsoPreferredFrequencyLogAxis
            {
                Position = la.Position,
                IsAxisVisible = la.IsAxisVisible,
                Key = la.Key,
                Minimum = la.Minimum,
                Maximum = la.Maximum,
                MinimumPadding = la.MinimumPadding,
                MaximumPadding = la.MaximumPadding,
                Base = la.Base,
                PowerPadding = la.PowerPadding,
                MajorGridlineStyle = la.MajorGridlineStyle,
                MinorGridlineStyle = la.MinorGridlineStyle,
                MajorGridlineColor = la.MajorGridlineColor,
                MinorGridlineColor = la.MinorGridlineColor,
                TickStyle = la.TickStyle,
                Title = la.Title,
                TitleColor = la.TitleColor,
                StringFormat = la.StringFormat,
                LabelFormatter = la.LabelFormatter,
                AxislineStyle = la.AxislineStyle,
                AxislineColor = la.AxislineColor,
                MajorTickSize = la.MajorTickSize,
                MinorTickSize = la.MinorTickSize
            };
        }

        // Only the linear branch copies MajorStep and MinorStep, so fixed tick spacing set on a
        // linear axis carries over.
        if (axis is LinearAxis lin)
        {
            return new LinearAxis
            {
                Position = lin.Position,
                IsAxisVisible = lin.IsAxisVisible,
                Key = lin.Key,
                Minimum = lin.Minimum,
                Maximum = lin.Maximum,
                MinimumPadding = lin.MinimumPadding,
                MaximumPadding = lin.MaximumPadding,
                MajorGridlineStyle = lin.MajorGridlineStyle,
                MinorGridlineStyle = lin.MinorGridlineStyle,
                MajorGridlineColor = lin.MajorGridlineColor,
                MinorGridlineColor = lin.MinorGridlineColor,
                TickStyle = lin.TickStyle,
                Title = lin.Title,
                TitleColor = lin.TitleColor,
                StringFormat = lin.StringFormat,
                LabelFormatter = lin.LabelFormatter,
                MajorStep = lin.MajorStep,
                MinorStep = lin.MinorStep,
                AxislineStyle = lin.AxislineStyle,
                AxislineColor = lin.AxislineColor,
                MajorTickSize = lin.MajorTickSize,
                MinorTickSize = lin.MinorTickSize
            };
        }

        // Any other axis type becomes a LinearAxis that keeps only its position, range and title.
        // Key, gridlines, colours, label formatter and tick sizes fall back to OxyPlot defaults.
        return new LinearAxis
        {
            Position = axis.Position,
            Minimum = axis.Minimum,
            Maximum = axis.Maximum,
            Title = axis.Title
        };
    }

    /// <summary>
    /// Copies the legend one property at a time. Any Legend property not assigned here keeps the
    /// default of a new Legend.
    /// </summary>
    private static Legend CloneLegend(Legend leg)
    {
        var n = new Legend();
        n.Key = leg.Key;
        n.IsLegendVisible = leg.IsLegendVisible;
        n.LegendOrientation = leg.LegendOrientation;
        n.LegendPadding = leg.LegendPadding;
        n.LegendSymbolLength = leg.LegendSymbolLength;
        n.LegendSymbolMargin = leg.LegendSymbolMargin;
        n.LegendSymbolPlacement = leg.LegendSymbolPlacement;
        n.LegendTitle = leg.LegendTitle;
        n.LegendTitleColor = leg.LegendTitleColor;
        n.LegendTitleFont = leg.LegendTitleFont;
        n.LegendTitleFontSize = leg.LegendTitleFontSize;
        n.LegendTitleFontWeight = leg.LegendTitleFontWeight;
        n.LegendBackground = leg.LegendBackground;
        n.LegendBorder = leg.LegendBorder;
        n.LegendBorderThickness = leg.LegendBorderThickness;
        n.LegendColumnSpacing = leg.LegendColumnSpacing;
        n.LegendFont = leg.LegendFont;
        n.LegendFontSize = leg.LegendFontSize;
        n.LegendTextColor = leg.LegendTextColor;
        n.LegendFontWeight = leg.LegendFontWeight;
        n.LegendItemAlignment = leg.LegendItemAlignment;
        n.LegendItemOrder = leg.LegendItemOrder;
        n.LegendItemSpacing = leg.LegendItemSpacing;
        n.LegendLineSpacing = leg.LegendLineSpacing;
        n.LegendMargin = leg.LegendMargin;
        n.LegendMaxWidth = leg.LegendMaxWidth;
        n.LegendMaxHeight = leg.LegendMaxHeight;
        n.LegendPlacement = leg.LegendPlacement;
        n.LegendPosition = leg.LegendPosition;
        n.AllowUseFullExtent = leg.AllowUseFullExtent;
        n.ShowInvisibleSeries = leg.ShowInvisibleSeries;
        n.EdgeRenderingMode = leg.EdgeRenderingMode;
        return n;
    }

    /// <summary>
    /// Copies the appearance, axis and legend keys, visibility, tracker format and interpolation of
    /// the series.
    /// </summary>
    private static LineSeries ClonePhaseToolsLineSeries(LineSeries ls)
    {
        var n = new LineSeries
        {
            Title = ls.Title,
            Color = ls.Color,
            StrokeThickness = ls.StrokeThickness,
            LineStyle = ls.LineStyle,
            MarkerType = ls.MarkerType,
            MarkerSize = ls.MarkerSize,
            MarkerStroke = ls.MarkerStroke,
            MarkerFill = ls.MarkerFill,
            XAxisKey = ls.XAxisKey,
            YAxisKey = ls.YAxisKey,
            LegendKey = ls.LegendKey,
            IsVisible = ls.IsVisible,
            EdgeRenderingMode = ls.EdgeRenderingMode,
            TrackerFormatString = ls.TrackerFormatString,
            RenderInLegend = ls.RenderInLegend,
            Selectable = ls.Selectable,
            InterpolationAlgorithm = ls.InterpolationAlgorithm
        };
        // The copy gets its own Points list, so adding to or clearing either series afterwards
        // does not change the other. Only Points are copied; data supplied through ItemsSource is
        // not carried over.
        foreach (var pt in ls.Points)
            n.Points.Add(pt);
        return n;
    }

    /// <summary>
    /// Copies the position, style, text and font properties of the annotation. Tag is assigned as
    /// it stands, so the copy and the source hold the same Tag object.
    /// </summary>
    private static LineAnnotation ClonePhaseToolsLineAnnotation(LineAnnotation la)
    {
        return new LineAnnotation
        {
            Type = la.Type,
            Layer = la.Layer,
            X = la.X,
            Y = la.Y,
            Color = la.Color,
            LineStyle = la.LineStyle,
            StrokeThickness = la.StrokeThickness,
            Text = la.Text,
            TextColor = la.TextColor,
            TextPosition = la.TextPosition,
            TextOrientation = la.TextOrientation,
            Font = la.Font,
            FontSize = la.FontSize,
            Tag = la.Tag,
            EdgeRenderingMode = la.EdgeRenderingMode
        };
    }
}
