/*
 * Offers older entry points for auto-fitting the displayed RTA level, each forwarding to
 * LiveRtaDisplayBandLevelPolicy for the band median and for offset clamping.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Startup / manual auto-fit of the displayed RTA level toward the target band median.
/// </summary>
public static class StartupRtaDisplayAutoFitHelper
{
    public const double TargetMedianDb = -24.0;
    public const double BandMinHz = 200.0;
    public const double BandMaxHz = 4000.0;

    /// <summary>
    /// Returns only the median and discards the policy's second output.
    /// </summary>
    [Obsolete("Use LiveRtaDisplayBandLevelPolicy.TryComputeAutoFitMedianDb")]
    public static bool TryComputeBandMedianDb(
        IReadOnlyList<double> displayedDb,
        IReadOnlyList<double> freqHz,
        out double medianDb) =>
        LiveRtaDisplayBandLevelPolicy.TryComputeAutoFitMedianDb(
            displayedDb,
            freqHz,
            out medianDb,
            out _);

    [Obsolete("Use LiveRtaAutoFitViewHelper.TryComputeViewOffsetUpdate")]
    public static bool TryComputeAutoFitOffsetDb(
        IReadOnlyList<double> displayedDb,
        IReadOnlyList<double> freqHz,
        out double autoFitOffsetDb)
    {
        // The offset is zeroed first, so callers see 0 whenever the median cannot be computed.
        autoFitOffsetDb = 0;
        if (!LiveRtaDisplayBandLevelPolicy.TryComputeAutoFitMedianDb(
            displayedDb,
            freqHz,
            out var medianDb,
            out _))
        {
            return false;
        }

        // The raw offset moves the band median onto TargetMedianDb, so a median of -30 dB gives +6
        // dB before clamping. A non-finite clamped result returns false.
        autoFitOffsetDb = LiveRtaDisplayBandLevelPolicy.ClampAutoFitOffset(
            TargetMedianDb - medianDb);
        return LiveRtaDisplayBandLevelPolicy.IsFiniteDb(autoFitOffsetDb);
    }
}
