/*
 * Summarizes how far a speaker pair or two channels differ, as a severity, a median difference, a
 * maximum broadband difference and low, mid and high band differences in dB, plus a required
 * message.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// Immutable speaker-pair / channel mismatch report.
/// </summary>
public sealed class AutoEqSpeakerPairMismatchReport
{
    public AutoEqSpeakerMismatchSeverity Severity { get; init; }

    public double MedianDifferenceDb { get; init; }

    public double MaxBroadbandDifferenceDb { get; init; }

    public double LowBandDifferenceDb { get; init; }

    public double MidBandDifferenceDb { get; init; }

    public double HighBandDifferenceDb { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// Factory for the no-mismatch case, with severity None, an empty message and every difference
    /// left at 0.
    /// </summary>
    public static AutoEqSpeakerPairMismatchReport None() => new()
    {
        Severity = AutoEqSpeakerMismatchSeverity.None,
        Message = string.Empty
    };
}
