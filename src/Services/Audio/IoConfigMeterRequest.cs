using System;
using System.Collections.Generic;
using MineLix.Models.Audio;

namespace MineLix.Services.Audio;

public sealed class IoConfigMeterRequest
{
    public required string Api { get; init; }

    public string? EndpointId { get; init; }

    public AudioDeviceDirection Direction { get; init; }

    public required IReadOnlyList<AudioChannelInfo> Channels { get; init; }

    /// <summary>
    /// When true, meters show Paused and no capture or device is used.
    /// </summary>
    public bool PauseForMeasurement { get; init; }

    /// <summary>
    /// Optional host live levels (ASIO/WASAPI capture).
    /// </summary>
    public Func<IoConfigRoleLiveLevels?>? RoleLiveLevelsProvider { get; init; }

    /// <summary>Callbacks from older sessions are ignored.</summary>
    public int SessionGeneration { get; init; }
}
