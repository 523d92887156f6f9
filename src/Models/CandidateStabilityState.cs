/*
 * Mutable holder for the noise test's candidate delay median, jitter and valid ratio, the held
 * delay, the displayed trust level and the trust streak counters. Reset clears them all back to
 * NaN, zero, empty or false, with display trust set to Untrusted.
 */
namespace MineLix.Models;

/// <summary>Runtime-only candidate stability state for noise Cable Test. Not persisted.</summary>
public sealed class CandidateStabilityState
{
    /// <summary>
    /// NaN marks a median not yet computed. The jitter and held delay use the same convention.
    /// </summary>
    public double CandidateMedianMs { get; set; } = double.NaN;

    public double CandidateJitterMs { get; set; } = double.NaN;

    public double ValidCandidateRatio { get; set; }

    public double HeldDelayMs { get; set; } = double.NaN;

    public NoiseTfDelayTrust DisplayTrust { get; set; }

    public string StatusLine { get; set; } = "";

    public bool IsHoldingWeakFrames { get; set; }

    public long HeldSinceUtcTicks { get; set; }

    public int TrustedUpStreak { get; set; }

    public int TrustedDownStreak { get; set; }

    public void Reset()
    {
        CandidateMedianMs = double.NaN;
        CandidateJitterMs = double.NaN;
        ValidCandidateRatio = 0;
        HeldDelayMs = double.NaN;
        DisplayTrust = NoiseTfDelayTrust.Untrusted;
        StatusLine = "";
        IsHoldingWeakFrames = false;
        HeldSinceUtcTicks = 0;
        TrustedUpStreak = 0;
        TrustedDownStreak = 0;
    }
}
