/*
 * Immutable record of quality metrics and pass/fail flags for a chosen phase region. Every member
 * is required, so whoever creates it must set all of them.
 */
namespace MineLix.Models;

/// <summary>Quality metrics for the selected phase region (ROI solver / workflow sheet).</summary>
public sealed record RegionTrustScore
{
    public required double AvgCoherence { get; init; }
    public required double MinCoherence { get; init; }
    public required double PhaseScatterDeg { get; init; }
    public required double SlopeFitResidualDeg { get; init; }
    public required bool RefLevelOk { get; init; }
    public required bool MicLevelOk { get; init; }
    public required bool NoClip { get; init; }
    public required bool NoGateSuspected { get; init; }
    public required bool EnoughPoints { get; init; }
    public required bool UnwrapJumpSuspected { get; init; }
    /// <summary>
    /// The record does not work this verdict out from the other flags; whoever creates it supplies
    /// it.
    /// </summary>
    public required bool IsRegionTrusted { get; init; }
    public required IReadOnlyList<string> BlockReasons { get; init; }
}
