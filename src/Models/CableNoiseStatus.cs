namespace MineLix.Models;

/// <summary>Noise verdict of the cable test response (SNR and ripple).</summary>
public enum CableNoiseStatus
{
    Unknown,
    Good,
    Noisy
}
