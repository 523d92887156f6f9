namespace MineLix.Services.Audio;

/// <summary>
/// Decides how strongly to warn when a measurement waits on the live monitor to release the
/// device.
/// </summary>
public static class VolumeStaleAudioPolicy
{
    /// <summary>Text of the status set when the monitor pause for a measurement begins.</summary>
    public const string MonitorPausePendingMarker = "tạm dừng live monitor";

    /// <summary>
    /// True when the status still shows the pause that began the handoff (or nothing at all): the
    /// stop has not finished and the device is still being read.
    /// </summary>
    public static bool ShouldWarnSlowIoHandoff(string? currentStatus) =>
        string.IsNullOrWhiteSpace(currentStatus)
        || currentStatus.Contains(MonitorPausePendingMarker, StringComparison.OrdinalIgnoreCase);
}
