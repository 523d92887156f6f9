using System.IO;

namespace MineLix.Services.Ui;

/// <summary>Helps restore chart when a preset path is passed on the command line before UI load.</summary>
public static class StartupPresetContext
{
    /// <summary>
    /// One-shot static slot. StartupCoordinator takes it only on non-package boots, so on a package
    /// boot the path stays pending.
    /// </summary>
    private static string? _pendingPresetFilePath;

    public static void SetPendingPresetPath(string fullPath) =>
        _pendingPresetFilePath = string.IsNullOrWhiteSpace(fullPath) ? null : fullPath;

    public static string? TakePendingPresetPath()
    {
        var p = _pendingPresetFilePath;
        _pendingPresetFilePath = null;
        return p;
    }

    /// <summary>
    /// Returns the first existing file accepted by GalbevelSessionJson.IsPresetFilePath. Missing or
    /// unresolvable tokens are skipped, and null means none matched.
    /// </summary>
    public static string? TryParseFromArgs(string[]? args)
    {
        if (args is not { Length: > 0 })
            return null;

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var trimmed = raw.Trim().Trim('"');
            if (!GalbevelSessionJson.IsPresetFilePath(trimmed))
                continue;
            try
            {
                var full = Path.GetFullPath(trimmed);
                if (File.Exists(full))
                    return full;
            }
            catch
            {
                /* ignore */
            }
        }

        return null;
    }
}
