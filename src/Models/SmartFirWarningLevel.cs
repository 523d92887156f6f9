namespace MineLix.Models;

/// <summary>Warning level of a Smart FIR recommendation.</summary>
public enum SmartFirWarningLevel
{
    Info,
    Success,
    Caution,
    Warning
}
