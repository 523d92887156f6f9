/*
 * Translates between the three user-facing RTA chart styles and the lower-level RtaDisplayLineMode
 * values, and gives each style its UI label. ToLineMode and FromLineMode are inverses for Bars and
 * BarsAndLine. Line and any unlisted value fall to the default arms, so every line mode other than
 * BandedPoints or SmoothLineWithPoints reads back as Line. Operator and technician lists share the
 * same three styles in the same order.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// User-facing RTA chart presentation styles (line / bars / combined).
/// Maps to lower-level <see cref="RtaDisplayLineMode"/>.
/// </summary>
public static class RtaChartDisplayStyleHelper
{
    public const string LineUiLabel = "RTA Line";
    public const string BarsUiLabel = "RTA Bars";
    public const string BarsAndLineUiLabel = "RTA Bars + Line";

    public static string ToUiLabel(RtaChartDisplayStyle style)
    {
        return style switch
        {
            RtaChartDisplayStyle.Bars => BarsUiLabel,
            RtaChartDisplayStyle.BarsAndLine => BarsAndLineUiLabel,
            _ => LineUiLabel
        };
    }

    /// <summary>
    /// Bars map to banded points, and bars plus line maps to a smooth line drawn with points.
    /// </summary>
    public static RtaDisplayLineMode ToLineMode(RtaChartDisplayStyle style)
    {
        return style switch
        {
            RtaChartDisplayStyle.Bars => RtaDisplayLineMode.BandedPoints,
            RtaChartDisplayStyle.BarsAndLine => RtaDisplayLineMode.SmoothLineWithPoints,
            _ => RtaDisplayLineMode.SmoothLine
        };
    }

    /// <summary>
    /// This reverses ToLineMode, so a mode round-trips to the same style it came from, with
    /// SmoothLine and any other mode collapsing to Line.
    /// </summary>
    public static RtaChartDisplayStyle FromLineMode(RtaDisplayLineMode mode)
    {
        return mode switch
        {
            RtaDisplayLineMode.BandedPoints => RtaChartDisplayStyle.Bars,
            RtaDisplayLineMode.SmoothLineWithPoints => RtaChartDisplayStyle.BarsAndLine,
            _ => RtaChartDisplayStyle.Line
        };
    }

    /// <summary>Curated operator-facing styles (one default, bars, bars+line).</summary>
    public static IReadOnlyList<RtaChartDisplayStyle> BuildOperatorStyles() =>
    [
        RtaChartDisplayStyle.Line,
        RtaChartDisplayStyle.Bars,
        RtaChartDisplayStyle.BarsAndLine
    ];

    /// <summary>Same ordering as operator presets — technician uses the same three presentations.</summary>
    public static IReadOnlyList<RtaChartDisplayStyle> BuildTechnicianStyles() => BuildOperatorStyles();
}
