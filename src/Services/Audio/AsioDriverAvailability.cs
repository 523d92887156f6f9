using MineLix.Models.Audio;

namespace MineLix.Services.Audio;

/// <summary>
/// Outcome of probing an ASIO driver for Combined Input use (channel counts and openability).
/// </summary>
public sealed record AsioDriverAvailability(
    string DriverName,
    bool CanOpen,
    AudioDeviceStatus Status,
    int InputCount,
    int OutputCount,
    string? Reason)
{
    /// <summary>True when the driver is safe to show and select in configuration.</summary>
    public bool IsOk => Status == AudioDeviceStatus.OK && CanOpen;
}
