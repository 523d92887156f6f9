using System.Reflection;

namespace MineLix.Services.Update;

public sealed class UpdateSettings
{
    public string ProductId { get; set; } = "toolsanalyzer";
    public string Channel { get; set; } = "stable";
    /// <summary>
    /// Resolved at construction. CreateDefault resolves it again explicitly.
    /// </summary>
    public string CurrentVersion { get; set; } = ResolveCurrentVersion();
    public string ManifestUrl { get; set; } = "https://www.audio-vendor.example/updates/toolsanalyzer/stable/update.json";

    /// <summary>Names the environment variable that, when set, replaces ManifestUrl in CreateDefault.</summary>
    public const string ManifestUrlEnvironmentVariable = "GALBEVEL_UPDATE_MANIFEST_URL";

    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Plain construction waits 12 s. CreateDefault overrides this to 18 s.
    /// </summary>
    public int CheckDelaySeconds { get; set; } = 12;
    public int TimeoutSeconds { get; set; } = 5;
    public int DownloadTimeoutSeconds { get; set; } = 120;

    /// <summary>Only used when explicitly enabled in tests.</summary>
    public bool AllowLocalManifestForDebug { get; set; }

    /// <summary>Debug only: allow download without SHA256 (tests).</summary>
    public bool AllowUnsafeUpdateForDebug { get; set; }

    /// <summary>Relative path: updates/update-test.json</summary>
    public string LocalManifestPath { get; set; } = "updates/update-test.json";

    public static UpdateSettings CreateDefault()
    {
        var settings = new UpdateSettings
        {
            CurrentVersion = ResolveCurrentVersion(),
            CheckDelaySeconds = 18
        };

        // Runs after the object initializer, so anything it writes replaces the values set there.
        UpdateChannelResolver.ApplyBuildChannel(settings);

        // An address given in the environment (e.g. a local update server) replaces the vendor's
        // manifest address as it stands, after the channel has been applied.
        var manifestUrlOverride = Environment.GetEnvironmentVariable(ManifestUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(manifestUrlOverride))
            settings.ManifestUrl = manifestUrlOverride.Trim();
        return settings;
    }

    /// <summary>
    /// Prefers the informational version with any build metadata after '+' removed, for example
    /// "1.2.0-beta.3+abc" gives "1.2.0-beta.3". Otherwise it falls back to the assembly version and
    /// drops the revision unless it is positive.
    /// </summary>
    public static string ResolveCurrentVersion()
    {
        var assembly = typeof(UpdateSettings).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+', StringComparison.Ordinal);
            return plusIndex >= 0 ? informational[..plusIndex] : informational;
        }

        var version = assembly.GetName().Version;
        if (version is null)
        {
            // Fixed text used only when the assembly has no version at all.
            return "1.0.1-beta";
        }

        return version.Revision > 0
            ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
