/*
 * Sorts discovered audio devices into Wave/WASAPI and ASIO groups and turns them into dropdown
 * items for operator I/O selection. Wave devices are filtered from a discovery snapshot, then
 * numbered either by position or by their index in the engine's endpoint list. ASIO drivers are
 * reduced to a sorted, de-duplicated name list. Guard methods log rows that land in the wrong list
 * without changing them. Resolve methods map a stored device ID back to an item, checking wave
 * items before ASIO driver-index IDs.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

public static class OperatorIoDeviceCatalog
{
    /// <summary>
    /// Both "Wave" and "WASAPI" count as the wave family, compared case-insensitively, so either
    /// label lands in the same dropdown.
    /// </summary>
    public static bool IsWaveApi(string api) =>
        string.Equals(api, "Wave", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(api, "WASAPI", System.StringComparison.OrdinalIgnoreCase);

    public static bool IsAsioApi(string api) =>
        string.Equals(api, "ASIO", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each filter checks both the API family and the direction, so a wrongly directed entry in the
    /// Inputs or Outputs list is dropped.
    /// </summary>
    public static IReadOnlyList<AudioApiDeviceInfo> FilterWaveInputs(AudioDeviceDiscoverySnapshot snapshot) =>
        snapshot.Inputs.Where(d => IsWaveApi(d.Api) && d.Direction == AudioDeviceDirection.Input).ToList();

    public static IReadOnlyList<AudioApiDeviceInfo> FilterWaveOutputs(AudioDeviceDiscoverySnapshot snapshot) =>
        snapshot.Outputs.Where(d => IsWaveApi(d.Api) && d.Direction == AudioDeviceDirection.Output).ToList();

    public static IReadOnlyList<string> ExtractAsioDriverNames(AudioDeviceDiscoverySnapshot snapshot)
    {
        // The case-insensitive set merges a driver that appears under both inputs and outputs, for
        // example "Foo" and "FOO", into one entry that keeps the first spelling seen.
        var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var device in snapshot.Inputs.Concat(snapshot.Outputs))
        {
            if (!IsAsioApi(device.Api) || string.IsNullOrWhiteSpace(device.DriverName))
                continue;
            // Drivers whose status is anything other than OK are left out, so they cannot be
            // offered for selection.
            if (device.Status != AudioDeviceStatus.OK)
                continue;
            names.Add(device.DriverName);
        }

        // Sorting makes the order stable regardless of discovery order.
        return names.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IReadOnlyList<AudioDeviceItem> ToDeviceItems(IReadOnlyList<AudioApiDeviceInfo> devices)
    {
        var list = new List<AudioDeviceItem>(devices.Count);
        for (var i = 0; i < devices.Count; i++)
        {
            var d = devices[i];
            // The item index is the position in the list passed in, not an engine index, so it
            // only lines up with the engine when both lists share the same order.
            list.Add(new AudioDeviceItem(i, d.FriendlyName, d.Id));
        }

        return list;
    }

    /// <summary>
    /// Maps snapshot wave devices to engine <see cref="AudioEndpointDescriptor"/> indices by <see cref="AudioDeviceId"/> only — never positional index.
    /// Devices missing from the engine endpoint list are skipped and logged.
    /// </summary>
    public static IReadOnlyList<AudioDeviceItem> ToDeviceItemsAlignedWithEngine(
        IReadOnlyList<AudioApiDeviceInfo> devices,
        IReadOnlyList<AudioEndpointDescriptor> engineEndpoints)
    {
        // With no engine endpoints to match against, this falls back to positional numbering.
        if (engineEndpoints.Count == 0)
            return ToDeviceItems(devices);

        var engineIndexById = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        for (var e = 0; e < engineEndpoints.Count; e++)
            engineIndexById[engineEndpoints[e].DeviceId] = e;

        var items = new List<AudioDeviceItem>(devices.Count);
        foreach (var d in devices)
        {
            if (!engineIndexById.TryGetValue(d.Id, out var engineIndex))
            {
                DiagnosticLog.OperatorIo(
                    $"engine_index_missing id=\"{d.Id}\" name=\"{d.FriendlyName}\"");
                // A skipped device makes the result shorter than the input, so result positions
                // cannot be used as indexes into the input list.
                continue;
            }

            items.Add(new AudioDeviceItem(engineIndex, d.FriendlyName, d.Id));
        }

        return items;
    }

    /// <summary>True when <paramref name="deviceId"/> is an ASIO endpoint (must not appear in WASAPI/Wave dropdowns).</summary>
    public static bool LooksLikeAsioEndpointId(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        // A prefix match is enough. For example, "asio-in:3" and "ASIO:foo" both count as ASIO
        // IDs.
        return deviceId.StartsWith("asio-in:", System.StringComparison.OrdinalIgnoreCase)
            || deviceId.StartsWith("asio-out:", System.StringComparison.OrdinalIgnoreCase)
            || deviceId.StartsWith("asio:", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Guard diagnostics: wave list must contain only WASAPI/Wave IDs.</summary>
    public static void GuardWaveDeviceItems(IReadOnlyList<AudioDeviceItem> items, string listName)
    {
        foreach (var item in items)
        {
            // This only logs the offending item. The list itself is left unchanged.
            if (!LooksLikeAsioEndpointId(item.DeviceId))
                continue;
            DiagnosticLog.OperatorIo(
                $"invalid_mix blocked reason=asio_in_wasapi_dropdown list={listName} item=\"{item.DisplayName}\"");
        }
    }

    /// <summary>Guard diagnostics: ASIO driver list must not contain WASAPI device rows.</summary>
    public static void GuardAsioDriverNames(IReadOnlyList<string> driverNames)
    {
        foreach (var name in driverNames)
        {
            // Matching is by substring, so any driver name that contains either word anywhere is
            // reported.
            if (!name.Contains("WASAPI", System.StringComparison.OrdinalIgnoreCase) &&
                !name.Contains("Wave", System.StringComparison.OrdinalIgnoreCase))
                continue;
            DiagnosticLog.OperatorIo(
                $"invalid_mix blocked reason=wasapi_in_asio_dropdown item=\"{name}\"");
        }
    }

    /// <summary>
    /// An empty list returns true.
    /// </summary>
    public static bool ContainsOnlyWaveItems(IReadOnlyList<AudioDeviceItem> items) =>
        items.All(i => !LooksLikeAsioEndpointId(i.DeviceId));

    /// <summary>Queries ASIO channel count / formats for the named driver.</summary>
    public static AsioChannelQueryResult? ProbeAsioChannels(string? driverName, AsioChannelQueryHelper? query = null)
    {
        if (string.IsNullOrWhiteSpace(driverName))
            return null;
        // A caller-supplied helper is used but not disposed, so the caller keeps ownership of it.
        // Only the helper created below is disposed, by the using declaration.
        if (query != null)
            return query.ProbeDriver(driverName);
        using var helper = new AsioChannelQueryHelper();
        return helper.ProbeDriver(driverName);
    }

    /// <summary>Resolves an ASIO driver-index endpoint ID to an item when its driver is in <paramref name="driverNames"/>.</summary>
    public static bool TryResolveAsioEndpointItem(
        string? deviceId,
        IReadOnlyList<string> driverNames,
        out AudioDeviceItem? item)
    {
        item = null;
        if (!AsioEndpointIds.TryParseDriverIndex(deviceId, out var driverIndex))
            return false;

        // The parsed index refers to the full installed-driver list, so it is bounds-checked
        // against that list before lookup.
        var allDriverNames = AsioDriverAvailabilityCatalog.GetInstalledDriverNames();
        if (driverIndex < 0 || driverIndex >= allDriverNames.Length)
            return false;

        var name = allDriverNames[driverIndex];
        // The driver must also appear in the caller's allowed list, such as the OK-status names
        // from ExtractAsioDriverNames. Otherwise the ID does not resolve.
        if (!driverNames.Any(d => string.Equals(d, name, System.StringComparison.OrdinalIgnoreCase)))
            return false;

        // The item keeps the driver index as its index and the original ID as its DeviceId, so the
        // ID round-trips unchanged.
        item = new AudioDeviceItem(driverIndex, name, deviceId!);
        return true;
    }

    public static AudioDeviceItem? ResolveEndpointItem(string? deviceId, IEnumerable<AudioDeviceItem> waveItems, IReadOnlyList<string> asioDriverNames)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return null;

        // The wave lookup uses ordinal, case-sensitive equality and is tried before the ASIO
        // parse.
        var wave = waveItems.FirstOrDefault(x => x.DeviceId == deviceId);
        if (wave != null)
            return wave;

        return TryResolveAsioEndpointItem(deviceId, asioDriverNames, out var asio) ? asio : null;
    }

    /// <summary>
    /// Requires a non-blank selection that matches a listed driver case-insensitively.
    /// </summary>
    public static bool HasValidAsioDriverSelection(IReadOnlyList<string> driverNames, string? selectedDriverName) =>
        !string.IsNullOrWhiteSpace(selectedDriverName) &&
        driverNames.Any(d => string.Equals(d, selectedDriverName, System.StringComparison.OrdinalIgnoreCase));
}
