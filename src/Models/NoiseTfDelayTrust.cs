namespace MineLix.Models;

/// <summary>How far a Noise TF delay estimate can be relied on (estimator and stability tracker).</summary>
public enum NoiseTfDelayTrust
{
    Untrusted,
    Preview,
    Trusted
}
