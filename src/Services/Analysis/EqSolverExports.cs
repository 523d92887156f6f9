/*
 * Holds the settings and output types for an EQ solving step. EqSolverOptions carries init-only
 * limits, so they are fixed once the object is built. Its defaults are 8 bands, +3 dB boost, −4 dB
 * cut, Q 0.5–4 and 48 kHz. EqSolverResult pairs the chosen bands with a per-frequency residual
 * error in dB.
 */
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed class EqSolverOptions
{
    public int MaxBands { get; init; } = 8;

    public int AbsoluteMaxBands { get; init; } = 10;

    /// <summary>
    /// Unlike its neighbours, this has no initializer, so it defaults to 0.
    /// </summary>
    public double OctaveSmoothingWidth { get; init; }

    public double MaxBoostDb { get; init; } = 3.0;

    /// <summary>
    /// The cut limit is stored as a negative dB value, matching the sign of a cut gain.
    /// </summary>
    public double MaxCutDb { get; init; } = -4.0;

    public bool PreferCutPeaks { get; init; } = true;

    public double SampleRate { get; init; } = 48000.0;

    public double MinQ { get; init; } = 0.5;

    public double MaxQ { get; init; } = 4.0;

    public double MaxQWideCap { get; init; } = 4.0;

    public double MaxQNarrowPeakCap { get; init; } = 6.0;

    public double NarrowPeakErrorDb { get; init; } = 5.5;

    public double NarrowPeakBandwidthOctaves { get; init; } = 0.26;

    public double MinPeakDb { get; init; } = 1.2;

    public double GainApplication { get; init; } = 0.78;

    public double SuppressNeighborHalfOctaves { get; init; } = 0.17;

    public double MergeIfWithinOctaves { get; init; } = 1 / 6.0;

    public bool HasMicCalibration { get; init; } = true;

    public double HfTrustStartHz { get; init; } = 5200.0;

    public double HfTrustFullHz { get; init; } = 16000.0;

    public double HfTrustWithMicCal { get; init; } = 0.8;

    public double HfTrustWithoutMicCal { get; init; } = 0.35;

    public double HfBoostMaxDb { get; init; } = 3.0;

    public double HfPresenceRegionHz { get; init; } = 4000.0;

    public double HfPresenceBoostCapDb { get; init; } = 2.5;

    public int MaxHfBoostBands { get; init; } = 2;
}

public sealed class EqSolverResult
{
    /// <summary>
    /// Both members are required, so an initializer that omits either one does not compile.
    /// </summary>
    public required IReadOnlyList<EqPeqBand> Bands { get; init; }

    public required double[] ResidualErrorDb { get; init; }
}
