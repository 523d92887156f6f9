/*
 * Builds the on-disk locations of downloaded installers and tells whether a path lies inside the
 * updates folder; tests can redirect that folder through a static override.
 */
using System.IO;

namespace MineLix.Services.Update;

public static class UpdatePathsHelper
{
    private static string? _testOverridesDirectory;

    internal static void SetUpdatesDirectoryForTests(string? directory) =>
        _testOverridesDirectory = directory;

    /// <summary>
    /// A non-null override wins; otherwise the folder sits under local application data.
    /// </summary>
    public static string GetUpdatesDirectory() =>
        _testOverridesDirectory
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelroNex",
            "Updates");

    public static string BuildInstallerFileName(string latestVersion) =>
        "TelroNexBetaSetup_" + SanitizeVersion(latestVersion) + ".exe";

    public static string BuildInstallerPath(string latestVersion) =>
        Path.Combine(GetUpdatesDirectory(), BuildInstallerFileName(latestVersion));

    /// <summary>
    /// The partial path is the final installer path plus .partial, so both files share one folder.
    /// </summary>
    public static string BuildPartialPath(string latestVersion) =>
        BuildInstallerPath(latestVersion) + ".partial";

    public static bool IsUnderUpdatesFolder(string filePath)
    {
        var root = Path.GetFullPath(GetUpdatesDirectory()).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(filePath);
        // Requiring a separator after the root keeps sibling folders out: with root C:\A\Updates,
        // C:\A\Updates2\x.exe is rejected, while the root itself is accepted.
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore, for example a '/'
    /// inside the version.
    /// </summary>
    private static string SanitizeVersion(string version) =>
        string.Concat(version.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
