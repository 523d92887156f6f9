/*
 * Delay estimate for one generation, which counts as a candidate only with a finite DelayMs (not
 * NaN or infinite) and Trusted or Preview trust.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed record NoiseTfDelayEstimate(
    long GenerationId,
    double DelayMs,
    NoiseTfDelayTrust Trust,
    string Reason,
    double CoherenceMean,
    double Score)
{
    public bool HasFiniteDelay => double.IsFinite(DelayMs);

    public bool IsCandidateEligible =>
        HasFiniteDelay &&
        Trust is NoiseTfDelayTrust.Trusted or NoiseTfDelayTrust.Preview;
}
