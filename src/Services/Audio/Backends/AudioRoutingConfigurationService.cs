using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Audio.Backends;

/// <summary>Routing presets as stored in the settings and the channel maps they stand for.</summary>
public static class AudioRoutingConfigurationService
{
    /// <summary>Case-insensitive member name; blank, unknown or undefined values give Default.</summary>
    public static AudioRoutingPresetKind ParsePreset(string? presetName)
    {
        if (!string.IsNullOrWhiteSpace(presetName)
            && Enum.TryParse<AudioRoutingPresetKind>(presetName.Trim(), ignoreCase: true, out var preset)
            && Enum.IsDefined(preset))
        {
            return preset;
        }

        return AudioRoutingPresetKind.Default;
    }

    /// <summary>
    /// The Smaart ASIO TF map applies only while the ASIO backend runs; on any other backend, and
    /// for the other presets, the running backend's own default map is used.
    /// </summary>
    public static AudioChannelMapping ResolveMapping(
        AudioRoutingPresetKind preset,
        AudioBackendKind activeKind,
        IChannelMappingProvider backendMappings)
    {
        if (preset == AudioRoutingPresetKind.SmaartStyleAsioTf && activeKind == AudioBackendKind.AsioExperimental)
            return AsioChannelMapHelper.DefaultSmaartMapping();

        return backendMappings.GetDefaultChannelMapping();
    }
}
