/*
 * Immutable result of a transfer-function delay search: the chosen delay in samples and
 * milliseconds, the direct and strongest peak positions, a trust warning with reasons, band
 * coherence and ranked candidates.
 */
using System.Collections.Generic;

namespace MineLix.Models;

public sealed class AcousticTfDelayResult
{
    public int ChosenDelaySamples { get; init; }
    public double ChosenDelayMs { get; init; }
    public double DirectPeakDelayMs { get; init; }
    public double StrongestPeakDelayMs { get; init; }
    public bool DelayTrustWarning { get; init; }
    public string DelayMethodReason { get; init; } = string.Empty;
    public string DelayTrustReason { get; init; } = string.Empty;
    public double BandCoherenceMean { get; init; }
    public double ChosenPeakCorrelation { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<DelayCandidateEntry> TopCandidates { get; init; } = System.Array.Empty<DelayCandidateEntry>();
}
