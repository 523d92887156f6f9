namespace MineLix.Models;

/// <summary>How the auto FIR phase chart shows phase: absolute or relative to the region.</summary>
public enum AutoFirPhaseChartViewMode
{
    RelativeRegion,
    Absolute
}
