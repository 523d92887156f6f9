namespace MineLix.Models;

/// <summary>Operator live RTA presentation: band bars or a line.</summary>
public enum LiveRtaSpectrumViewKind
{
    Bar,
    Line
}
