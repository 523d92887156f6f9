namespace MineLix.Models;

/// <summary>Outcome of the last Noise TF Fine delay run.</summary>
public enum NoiseTfFineRunStatus
{
    NotRun,
    Applied,
    Converged,
    Rejected,
    Unavailable
}
