/*
 * Makes the packed app-font dictionary available and backfills font keys with system fallback
 * stacks. EnsureMergedIntoApplicationResources inserts that dictionary at the front of the
 * application's merged dictionaries. It skips the insert if a dictionary whose source contains
 * "Themes/AppFonts" is already present, so repeated calls add nothing. EnsureRequiredFonts
 * separately overwrites missing or invalid font entries in a given dictionary.
 */
using System.Windows;
using System.Windows.Media;

namespace MineLix.Services.Ui;

/// <summary>Baked-in UI fonts (no external bundle). Call <see cref="EnsureMergedIntoApplicationResources"/> once on startup.</summary>
public static class AppFontResources
{
    internal const string AppFontsUri =
        "pack://application:,,,/MineLixBeta;component/Themes/AppFonts.xaml";

    /// <summary>UI fallback font stack.</summary>
    public const string UiFallbackSource = "Segoe UI, Arial, Tahoma, Microsoft Sans Serif";

    /// <summary>Monospace fallback font stack.</summary>
    public const string MonoFallbackSource = "Consolas, Cascadia Mono, Courier New";

    public static readonly string[] RequiredFontKeys =
    {
        "AppFontFamily",
        "AppMonoFontFamily",
        "Text.Mono",
    };

    public static void EnsureMergedIntoApplicationResources()
    {
        // Without a running Application, nothing is merged and the method returns quietly.
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var merged = app.Resources.MergedDictionaries;
        foreach (var dict in merged)
        {
            if ((dict.Source?.OriginalString ?? string.Empty).Contains("Themes/AppFonts", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Index 0 places the fonts first. In WPF, dictionaries merged later win for the same key,
        // so they can override these fonts.
        merged.Insert(0, new ResourceDictionary
        {
            Source = new Uri(AppFontsUri, UriKind.Absolute),
        });
    }

    /// <summary>
    /// Only FontFamily instances pass; null, strings and other types fail.
    /// </summary>
    public static bool IsValidFontFamily(object? value) =>
        value is FontFamily && value != DependencyProperty.UnsetValue;

    /// <summary>
    /// Each of the four keys that is missing, or holds a non-FontFamily value, is set in root to a
    /// FontFamily built from the matching fallback stack. Valid existing values are left untouched.
    /// </summary>
    public static void EnsureRequiredFonts(ResourceDictionary root)
    {
        if (!root.Contains("AppFontFamily") || !IsValidFontFamily(root["AppFontFamily"]))
        {
            root["AppFontFamily"] = new FontFamily(UiFallbackSource);
        }

        if (!root.Contains("AppMonoFontFamily") || !IsValidFontFamily(root["AppMonoFontFamily"]))
        {
            root["AppMonoFontFamily"] = new FontFamily(MonoFallbackSource);
        }

        if (!root.Contains("Font.Ui") || !IsValidFontFamily(root["Font.Ui"]))
        {
            root["Font.Ui"] = new FontFamily(UiFallbackSource);
        }

        if (!root.Contains("Font.Mono") || !IsValidFontFamily(root["Font.Mono"]))
        {
            root["Font.Mono"] = new FontFamily(MonoFallbackSource);
        }
    }
}
