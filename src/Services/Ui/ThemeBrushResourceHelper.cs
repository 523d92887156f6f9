/*
 * Walks a resource dictionary and every dictionary merged into it, depth first, so that each one
 * ends up with a usable brush under every key in BrushSpecs. Brushes this helper made on an
 * earlier call are removed and rebuilt, so they follow the color resources loaded now; brushes
 * supplied by the dictionaries themselves are kept. A missing brush is built from the Color found
 * under its paired color key. If that color is not found, a fixed dark hex value is used instead
 * and a diagnostic line is logged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>
/// Ensures required brush keys resolve after theme switches (dark → light where brushes were missing).
/// </summary>
public static class ThemeBrushResourceHelper
{
    public static readonly string[] RequiredBrushKeys =
    {
        "AppTextPrimaryBrush",
        "AppTextSecondaryBrush",
        "AppTextMutedBrush",
        "AppTextDisabledBrush",
        "AppTextAccentBrush",
        "AppTextWarningBrush",
        "AppTextDangerBrush",
        "AppTextSuccessBrush",
        "AppPanelBackgroundBrush",
        "AppPanelBorderBrush",
        "Brush.TextPrimary",
        "Brush.TextSecondary",
        "Brush.TextMuted",
        "Text.Primary",
        "Text.Secondary",
        "Text.Muted",
        "Safe.Brush.TextSecondary",
    };

    /// <summary>
    /// Each entry pairs a brush key with the Color resource it is built from and the hex string
    /// used when that color is not found. Several brush keys share one color key.
    /// </summary>
    private static readonly (string BrushKey, string ColorKey, string DarkFallbackHex)[] BrushSpecs =
    {
        ("AppTextPrimaryBrush", "Galbevel.Color.TextPrimary", "#FFEAF2FF"),
        ("AppTextSecondaryBrush", "Galbevel.Color.TextSecondary", "#FFAAB8CC"),
        ("AppTextMutedBrush", "Galbevel.Color.TextMuted", "#FF6F7F94"),
        ("AppTextDisabledBrush", "Galbevel.Color.TextMuted", "#FF6F7F94"),
        ("AppTextAccentBrush", "Galbevel.Color.Blue", "#FF249BFF"),
        ("AppTextWarningBrush", "Galbevel.Color.WarningText", "#FFD8A23A"),
        ("AppTextDangerBrush", "Galbevel.Color.ErrorText", "#FFE88A8A"),
        ("AppTextSuccessBrush", "Galbevel.Color.ReadyText", "#FF8FD6A8"),
        ("AppPanelBackgroundBrush", "Galbevel.Color.SurfacePanel", "#FF0F1724"),
        ("AppPanelBorderBrush", "Galbevel.Color.BorderSubtle", "#FF26364A"),
        ("Brush.TextPrimary", "Galbevel.Color.TextPrimary", "#FFEAF2FF"),
        ("Brush.TextSecondary", "Galbevel.Color.TextSecondary", "#FFAAB8CC"),
        ("Brush.TextMuted", "Galbevel.Color.TextMuted", "#FF6F7F94"),
        ("Text.Primary", "Galbevel.Color.TextPrimary", "#FFEAF2FF"),
        ("Text.Secondary", "Galbevel.Color.TextSecondary", "#FFAAB8CC"),
        ("Text.Muted", "Galbevel.Color.TextMuted", "#FF6F7F94"),
        ("Safe.Brush.TextSecondary", "Galbevel.Color.TextSecondary", "#FFAAB8CC"),
    };

    /// <summary>
    /// Records by reference each brush made by EnsureInDictionary. Weak keys let a removed brush be
    /// collected, and only presence in the table is checked.
    /// </summary>
    private static readonly ConditionalWeakTable<Brush, string> CreatedBrushes = new();

    public static void EnsureRequiredBrushes(ResourceDictionary root)
    {
        Walk(root, EnsureInDictionary);
    }

    public static bool IsValidBrush(object? value)
    {
        return value is Brush && value != DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Visits the dictionary itself before its merged dictionaries, recursing through every level.
    /// </summary>
    private static void Walk(ResourceDictionary dict, Action<ResourceDictionary> visit)
    {
        visit(dict);
        foreach (ResourceDictionary nested in dict.MergedDictionaries)
        {
            Walk(nested, visit);
        }
    }

    private static void EnsureInDictionary(ResourceDictionary dict)
    {
        foreach ((string brushKey, string colorKey, string darkFallbackHex) in BrushSpecs)
        {
            // A brush not created here is never replaced; an entry holding null or a non-brush value is
            // overwritten.
            if (dict.Contains(brushKey) && dict[brushKey] is Brush own && CreatedBrushes.TryGetValue(own, out _))
            {
                // Removing the previously generated brush makes the validity check below fail, so
                // a new brush is built from the current color.
                dict.Remove(brushKey);
            }

            if (dict.Contains(brushKey) && IsValidBrush(dict[brushKey]))
            {
                continue;
            }

            Color color = ResolveColor(dict, colorKey, darkFallbackHex, brushKey);
            var brush = new SolidColorBrush(color);
            CreatedBrushes.Add(brush, brushKey);
            dict[brushKey] = brush;
        }
    }

    private static Color ResolveColor(ResourceDictionary dict, string colorKey, string darkFallbackHex, string brushKey)
    {
        // Lookup order is this dictionary, then application resources, then each direct merged
        // dictionary. The first value that is a Color wins, and values of any other type are
        // passed over.
        if (dict[colorKey] is Color localColor)
        {
            return localColor;
        }

        if (Application.Current?.Resources[colorKey] is Color appColor)
        {
            return appColor;
        }

        foreach (ResourceDictionary nested in dict.MergedDictionaries)
        {
            if (nested[colorKey] is Color nestedColor)
            {
                return nestedColor;
            }
        }

        DiagnosticLog.Ui($"[Theme] missingRequiredBrush key={brushKey} colorKey={colorKey} fallback=GalbevelDark");
        // The fallback string is parsed as an ARGB hex color.
        return (Color)ColorConverter.ConvertFromString(darkFallbackHex);
    }
}
