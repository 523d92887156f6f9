/*
 * Supplies the IO-Config theme resource dictionary and merges it into a given resource collection
 * without adding it twice. LoadThemeDictionary tries three URI forms in order and returns the
 * first one that loads and contains the "Io.Bg.Window" key. If none does, it throws.
 * EnsureMergedInto loads the theme only when no merged dictionary's source already mentions the
 * theme name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Linq;
using System.Text.Json;
using SysPath = System.IO.Path;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Update;
using System.Timers;
using System.Windows.Automation.Peers;

namespace MineLix.Services.Ui;

/// <summary>Loads the IO-Config theme dictionary (Views/IoConfigTheme.xaml).</summary>
public static class IoConfigThemeResources
{
    internal const string ThemeComponentUri = "pack://application:,,,/MineLixBeta;component/Views/IoConfigTheme.xaml";
    internal const string ThemeRelativeUri = "/Views/IoConfigTheme.xaml";

    /// <summary>Theme dictionary (Views/IoConfigTheme.xaml, Build Action=Page); tries each URI form in turn.</summary>
    public static ResourceDictionary LoadThemeDictionary()
    {
        foreach (var uriText in new[]
                 {
                     ThemeComponentUri,
                     ThemeRelativeUri,
                     "Views/IoConfigTheme.xaml",
                 })
        {
            try
            {
                // Text starting with "pack:" or "/" is built as an absolute Uri, and anything else
                // as relative. Construction or load errors fall to the catch, and the next form is
                // tried.
                var uri = uriText.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
                          || uriText.StartsWith("/", StringComparison.Ordinal)
                    ? new Uri(uriText, UriKind.Absolute)
                    : new Uri(uriText, UriKind.Relative);
                var dict = new ResourceDictionary { Source = uri };
                // The key check rejects a dictionary that loaded but is not the theme. Such a
                // dictionary is skipped like a failure.
                if (dict.Contains("Io.Bg.Window"))
                {
                    return dict;
                }
            }
            catch
            {
                // Try next URI variant.
            }
        }

        // This is reached only after every URI form has failed or lacked the key.
        throw new InvalidOperationException(
            "Failed to load IoConfigTheme.xaml — ensure Build Action is Page and rebuild after clean.");
    }

    public static void EnsureMergedInto(ResourceDictionary resources)
    {
        foreach (var merged in resources.MergedDictionaries)
        {
            // The match is a case-insensitive substring test on the top-level merged sources only.
            // Dictionaries without a Source never match.
            if ((merged.Source?.OriginalString ?? string.Empty)
                .Contains("IoConfigTheme", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Loading can throw here, leaving the collection unchanged.
        resources.MergedDictionaries.Add(LoadThemeDictionary());
    }
}
