namespace MineLix.Models;

/// <summary>How the RTA trace is drawn: an interpolated line, the band values as points, or both.</summary>
public enum RtaDisplayLineMode
{
    SmoothLine,
    BandedPoints,
    SmoothLineWithPoints
}
