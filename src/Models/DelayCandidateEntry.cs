namespace MineLix.Models;

/// <summary>Diagnostic metrics for one delay candidate (correlation, peak, decision).</summary>
public sealed record DelayCandidateEntry
{
    public required int Rank { get; init; }
    public required double DelayMs { get; init; }
    public required double Correlation { get; init; }
    public required double PeakAmplitude { get; init; }
    /// <summary>
    /// Decision is free text. Reason is optional and may be null.
    /// </summary>
    public required string Decision { get; init; }
    public string? Reason { get; init; }
}
