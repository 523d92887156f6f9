namespace MineLix.Models;

/// <summary>
/// State of the Check I/O gate. NotChecked is zero, so a fresh or reset gate reads as not checked;
/// only Pass unlocks a sweep.
/// </summary>
public enum BetaIoCheckState
{
    NotChecked = 0,
    Checking,
    Pass,
    Warning,
    Fail,
    Error
}
