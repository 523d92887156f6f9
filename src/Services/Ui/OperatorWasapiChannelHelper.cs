/*
 * Resolves channel counts, looks up wave-API devices and builds channel labels for WASAPI input
 * and output selection. A missing or unknown channel count falls back to two, and
 * ClampChannelIndex keeps a chosen channel inside the resolved count.
 */
using MineLix.Models.Audio;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

public static class OperatorWasapiChannelHelper
{
    public const int FallbackChannelCount = 2;

    public static int ResolveChannelCount(AudioApiDeviceInfo? device, string listName)
    {
        if (device is null)
            return FallbackChannelCount;
        // A null device falls back silently, while a device reporting zero or fewer channels is
        // logged with its name and list before the same fallback.
        if (device.ChannelCount > 0)
            return device.ChannelCount;

        DiagnosticLog.OperatorIo(
            $"warning=channel_count_unknown device=\"{device.FriendlyName}\" list={listName} fallback={FallbackChannelCount}");
        return FallbackChannelCount;
    }

    public static AudioApiDeviceInfo? FindWaveDevice(
        AudioDeviceDiscoverySnapshot? snapshot,
        string? deviceId,
        AudioDeviceDirection direction)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(deviceId))
            return null;
        var list = direction == AudioDeviceDirection.Input ? snapshot.Inputs : snapshot.Outputs;
        // Ids match case-insensitively and only among wave-API devices in the list for the given
        // direction; the first match is returned, or null when none matches.
        return list.FirstOrDefault(d =>
            OperatorIoDeviceCatalog.IsWaveApi(d.Api) &&
            string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<string> BuildMicLabels(int channelCount) =>
        IoChannelLabelHelper.BuildWasapiInputLabels(channelCount, stereoCapable: channelCount >= 2);

    public static IReadOnlyList<string> BuildOutputLabels(int channelCount) =>
        IoChannelLabelHelper.BuildWasapiOutputLabels(channelCount);

    /// <summary>
    /// For example, index 5 with 2 channels gives 1, a negative index gives 0, and a count of 0 or
    /// less always gives 0.
    /// </summary>
    public static int ClampChannelIndex(int index, int channelCount) =>
        Math.Clamp(index, 0, Math.Max(0, channelCount - 1));
}
