namespace MineLix.Models;

/// <summary>Galbevel AutoEQ user intent.</summary>
public enum GalbevelAutoEqProfile
{
    /// <summary>
    /// Values are explicit, so the integer form of each profile stays fixed if members are
    /// reordered.
    /// </summary>
    Reference = 0,
    Music = 1,
    Vocal = 2
}
