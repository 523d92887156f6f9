namespace MineLix.Models;

/// <summary>Trust grade of a selected phase region, best first.</summary>
public enum PhaseRegionQuality
{
    Excellent,
    Good,
    Warning,
    Untrusted
}
