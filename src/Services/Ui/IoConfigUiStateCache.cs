/*
 * Keeps the I/O settings a user entered so they can be written back onto newly built device and
 * channel objects. Capture methods copy the in-use, selected, role and friendly-name values into
 * two case-insensitive dictionaries. Device keys are built from direction and device id, and
 * channel keys also add the channel index. Apply methods look up the same keys and overwrite the
 * objects, leaving them unchanged when nothing was captured. The selected input and output device
 * ids are tracked alongside, and Clear resets the dictionaries and both ids together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models.Audio;

namespace MineLix.Services.Ui;

/// <summary>Runtime-only cache for user-entered/selected I/O configuration fields.</summary>
public sealed class IoConfigUiStateCache
{
    private readonly record struct DeviceSnapshot(bool IsInUse, bool IsSelected);
    private readonly record struct ChannelSnapshot(
        bool IsChannelInUse,
        IoInputChannelRole InputRole,
        IoOutputChannelRole OutputRole,
        string FriendlyName);

    /// <summary>
    /// The case-insensitive comparer makes "Input:ABC" and "Input:abc" the same entry, so the
    /// device id casing does not matter.
    /// </summary>
    private readonly Dictionary<string, DeviceSnapshot> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ChannelSnapshot> _channels = new(StringComparer.OrdinalIgnoreCase);

    public string? SelectedInputDeviceId { get; set; }
    public string? SelectedOutputDeviceId { get; set; }

    /// <summary>
    /// Uses the enum name plus the id: Input and "abc" give "Input:abc", so an input and an output
    /// device that share an id stay separate.
    /// </summary>
    public static string BuildDeviceKey(AudioDeviceDirection direction, string deviceId) =>
        $"{direction}:{deviceId}";

    public static string BuildChannelKey(AudioDeviceDirection direction, string deviceId, int channelIndex) =>
        $"{direction}:{deviceId}:{channelIndex}";

    public void CaptureDevice(AudioApiDeviceInfo device)
    {
        var key = BuildDeviceKey(device.Direction, device.Id);
        _devices[key] = new DeviceSnapshot(device.IsInUse, device.IsSelected);
        // Only an in-use device moves the selection; capturing a device that is not in use leaves
        // any selected id as it was.
        if (device.IsInUse)
        {
            if (device.Direction == AudioDeviceDirection.Input)
                SelectedInputDeviceId = device.Id;
            else
                SelectedOutputDeviceId = device.Id;
        }
    }

    public void ApplyDevice(AudioApiDeviceInfo device)
    {
        var key = BuildDeviceKey(device.Direction, device.Id);
        // When nothing was captured for this key, the device keeps its current values.
        if (!_devices.TryGetValue(key, out var s)) return;
        device.IsInUse = s.IsInUse;
        device.IsSelected = s.IsSelected;
    }

    public void SetDeviceInUse(AudioApiDeviceInfo device, bool isInUse)
    {
        var key = BuildDeviceKey(device.Direction, device.Id);
        // The stored IsSelected is taken from the device as it is now; only the in-use flag comes
        // from the argument.
        _devices[key] = new DeviceSnapshot(isInUse, device.IsSelected);
        if (isInUse)
        {
            if (device.Direction == AudioDeviceDirection.Input)
                SelectedInputDeviceId = device.Id;
            else
                SelectedOutputDeviceId = device.Id;
            return;
        }

        // Turning a device off clears the selected id only when the id belongs to that device,
        // compared case-insensitively like the dictionary keys.
        if (device.Direction == AudioDeviceDirection.Input &&
            string.Equals(SelectedInputDeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
            SelectedInputDeviceId = null;
        else if (device.Direction == AudioDeviceDirection.Output &&
                 string.Equals(SelectedOutputDeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
            SelectedOutputDeviceId = null;
    }

    public void CaptureChannel(string deviceId, AudioChannelInfo channel)
    {
        var key = BuildChannelKey(channel.Direction, deviceId, channel.ChannelIndex);
        _channels[key] = new ChannelSnapshot(
            channel.IsChannelInUse,
            channel.InputRole,
            channel.OutputRole,
            channel.FriendlyName);
    }

    public void CaptureChannels(string deviceId, IEnumerable<AudioChannelInfo> channels)
    {
        foreach (var ch in channels)
            CaptureChannel(deviceId, ch);
    }

    public void ApplyChannel(string deviceId, AudioChannelInfo channel)
    {
        var key = BuildChannelKey(channel.Direction, deviceId, channel.ChannelIndex);
        if (!_channels.TryGetValue(key, out var s)) return;
        channel.IsChannelInUse = s.IsChannelInUse;
        channel.FriendlyName = s.FriendlyName;
        channel.InputRole = s.InputRole;
        channel.OutputRole = s.OutputRole;
    }

    public void ApplyChannels(string deviceId, IEnumerable<AudioChannelInfo> channels)
    {
        foreach (var ch in channels)
            ApplyChannel(deviceId, ch);
    }

    public int DeviceCount => _devices.Count;
    public int ChannelCount => _channels.Count;
    public bool HasDeviceChannelState(AudioDeviceDirection direction, string deviceId)
    {
        // The trailing colon prevents a false match on a longer id: for Input and "abc",
        // "Input:abc:0" matches but "Input:abcd:0" does not. Every channel key is scanned, so the
        // cost grows with ChannelCount.
        return _channels.Keys.Any(key =>
            key.StartsWith($"{direction}:{deviceId}:", StringComparison.OrdinalIgnoreCase));
    }

    public void Clear()
    {
        _devices.Clear();
        _channels.Clear();
        SelectedInputDeviceId = null;
        SelectedOutputDeviceId = null;
    }
}
