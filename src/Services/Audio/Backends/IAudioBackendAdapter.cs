/*
 * Describes an audio backend by merging four provider interfaces with identity details and an
 * engine factory. A caller can list input and output endpoints, read device capabilities and the
 * default channel mapping, and check whether the backend is experimental. It then calls
 * CreateEngine to obtain an IAudioEngine for that backend.
 */
using System.Collections.Generic;
using MineLix.Services.Audio;

namespace MineLix.Services.Audio.Backends;

public interface IAudioBackendAdapter : IAudioInputProvider, IAudioOutputProvider, IDeviceCapabilitiesProvider, IChannelMappingProvider
{
    AudioBackendKind Kind { get; }

    string DisplayName { get; }

    bool IsExperimental { get; }

    IReadOnlyList<string> StartupNotes { get; }

    IAudioEngine CreateEngine();
}

public interface IAudioInputProvider
{
    IReadOnlyList<AudioEndpointDescriptor> EnumerateInputEndpoints();
}

public interface IAudioOutputProvider
{
    IReadOnlyList<AudioEndpointDescriptor> EnumerateOutputEndpoints();
}

public interface IChannelMappingProvider
{
    AudioChannelMapping GetDefaultChannelMapping();
}

public interface IDeviceCapabilitiesProvider
{
    IReadOnlyList<AudioDeviceCapabilities> GetDeviceCapabilities();
}
