/*
 * Holds a loopback preflight outcome: the mic and reference channel statuses, tone parameters,
 * measured levels, tone detection and stability scores, an overall status and warnings.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Immutable output of a lightweight loopback preflight.
/// </summary>
public sealed class AutoEqSignalPreflightResult
{
    public DateTime CreatedAtUtc { get; init; }

    public AutoEqSignalChannelStatus MicStatus { get; init; }

    public AutoEqSignalChannelStatus RefStatus { get; init; }

    // Full telemetry
    public double ToneFrequencyHz { get; init; } = 1000.0;

    public double ToneDurationSeconds { get; init; } = 5.0;

    public double ToneLevelDbFs { get; init; } = -12.0;

    /// <summary>
    /// Levels default to negative infinity dBFS, the level of silence, so a channel that was never
    /// measured reads as no signal rather than as 0 dBFS.
    /// </summary>
    public double MicRmsDbFs { get; init; } = double.NegativeInfinity;

    public double MicPeakDbFs { get; init; } = double.NegativeInfinity;

    public double RefRmsDbFs { get; init; } = double.NegativeInfinity;

    public double RefPeakDbFs { get; init; } = double.NegativeInfinity;

    public bool MicToneDetected { get; init; }

    public bool RefToneDetected { get; init; }

    public double MicToneStabilityScore { get; init; }

    public double RefToneStabilityScore { get; init; }

    public AutoEqSignalPreflightStatus Status { get; init; }

    /// <summary>
    /// Derived from Status alone, so any status other than Pass yields false.
    /// </summary>
    public bool Pass => Status == AutoEqSignalPreflightStatus.Pass;

    public string FailReason { get; init; }

    public IReadOnlyList<string> WarningMessages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unlike the init-only members, this has a public setter and can be assigned after the result
    /// is built.
    /// </summary>
    public string Fingerprint { get; set; }
}
