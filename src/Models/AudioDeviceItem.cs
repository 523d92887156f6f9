/*
 * Immutable audio device entry: list index, display name and device id.
 */
namespace MineLix.Models;

public sealed record AudioDeviceItem(int Index, string DisplayName, string DeviceId);
