namespace MineLix.Models;

/// <summary>
/// Quality class of the cable test transfer response, from clean (Good) to Severe (low SNR or
/// ripple beyond the check limits).
/// </summary>
public enum CableResponseQuality
{
    Unknown,
    Good,
    Fair,
    Noisy,
    Warning,
    Unstable,
    Severe
}
