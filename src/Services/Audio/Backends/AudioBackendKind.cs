/*
 * Chooses the audio backend: Wasapi (0, the default) or AsioExperimental (1).
 */
namespace MineLix.Services.Audio.Backends;

public enum AudioBackendKind
{
    Wasapi = 0,
    AsioExperimental = 1
}
