namespace MineLix.Models;

/// <summary>State of one multi SPL monitor as shown on its card.</summary>
public enum SplMonitorSignalState
{
    Stopped,
    NoInput,
    NoSignal,
    Active,
    Clip
}
