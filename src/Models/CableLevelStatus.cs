namespace MineLix.Models;

/// <summary>Captured cable test level against the played sweep level.</summary>
public enum CableLevelStatus
{
    Ok,
    Weak,
    Hot
}
