/*
 * Adds the Safe Shell theme dictionary to the running WPF application's merged resources once,
 * skipping the add when no Application exists or a matching dictionary is already merged.
 */
using System.Windows;

namespace MineLix.Services.Ui;

/// <summary>Day 20 — global Safe Shell chrome (anchor, resize, column splitter).</summary>
public static class SafeShellThemeResources
{
    internal const string ThemeComponentUri = "pack://application:,,,/MineLixBeta;component/Themes/SafeShell/SafeShellTheme.xaml";

    public static void EnsureMergedIntoApplicationResources()
    {
        var app = Application.Current;
        if (app is null)
            return;

        // The duplicate check is a case-insensitive substring match on each dictionary's Source;
        // dictionaries without a Source compare as empty.
        foreach (ResourceDictionary dict in app.Resources.MergedDictionaries)
        {
            string src = dict.Source?.OriginalString ?? string.Empty;
            if (src.Contains("SafeShell/SafeShellTheme", StringComparison.OrdinalIgnoreCase))
                return;
        }

        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(ThemeComponentUri, UriKind.Absolute),
        });
    }
}
