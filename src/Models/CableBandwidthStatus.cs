namespace MineLix.Models;

/// <summary>Whether the cable test response keeps its low and high bands.</summary>
public enum CableBandwidthStatus
{
    Unknown,
    Ok,
    Loss
}
