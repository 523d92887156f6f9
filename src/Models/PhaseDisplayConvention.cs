namespace MineLix.Models;

/// <summary>Phase sign and wrap convention of the transfer function display.</summary>
public enum PhaseDisplayConvention
{
    SmaartCompatible,
    ArcWrapped
}
