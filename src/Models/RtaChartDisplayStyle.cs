namespace MineLix.Models;

/// <summary>User-facing RTA chart style; RtaChartDisplayStyleHelper maps it to an RtaDisplayLineMode.</summary>
public enum RtaChartDisplayStyle
{
    Line,
    Bars,
    BarsAndLine
}
