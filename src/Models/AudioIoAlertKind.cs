namespace MineLix.Models;

/// <summary>Kind of the audio I/O alert overlay currently shown.</summary>
public enum AudioIoAlertKind
{
    None = 0,
    Disconnected,
    Reconnected
}
