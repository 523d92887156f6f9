namespace MineLix.Services.Audio.Backends;

/// <summary>Display labels and comparisons for backend names as the settings store them.</summary>
public static class AudioBackendDisplayHelper
{
    public static string FormatKindLabel(AudioBackendKind kind) =>
        kind switch
        {
            AudioBackendKind.AsioExperimental => "ASIO",
            _ => "WASAPI"
        };

    public static string FormatKindLabel(string? backendName) =>
        FormatKindLabel(AudioBackendFactory.ParseOrDefault(backendName));

    public static bool IsAsioKind(string? backendName) =>
        AudioBackendFactory.ParseOrDefault(backendName) == AudioBackendKind.AsioExperimental;

    /// <summary>A blank selection parses as WASAPI, so it matches a running WASAPI backend.</summary>
    public static bool BackendKindsMatch(string? selectedBackendName, AudioBackendKind activeKind) =>
        AudioBackendFactory.ParseOrDefault(selectedBackendName) == activeKind;

    /// <summary>Vietnamese label for an engine's capture share mode ("Shared", "Exclusive", "ASIO").</summary>
    public static string FormatShareModeVi(string? shareModeLabel)
    {
        if (string.IsNullOrWhiteSpace(shareModeLabel))
            return "—";
        if (shareModeLabel.Contains("Exclusive", StringComparison.OrdinalIgnoreCase))
            return "Độc quyền (Exclusive)";
        if (shareModeLabel.Contains("Shared", StringComparison.OrdinalIgnoreCase))
            return "Chia sẻ (Shared)";
        return shareModeLabel;
    }
}
