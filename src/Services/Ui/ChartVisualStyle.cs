/*
 * Holds the colors, line thicknesses, opacity, export DPI and marker type used for chart traces,
 * built from a theme palette. FromPalette copies the palette colors and fixes the numeric
 * settings, while Current builds a fresh instance from the theme manager's palette on each read.
 * Helpers convert between OxyColor and packed 32-bit ARGB values, treating a zero alpha as fully
 * opaque in both directions.
 */
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Services.Ui;

/// <summary>
/// Single source of truth for chart traces and export styling (Live + snapshots must match).
/// </summary>
public sealed class ChartVisualStyle
{
    public OxyColor PhaseColor { get; init; }
    public OxyColor MagnitudeColor { get; init; }
    public OxyColor SecondaryTraceColor { get; init; }
    public OxyColor BackgroundColor { get; init; }
    public OxyColor PlotChromeColor { get; init; }
    public OxyColor GridMajorColor { get; init; }
    public OxyColor GridMinorColor { get; init; }
    public OxyColor AxisTextColor { get; init; }
    public OxyColor PlotBorderColor { get; init; }
    public OxyColor TickLineColor { get; init; }
    public double MagnitudeLineThickness { get; init; }
    public double PhaseLineThickness { get; init; }
    public double SnapshotLineThickness { get; init; }
    public double SnapshotPhaseLineThickness { get; init; }
    public byte TraceOpacity { get; init; }
    public double SnapshotExportDpi { get; init; }
    public MarkerType MarkerStyle { get; init; }

    /// <summary>
    /// Only the colors come from the palette; the thicknesses, opacity 255, 192 DPI and no markers
    /// are the same for every theme.
    /// </summary>
    public static ChartVisualStyle FromPalette(GalbevelChartThemePalette palette) => new()
    {
        PhaseColor = palette.TracePhase,
        MagnitudeColor = palette.TraceMeasured,
        SecondaryTraceColor = palette.TraceTarget,
        BackgroundColor = palette.PlotFace,
        PlotChromeColor = palette.PlotChrome,
        GridMajorColor = palette.GridMajor,
        GridMinorColor = palette.GridMinor,
        AxisTextColor = palette.LabelMuted,
        PlotBorderColor = palette.PlotBorder,
        TickLineColor = palette.TickLine,
        MagnitudeLineThickness = 2.25d,
        PhaseLineThickness = 2.6,
        SnapshotLineThickness = 2.45,
        SnapshotPhaseLineThickness = 2.8000000000000003,
        TraceOpacity = 255,
        SnapshotExportDpi = 192d,
        MarkerStyle = MarkerType.None
    };

    public static ChartVisualStyle Current => FromPalette(GalbevelThemeManager.ChartPalette);

    public uint MagnitudeColorArgb => ToArgb(MagnitudeColor);

    public uint PhaseColorArgb => ToArgb(PhaseColor);

    /// <summary>
    /// Keeps RGB and replaces alpha with TraceOpacity, which FromPalette sets to 255.
    /// </summary>
    public OxyColor WithFullOpacity(OxyColor color) =>
        OxyColor.FromArgb(TraceOpacity, color.R, color.G, color.B);

    public static uint ToArgb(OxyColor color)
    {
        // A zero alpha packs as 255, so a transparent color round-trips as opaque: A=0, R=255,
        // G=0, B=0 gives 0xFFFF0000.
        var a = color.A == 0 ? (byte)255 : color.A;
        return (uint)((a << 24) | (color.R << 16) | (color.G << 8) | color.B);
    }

    public static OxyColor FromArgb(uint argb)
    {
        var a = (byte)((argb >> 24) & 0xFF);
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        // Mirrors ToArgb: a packed alpha byte of 0 comes back as 255.
        if (a == 0)
            a = 255;

        return OxyColor.FromArgb(a, r, g, b);
    }
}
