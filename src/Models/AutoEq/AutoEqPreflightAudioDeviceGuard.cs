using System;
using System.Collections.Generic;
using MineLix.Services.Audio.Backends;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Minimal device-settings payload required to perform a preflight tone execution safely without unsafe casts.
/// </summary>
public sealed class AutoEqPreflightAudioDeviceSettings
{
    public bool IsAsioSetup { get; init; }
    public string SelectedAsioDriverName { get; init; }
    public string SelectedBackendKindName { get; init; }
    public AudioBackendKind ActiveBackendKind { get; init; }
    public bool MicSelected { get; init; }
    public bool OutputSelected { get; init; }
    public bool AudioEngineOutputReady { get; init; }
    public bool AudioEngineCaptureReady { get; init; }
    public bool InputMonitorActive { get; init; }
    /// <summary>
    /// Empty by default, so settings built without enumerating drivers report none instead of null.
    /// </summary>
    public IReadOnlyList<string> AvailableAsioDrivers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether the AutoEq output endpoint is currently Active. Defaults to true.
    /// </summary>
    public bool OutputEndpointActive { get; init; } = true;
}

/// <summary>
/// Result of pure preflight device readiness checking.
/// </summary>
public sealed class AutoEqPreflightAudioDeviceGuardResult
{
    /// <summary>
    /// False by default, so a result built without setting it counts as not ready.
    /// </summary>
    public bool Ready { get; init; }
    public string Message { get; init; }
    public string SelectedDriverName { get; init; }
    public AutoEqPreflightAudioFailReason FailReason { get; init; }
    /// <summary>
    /// Defaults to empty, so a failed result can list drivers without a null check.
    /// </summary>
    public IReadOnlyList<string> AvailableDrivers { get; init; } = Array.Empty<string>();
}
