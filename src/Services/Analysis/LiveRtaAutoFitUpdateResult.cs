/*
 * Carries one auto-fit step's outcome from the view helper to the diagnostics logger. Skipped
 * results set SkipReason, and updated results fill the median and offset fields.
 */
namespace MineLix.Services.Analysis;

public sealed record LiveRtaAutoFitUpdateResult
{
    public bool Updated { get; init; }
    public bool Skipped { get; init; }
    public string SkipReason { get; init; } = string.Empty;
    public int ValidBandCount { get; init; }
    public double MedianDb { get; init; }
    /// <summary>
    /// Offset before clamping, so logs can show how far the median pulled.
    /// </summary>
    public double RawDesiredOffsetDb { get; init; }
    public double DesiredOffsetDb { get; init; }
    public double AppliedOffsetDb { get; init; }
    public double PreviousOffsetDb { get; init; }
    /// <summary>
    /// True when the raw offset (or an out-of-range previous offset) exceeded MaxOffsetDb in
    /// magnitude.
    /// </summary>
    public bool WarnLargeOffset { get; init; }
}
