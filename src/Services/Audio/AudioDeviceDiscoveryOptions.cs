namespace MineLix.Services.Audio;

/// <summary>Discovery-Scope für die Audio-Device-Anzeige.</summary>
public sealed record AudioDeviceDiscoveryOptions(
    bool ProbeAllAsioDrivers = false,
    string? ProbeAsioDriverName = null,
    bool IncludeUnavailableAsioDrivers = false)
{
    /// <summary>Operator/I/O foreground: nur gewähltes Driver-Profil probe'n (nicht alle Treiber).</summary>
    public static AudioDeviceDiscoveryOptions OperatorFast { get; } = new();

    /// <summary>Nur auf Anforderung (Full-Refresh): alle installierten ASIO-Treiber einmal probe'n.</summary>
    public static AudioDeviceDiscoveryOptions IoConfigFull { get; } = new(ProbeAllAsioDrivers: true);
}
