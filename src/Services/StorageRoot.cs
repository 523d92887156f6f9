using System.IO;

namespace MineLix.Services;

/// <summary>
/// The app's data folder, %LocalAppData%\GalbevelAutoEQ (where Settings.json also lives);
/// exports, presets and target curves live in sub-folders of it.
/// </summary>
public static class StorageRoot
{
    private static string? _rootOverride;

    public static string Root =>
        _rootOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalbevelAutoEQ");

    /// <summary>A sub-folder of <see cref="Root"/>, e.g. Sub("TargetCurves").</summary>
    public static string Sub(string name) => Path.Combine(Root, name);

    /// <summary>Points the root at another folder (tests only); null restores the default.</summary>
    internal static void SetRootForTests(string? root) => _rootOverride = root;
}
