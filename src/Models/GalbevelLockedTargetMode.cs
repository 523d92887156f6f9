namespace MineLix.Models;

/// <summary>Target curve mode for Galbevel Speaker Locked solver.</summary>
public enum GalbevelLockedTargetMode
{
    /// <summary>
    /// The first member is zero, so an unset target mode selects it, not CustomCurve.
    /// </summary>
    GalbevelReference = 0,
    CustomCurve = 1
}
