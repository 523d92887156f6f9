namespace MineLix.Models;

/// <summary>Who inserted the operator delay.</summary>
public enum DelayInsertSource
{
    None,
    /// <summary>A technician forced the delay in for Lab use below the trust threshold.</summary>
    TechnicianForceLab
}
