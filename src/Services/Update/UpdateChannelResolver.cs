using System.Reflection;

namespace MineLix.Services.Update;

/// <summary>
/// The update channel follows the build, not a user choice: a beta build (assembly name ending in
/// "Beta", or a "-beta" prerelease version) checks the beta channel, any other build the stable
/// one.
/// </summary>
public static class UpdateChannelResolver
{
    public const string StableChannel = "stable";
    public const string BetaChannel = "beta";

    public static bool IsBetaBuild()
    {
        var assembly = typeof(UpdateChannelResolver).Assembly;
        if (assembly.GetName().Name?.EndsWith("Beta", StringComparison.OrdinalIgnoreCase) == true)
            return true;

        var (_, prerelease) = UpdateVersionHelper.ParseVersion(UpdateSettings.ResolveCurrentVersion());
        return prerelease?.StartsWith(BetaChannel, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Sets the channel from the build and points the manifest address at that channel's folder,
    /// e.g. ".../toolsanalyzer/stable/update.json" becomes ".../toolsanalyzer/beta/update.json".
    /// </summary>
    public static void ApplyBuildChannel(UpdateSettings settings)
    {
        var channel = IsBetaBuild() ? BetaChannel : StableChannel;
        var other = channel == BetaChannel ? StableChannel : BetaChannel;
        settings.Channel = channel;
        settings.ManifestUrl = settings.ManifestUrl.Replace("/" + other + "/", "/" + channel + "/", StringComparison.OrdinalIgnoreCase);
    }
}
