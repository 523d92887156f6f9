/*
 * Finds a measurement package path among command-line arguments and keeps one pending path in a
 * static one-shot slot. SetPendingPackagePath stores it, turning a blank value into null, and
 * TakePendingPackagePath returns and clears it, so a second take gives null. Whether a token
 * counts as a package depends only on its extension, checked without regard to case.
 */
using System.IO;

namespace MineLix.Services.Ui;

/// <summary>CLI/Explorer path to .titanmeasure before MainWindow load.</summary>
public static class StartupMeasurementPackageContext
{
    public const string FileExtension = ".titanmeasure";

    private static string? _pendingPackagePath;

    public static bool HasPendingPackage => !string.IsNullOrWhiteSpace(_pendingPackagePath);

    public static void SetPendingPackagePath(string fullPath) =>
        _pendingPackagePath = string.IsNullOrWhiteSpace(fullPath) ? null : fullPath;

    public static string? TakePendingPackagePath()
    {
        var p = _pendingPackagePath;
        _pendingPackagePath = null;
        return p;
    }

    public static string? TryParseFromArgs(string[]? args)
    {
        if (args is not { Length: > 0 })
            return null;

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Whitespace is trimmed before quotes, so a quoted token with surrounding spaces still
            // matches.
            var trimmed = raw.Trim().Trim('"');
            if (!IsGalbevelMeasurementPackagePath(trimmed))
                continue;
            try
            {
                // Relative paths resolve against the current directory. Tokens that make
                // GetFullPath throw are skipped, and the first token naming an existing file wins.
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

    /// <summary>Full path for .titanmeasure argv token, even when file is missing (for error dialog).</summary>
    public static string? TryParseMissingPathFromArgs(string[]? args)
    {
        if (args is not { Length: > 0 })
            return null;

        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var trimmed = raw.Trim().Trim('"');
            if (!IsGalbevelMeasurementPackagePath(trimmed))
                continue;
            try
            {
                // Unlike TryParseFromArgs, this stops at the first package token whether or not
                // the file exists. It returns the trimmed token as-is when the path cannot be
                // resolved.
                return Path.GetFullPath(trimmed);
            }
            catch
            {
                return trimmed;
            }
        }

        return null;
    }

    public static bool IsGalbevelMeasurementPackagePath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase);
}
