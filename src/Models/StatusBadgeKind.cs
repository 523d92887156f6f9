namespace MineLix.Models;

/// <summary>Colour class of a <see cref="StatusBadgeItem"/>.</summary>
public enum StatusBadgeKind
{
    Neutral,
    Ok,
    Warning,
    Error
}
