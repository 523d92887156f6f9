namespace MineLix.Models;

/// <summary>
/// State of one cable test channel (OUT or IN) for the meters and the verdict. Silence is the
/// state before anything was measured.
/// </summary>
public enum CableTestSignalChannelStatus
{
    Silence,
    Testing,
    Good,
    Low,
    Noisy,
    Clipping,
    Missing
}
