namespace MineLix.Models;

/// <summary>Galbevel Speaker Locked 3-pass measurement session step.</summary>
public enum GalbevelLockedMeasureStep
{
    /// <summary>
    /// Pass1 to Pass3 equal their pass numbers, and Completed (4) follows Pass3.
    /// </summary>
    Idle = 0,
    Pass1 = 1,
    Pass2 = 2,
    Pass3 = 3,
    Completed = 4
}
