/*
 * Turns raw device-list state into validity booleans. WASAPI selections need a non-empty list and
 * a selection still in it, and ASIO checks defer to OperatorIoDeviceCatalog.
 */
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

public static class MeasurementPreflightIoSelectionHelper
{
    public static bool IsWasapiMicSelectionValid(int micDeviceListCount, bool micSelectionInList) =>
        micDeviceListCount > 0 && micSelectionInList;

    public static bool IsWasapiOutputSelectionValid(int outputDeviceListCount, bool outputSelectionInList) =>
        outputDeviceListCount > 0 && outputSelectionInList;

    public static bool IsAsioDriverSelectionValid(
        IReadOnlyList<string> driverNames,
        string? selectedDriverName) =>
        OperatorIoDeviceCatalog.HasValidAsioDriverSelection(driverNames, selectedDriverName);

    /// <summary>
    /// Both the input and the output id must resolve against the driver names. The resolved items
    /// are discarded.
    /// </summary>
    public static bool IsAsioDuplexEndpointsResolved(
        IReadOnlyList<string> driverNames,
        string? inputDeviceId,
        string? outputDeviceId) =>
        OperatorIoDeviceCatalog.TryResolveAsioEndpointItem(inputDeviceId, driverNames, out _) &&
        OperatorIoDeviceCatalog.TryResolveAsioEndpointItem(outputDeviceId, driverNames, out _);
}
