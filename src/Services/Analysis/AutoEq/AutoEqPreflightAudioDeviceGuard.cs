using System.Runtime.InteropServices;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Pure readiness checks before a preflight tone (or another short test) opens the audio devices.
/// </summary>
public static class AutoEqPreflightAudioDeviceGuard
{
    public const string AsioDeviceMissingMessage = "Audio device not connected. Open Settings and select ASIO device.";
    public const string RouteMissingMessage = "Select mic input and output device first.";
    public const string OutputInactiveMessage = "Output device not available — check that it is connected and enabled.";

    /// <summary>
    /// ASIO needs a selected driver that is in the available list (case-insensitive). Every setup
    /// needs a mic and an output chosen, and an active output endpoint.
    /// </summary>
    public static AutoEqPreflightAudioDeviceGuardResult CheckReady(AutoEqPreflightAudioDeviceSettings settings)
    {
        var drivers = settings.AvailableAsioDrivers ?? Array.Empty<string>();
        if (settings.IsAsioSetup
            && (string.IsNullOrWhiteSpace(settings.SelectedAsioDriverName)
                || !drivers.Any(d => string.Equals(d, settings.SelectedAsioDriverName, StringComparison.OrdinalIgnoreCase))))
        {
            return Fail(settings, AutoEqPreflightAudioFailReason.AudioDeviceUnavailable, AsioDeviceMissingMessage);
        }

        if (!settings.MicSelected || !settings.OutputSelected)
            return Fail(settings, AutoEqPreflightAudioFailReason.DeviceOrRouteMissing, RouteMissingMessage);

        if (!settings.OutputEndpointActive)
            return Fail(settings, AutoEqPreflightAudioFailReason.AudioDeviceUnavailable, OutputInactiveMessage);

        return new AutoEqPreflightAudioDeviceGuardResult
        {
            Ready = true,
            Message = string.Empty,
            SelectedDriverName = settings.SelectedAsioDriverName ?? string.Empty,
            FailReason = AutoEqPreflightAudioFailReason.None,
            AvailableDrivers = drivers,
        };
    }

    /// <summary>
    /// The running engine may be used as it is when the devices are ready, output and capture are
    /// both open, the input monitor runs and the active backend is the selected one.
    /// </summary>
    public static bool CanReuseActiveEngine(AutoEqPreflightAudioDeviceSettings settings)
    {
        if (!CheckReady(settings).Ready)
            return false;
        if (!settings.AudioEngineOutputReady || !settings.AudioEngineCaptureReady || !settings.InputMonitorActive)
            return false;
        var wanted = settings.IsAsioSetup ? AudioBackendKind.AsioExperimental : AudioBackendKind.Wasapi;
        return settings.ActiveBackendKind == wanted;
    }

    /// <summary>Exceptions that mean an audio device or driver could not be opened.</summary>
    public static bool IsAudioInitException(Exception ex) =>
        ex is COMException
        || (ex.GetType().FullName ?? string.Empty).Contains("MmException", StringComparison.Ordinal)
        || AudioIoUserErrorResolver.IsAsioDriverOpenFailure(ex);

    private static AutoEqPreflightAudioDeviceGuardResult Fail(
        AutoEqPreflightAudioDeviceSettings settings,
        AutoEqPreflightAudioFailReason reason,
        string message) =>
        new()
        {
            Ready = false,
            Message = message,
            SelectedDriverName = settings.SelectedAsioDriverName ?? string.Empty,
            FailReason = reason,
            AvailableDrivers = settings.AvailableAsioDrivers ?? Array.Empty<string>(),
        };
}
