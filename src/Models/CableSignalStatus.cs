namespace MineLix.Models;

/// <summary>Whether the cable test sweep reached the input at all.</summary>
public enum CableSignalStatus
{
    Unknown,
    Ok,
    NoSignal
}
