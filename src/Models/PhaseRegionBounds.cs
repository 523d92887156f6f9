namespace MineLix.Models;

public sealed record PhaseRegionBounds(double LowHz, double HighHz)
{
    /// <summary>
    /// Oktávny pomer HighHz/LowHz; nula pri neplatných hraniciach.
    /// </summary>
    public double SpanRatio => LowHz > 0 && HighHz > LowHz ? HighHz / LowHz : 0.0;

    /// <summary>
    /// Rejects bands whose HighHz is under 1.2 times LowHz: 100 to 120 Hz passes, 100 to 115 Hz
    /// fails. The direct checks repeat SpanRatio's own guard.
    /// </summary>
    public bool IsValid => LowHz > 0 && HighHz > LowHz && SpanRatio >= 1.2;
}

/// <summary>
/// Výsledok lokálnej lineárnej regresie unwrapped fázy v priereze audio pásma.
/// </summary>
public sealed record PhaseRegionAnalysisResult
{
    public required PhaseRegionBounds Bounds { get; init; }
    public required double PhaseSlopeDegPerHz { get; init; }
    public required double PhaseSlopeDegPerOctave { get; init; }
    public required double EstimatedDelayCorrectionMs { get; init; }
    public required double AvgCoherence { get; init; }
    public required double AvgMagnitudeDb { get; init; }
    public required PhaseRegionQuality Quality { get; init; }
    public required int PointCount { get; init; }
    public required bool UnwrapJumpSuspected { get; init; }
}
