namespace MineLix.Services.Audio.Backends;

/// <summary>
/// Turns the stored backend name into a backend and builds its adapter. The adapter creates the
/// engine, so the view model always runs the engine of the backend it reports.
/// </summary>
public static class AudioBackendFactory
{
    /// <summary>
    /// Case-insensitive member name or number ("Wasapi", "AsioExperimental", "1"), or any name
    /// starting with "ASIO". Blank, unknown or undefined values give WASAPI.
    /// </summary>
    public static AudioBackendKind ParseOrDefault(string? backendName)
    {
        if (string.IsNullOrWhiteSpace(backendName))
            return AudioBackendKind.Wasapi;

        var trimmed = backendName.Trim();
        if (Enum.TryParse<AudioBackendKind>(trimmed, ignoreCase: true, out var kind)
            && Enum.IsDefined(kind))
        {
            return kind;
        }

        return trimmed.StartsWith("ASIO", StringComparison.OrdinalIgnoreCase)
            ? AudioBackendKind.AsioExperimental
            : AudioBackendKind.Wasapi;
    }

    public static IAudioBackendAdapter CreateAdapter(AudioBackendKind kind) =>
        kind switch
        {
            AudioBackendKind.AsioExperimental => new AsioBackendAdapter(),
            _ => new WasapiBackendAdapter()
        };
}
