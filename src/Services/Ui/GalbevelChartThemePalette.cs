/*
 * Holds one immutable set of OxyPlot colors for plot chrome, labels, grid, series traces, the RTA
 * view and cursor lines. Each of the two factory methods returns a fresh instance. Every property
 * is init-only, so a palette never changes after it is built, and changing theme means taking a
 * new instance rather than editing one.
 */
using OxyPlot;

namespace MineLix.Services.Ui;

/// <summary>Series and chrome colors for OxyPlot charts bound to the active Galbevel theme.</summary>
public sealed class GalbevelChartThemePalette
{
    public OxyColor PlotFace { get; init; }
    public OxyColor PlotChrome { get; init; }
    public OxyColor PlotBorder { get; init; }
    public OxyColor LabelBright { get; init; }
    public OxyColor LabelMuted { get; init; }
    public OxyColor GridMajor { get; init; }
    public OxyColor GridMinor { get; init; }
    public OxyColor TickLine { get; init; }
    public OxyColor ZeroLine { get; init; }
    public OxyColor LegendBackground { get; init; }

    /// <summary>
    /// Series colors are not unique within a palette: TracePhase equals TraceMeasured in both the
    /// dark and the light palette.
    /// </summary>
    public OxyColor TraceMeasured { get; init; }
    public OxyColor TraceTarget { get; init; }
    public OxyColor TraceSimulated { get; init; }
    public OxyColor TracePhase { get; init; }
    public OxyColor TraceCoherence { get; init; }
    public OxyColor TraceSumCurrent { get; init; }
    public OxyColor TraceSumPredicted { get; init; }
    public OxyColor TraceFullTop { get; init; }
    public OxyColor TraceSub { get; init; }
    public OxyColor TraceRtaBar { get; init; }
    public OxyColor TraceRtaLine { get; init; }
    /// <summary>
    /// The RTA plot has its own face, border, grid and label colors. The light palette repeats
    /// PlotFace, PlotBorder, GridMajor and LabelBright here, while the dark palette gives the RTA
    /// view a separate set.
    /// </summary>
    public OxyColor RtaPlotFace { get; init; }
    public OxyColor RtaPlotBorder { get; init; }
    public OxyColor RtaGrid { get; init; }
    public OxyColor RtaLabel { get; init; }

    public OxyColor CursorLineVertical { get; init; }
    public OxyColor CursorLineHorizontal { get; init; }

    /// <summary>
    /// Builds a fully opaque color from red, green and blue.
    /// </summary>
    private static OxyColor C(byte r, byte g, byte b) => OxyColor.FromRgb(r, g, b);

    /// <summary>
    /// Alpha comes first, then red, green and blue; a partial alpha lets whatever is drawn beneath
    /// show through.
    /// </summary>
    private static OxyColor Ca(byte a, byte r, byte g, byte b) => OxyColor.FromArgb(a, r, g, b);

    /// <summary>
    /// PlotFace and PlotChrome share one value, so the plot area blends into its frame. ZeroLine,
    /// LegendBackground, TraceCoherence, both RTA traces and both cursor lines are translucent.
    /// </summary>
    public static GalbevelChartThemePalette CreateDark() => new()
    {
        PlotFace = C(0x07, 0x0B, 0x11),
        PlotChrome = C(0x07, 0x0B, 0x11),
        PlotBorder = C(0x26, 0x36, 0x4A),
        LabelBright = C(0xC9, 0xD6, 0xE8),
        LabelMuted = C(0xAA, 0xB8, 0xCC),
        GridMajor = C(0x2A, 0x34, 0x44),
        GridMinor = C(0x18, 0x20, 0x2C),
        TickLine = C(0x78, 0x88, 0xA0),
        ZeroLine = Ca(0xB4, 0xB8, 0xCC, 0xE4),
        LegendBackground = Ca(0xD2, 0x0C, 0x0E, 0x14),

        TraceMeasured = C(0x32, 0xD7, 0x4B),
        TraceTarget = C(0x00, 0xE8, 0xE0),
        TraceSimulated = C(0xFF, 0xB8, 0x4D),
        TracePhase = C(0x32, 0xD7, 0x4B),
        TraceCoherence = Ca(0xE6, 0x6B, 0xA3, 0xFF),
        TraceSumCurrent = C(0xAB, 0xAB, 0xAB),
        TraceSumPredicted = C(0x00, 0xE6, 0x76),
        TraceFullTop = C(0x42, 0xA5, 0xF5),
        TraceSub = C(0xFF, 0x98, 0x00),
        TraceRtaBar = Ca(0xEB, 0x32, 0xD7, 0x4B),
        TraceRtaLine = Ca(0xDC, 0xA8, 0xF0, 0xAE),
        RtaPlotFace = C(0x04, 0x04, 0x04),
        RtaPlotBorder = C(0xD8, 0xD8, 0xD8),
        RtaGrid = C(0x2E, 0x2E, 0x2E),
        RtaLabel = C(0xEE, 0xEE, 0xEE),

        CursorLineVertical = Ca(0xAF, 0x1F, 0xA8, 0xFF),
        CursorLineHorizontal = Ca(0x8C, 0x27, 0xD3, 0xFF),
    };

    /// <summary>
    /// PlotFace and PlotChrome differ here, and LabelBright and LabelMuted are identical, as are
    /// TickLine and ZeroLine. Only LegendBackground, the RTA traces and the cursor lines carry
    /// alpha. TraceMeasured, TracePhase, TraceSumPredicted and TraceSub share one value.
    /// </summary>
    public static GalbevelChartThemePalette CreateLight() => new()
    {
        PlotFace = C(0xFF, 0xFF, 0xFF),
        PlotChrome = C(0xFA, 0xFA, 0xFA),
        PlotBorder = C(0x55, 0x55, 0x55),
        LabelBright = C(0x20, 0x2A, 0x36),
        LabelMuted = C(0x20, 0x2A, 0x36),
        GridMajor = C(0xC9, 0xD1, 0xDC),
        GridMinor = C(0xE6, 0xEA, 0xF0),
        TickLine = C(0x70, 0x70, 0x70),
        ZeroLine = C(0x70, 0x70, 0x70),
        LegendBackground = Ca(0xF0, 0xFA, 0xFA, 0xFA),

        TraceMeasured = C(0x15, 0x80, 0x3D),
        TraceTarget = C(0x0D, 0x94, 0x88),
        TraceSimulated = C(0xD9, 0x77, 0x06),
        TracePhase = C(0x15, 0x80, 0x3D),
        TraceCoherence = C(0x7C, 0x3A, 0xED),
        TraceSumCurrent = C(0xDC, 0x26, 0x26),
        TraceSumPredicted = C(0x15, 0x80, 0x3D),
        TraceFullTop = C(0x00, 0x5B, 0xFF),
        TraceSub = C(0x15, 0x80, 0x3D),
        TraceRtaBar = Ca(0xEB, 0x21, 0x96, 0x53),
        TraceRtaLine = Ca(0xDC, 0x17, 0x8A, 0x2F),
        RtaPlotFace = C(0xFF, 0xFF, 0xFF),
        RtaPlotBorder = C(0x55, 0x55, 0x55),
        RtaGrid = C(0xC9, 0xD1, 0xDC),
        RtaLabel = C(0x20, 0x2A, 0x36),

        CursorLineVertical = Ca(0xBE, 0x44, 0x44, 0x44),
        CursorLineHorizontal = Ca(0x96, 0x55, 0x55, 0x55),
    };
}
