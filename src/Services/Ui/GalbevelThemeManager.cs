/*
 * Keeps one process-wide theme choice and repaints the WPF application's resources to match it. A
 * caller first uses PrepareForStartup, which only computes the effective theme and chart palette,
 * or Initialize or Apply, which also change Application.Current.Resources. Apply swaps the palette
 * dictionary, then recolours the derived and legacy brushes from it, so the order of those steps
 * matters. A Windows preference listener is registered once and calls Apply again while the choice
 * is FollowWindows. Consumers learn of runtime switches through ThemeChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

/// <summary>
/// Process-wide theme state. SelectedTheme is the user's choice and may be FollowWindows.
/// EffectiveTheme is what is actually painted; FollowWindows resolves to GalbevelLight or GalbevelDark.
/// </summary>
public static class GalbevelThemeManager
{
    private const string DarkUri = "pack://application:,,,/MineLixBeta;component/Themes/GalbevelDark.xaml";
    private const string LightUri = "pack://application:,,,/MineLixBeta;component/Themes/GalbevelLight.xaml";

    /// <summary>
    /// Guards EnsureWindowsThemeListener so the UserPreferenceChanged handler is attached at most
    /// once, however many times startup or initialisation runs.
    /// </summary>
    private static bool _windowsListenerRegistered;
    /// <summary>
    /// Read by OnUserPreferenceChanged to decide whether a Windows preference change should trigger
    /// a repaint; it stays GalbevelDark until one of the setup methods stores a choice.
    /// </summary>
    private static AppThemeKind _selectedTheme = AppThemeKind.GalbevelDark;

    public static AppThemeKind SelectedTheme => _selectedTheme;

    public static AppThemeKind EffectiveTheme { get; private set; } = AppThemeKind.GalbevelDark;

    /// <summary>
    /// Starts as the dark palette and is replaced by PrepareForStartup and Apply to match
    /// EffectiveTheme.
    /// </summary>
    public static GalbevelChartThemePalette ChartPalette { get; private set; } = GalbevelChartThemePalette.CreateDark();

    public static bool IsLightEffective => EffectiveTheme == AppThemeKind.GalbevelLight;

    /// <summary>
    /// Raised with a null sender, and only from Apply when raiseEvent is true, so the first paint
    /// done by Initialize notifies no one.
    /// </summary>
    public static event EventHandler ThemeChanged;

    /// <summary>
    /// Startup preparation — resolves the effective theme and chart palette only (no resource dictionary swap).
    /// </summary>
    public static void PrepareForStartup(AppThemeKind selectedTheme)
    {
        // Stores the choice and resolves it without touching Application.Current, so it can run
        // before any resources exist; a later Initialize or Apply does the actual dictionary work.
        _selectedTheme = selectedTheme;
        EffectiveTheme = ResolveEffectiveTheme(selectedTheme);
        ChartPalette = EffectiveTheme == AppThemeKind.GalbevelLight
            ? GalbevelChartThemePalette.CreateLight()
            : GalbevelChartThemePalette.CreateDark();
        // Subscribing here means a FollowWindows choice made at startup already reacts to later
        // Windows changes.
        EnsureWindowsThemeListener();
    }

    /// <summary>Initial theme from settings (runtime; no full startup reset).</summary>
    public static void Initialize(AppThemeKind selectedTheme)
    {
        _selectedTheme = selectedTheme;
        EnsureWindowsThemeListener();
        // raiseEvent is false so the first paint does not notify ThemeChanged subscribers.
        Apply(selectedTheme, raiseEvent: false);
    }

    /// <summary>Runtime theme switch: font-safe, palette swap, chart palette and legacy palette update.</summary>
    public static void Apply(AppThemeKind selectedTheme, bool raiseEvent = true)
    {
        _selectedTheme = selectedTheme;
        var effective = ResolveEffectiveTheme(selectedTheme);
        // EffectiveTheme is updated before any resources change, so a subscriber or helper reading
        // it during the swap already sees the new value.
        EffectiveTheme = effective;

        LogTheme($"startupApply selected={selectedTheme} effective={effective}");

        var application = Application.Current;
        if (application != null)
        {
            // Called once before the palette swap and again after the brush updates, so the
            // helpers run against both the old and the final resource state.
            AppFontResources.EnsureRequiredFonts(application.Resources);
            ThemeBrushResourceHelper.EnsureRequiredBrushes(application.Resources);
        }

        // The swap must come before UpdateDerivedBrushes, because FindColor reads the
        // Galbevel.Color.* values supplied by the newly merged dictionary.
        SwapPaletteDictionary(effective == AppThemeKind.GalbevelLight ? LightUri : DarkUri);
        // Chart colours come from code-built palettes rather than the merged dictionary, so only
        // the effective theme decides them.
        ChartPalette = effective == AppThemeKind.GalbevelLight
            ? GalbevelChartThemePalette.CreateLight()
            : GalbevelChartThemePalette.CreateDark();
        UpdateDerivedBrushes(effective);
        // Runs after UpdateDerivedBrushes; it writes fixed Color.* and Brush.* values that do not
        // depend on the swapped dictionary.
        UpdateLegacyPalette(effective);

        if (application != null)
        {
            AppFontResources.EnsureRequiredFonts(application.Resources);
            ThemeBrushResourceHelper.EnsureRequiredBrushes(application.Resources);
        }
        LogTheme("applySuccess");

        // ThemeChanged fires last, so subscribers see fully updated resources.
        if (raiseEvent)
            ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Null, blank or unknown names fall back to GalbevelDark. Matching ignores case, so "galbevellight"
    /// gives GalbevelLight.
    /// </summary>
    public static AppThemeKind ParseThemeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return AppThemeKind.GalbevelDark;

        return Enum.TryParse<AppThemeKind>(name, ignoreCase: true, out var parsed)
            ? parsed
            : AppThemeKind.GalbevelDark;
    }

    /// <summary>
    /// Any value other than GalbevelLight or FollowWindows is shown as "Galbevel Dark".
    /// </summary>
    public static string FormatThemeDisplay(AppThemeKind theme) => theme switch
    {
        AppThemeKind.GalbevelLight => "Galbevel Light",
        AppThemeKind.FollowWindows => "Follow Windows",
        _ => "Galbevel Dark"
    };

    /// <summary>
    /// Only FollowWindows consults Windows; any other value is returned unchanged. For example,
    /// FollowWindows with AppsUseLightTheme set to 0 resolves to GalbevelDark.
    /// </summary>
    private static AppThemeKind ResolveEffectiveTheme(AppThemeKind selected)
    {
        if (selected != AppThemeKind.FollowWindows)
            return selected;
        return IsWindowsAppsLightTheme()
            ? AppThemeKind.GalbevelLight
            : AppThemeKind.GalbevelDark;
    }

    /// <summary>
    /// Light is reported only when the AppsUseLightTheme registry value is an int equal to 1; a
    /// missing key or value, a non-int value or any exception gives false, which resolves to the
    /// dark theme.
    /// </summary>
    private static bool IsWindowsAppsLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var v = key?.GetValue("AppsUseLightTheme");
            return v is int i && i == 1;
        }
        catch
        {
            return false;
        }
    }

    private static void EnsureWindowsThemeListener()
    {
        if (_windowsListenerRegistered)
            return;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        _windowsListenerRegistered = true;
    }

    /// <summary>
    /// Ignores changes unless the user chose FollowWindows, and ignores preference categories other
    /// than General.
    /// </summary>
    private static void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (_selectedTheme != AppThemeKind.FollowWindows)
            return;
        if (e.Category != Microsoft.Win32.UserPreferenceCategory.General)
            return;

        // BeginInvoke queues the repaint on the application's dispatcher, so resource changes
        // happen on the UI thread; with no current application nothing is queued.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            Apply(AppThemeKind.FollowWindows, raiseEvent: true)));
    }

    /// <summary>
    /// Replaces the first merged dictionary whose Source names GalbevelDark, GalbevelLight or
    /// GalbevelToolsTheme. It keeps that dictionary's position, because later merged dictionaries take
    /// lookup precedence over earlier ones. When none matches, the palette goes in at index 0, the
    /// lowest precedence.
    /// </summary>
    private static void SwapPaletteDictionary(string paletteUri)
    {
        var app = Application.Current;
        if (app == null)
            return;

        var merged = app.Resources.MergedDictionaries;
        ResourceDictionary existing = null;
        foreach (var d in merged)
        {
            // Matching by substring means a GalbevelToolsTheme dictionary is also replaced by the
            // light or dark palette.
            if (d.Source?.OriginalString is string s &&
                (s.Contains("GalbevelDark.xaml", StringComparison.OrdinalIgnoreCase)
                 || s.Contains("GalbevelLight.xaml", StringComparison.OrdinalIgnoreCase)
                 || s.Contains("GalbevelToolsTheme.xaml", StringComparison.OrdinalIgnoreCase)))
            {
                existing = d;
                break;
            }
        }

        var next = new ResourceDictionary { Source = new Uri(paletteUri, UriKind.Absolute) };
        if (existing != null)
        {
            var index = merged.IndexOf(existing);
            merged.Remove(existing);
            // IndexOf should find the dictionary just enumerated, but a negative result falls back
            // to index 0 rather than letting Insert throw.
            merged.Insert(index >= 0 ? index : 0, next);
        }
        else
        {
            merged.Insert(0, next);
        }
    }

    /// <summary>
    /// An unfrozen SolidColorBrush is recoloured in place so every element already holding that
    /// instance repaints; a frozen brush cannot change, so a new brush is stored under the key and
    /// is picked up only where the key is looked up again.
    /// </summary>
    private static void ReplaceBrush(ResourceDictionary dict, string brushKey, Color color)
    {
        if (dict[brushKey] is SolidColorBrush existing)
        {
            if (!existing.IsFrozen)
            {
                existing.Color = color;
                return;
            }

            LogTheme($"frozenBrushClone key={brushKey}");
        }

        // Also covers a key holding something other than a SolidColorBrush, which is replaced by a
        // solid brush of the given colour.
        dict[brushKey] = new SolidColorBrush(color);
    }

    /// <summary>Safe.Brush.* and shell brushes must resolve to the new Galbevel.Color palette.</summary>
    private static void UpdateDerivedBrushes(AppThemeKind effective)
    {
        var app = Application.Current;
        if (app == null)
            return;

        // The full set of Safe.Brush and shell brushes is set on the application dictionary; a key
        // that is absent is skipped and logged rather than added.
        SetBrushColor(app.Resources, "Safe.Brush.Background", "Galbevel.Color.AppBackground");
        SetBrushColor(app.Resources, "Safe.Brush.Panel", "Galbevel.Color.Surface");
        SetBrushColor(app.Resources, "Safe.Brush.PanelMuted", "Galbevel.Color.SurfacePanel");
        SetBrushColor(app.Resources, "Safe.Brush.Border", "Galbevel.Color.BorderSubtle");
        SetBrushColor(app.Resources, "Safe.Brush.Text", "Galbevel.Color.TextPrimary");
        SetBrushColor(app.Resources, "Safe.Brush.TextMuted", "Galbevel.Color.TextMuted");
        SetBrushColor(app.Resources, "Safe.Brush.Accent", "Galbevel.Color.Blue");
        // AccentText is the text drawn on the accent colour: light uses TextPrimary, dark uses
        // AppBackground.
        SetBrushColor(app.Resources, "Safe.Brush.AccentText", effective == AppThemeKind.GalbevelLight ? "Galbevel.Color.TextPrimary" : "Galbevel.Color.AppBackground");
        SetBrushColor(app.Resources, "Safe.Brush.PlotWell", "Galbevel.Color.ChartBackground");
        SetBrushColor(app.Resources, "Safe.Brush.Warning", "Galbevel.Color.Amber");
        SetBrushColor(app.Resources, "Safe.Brush.WarningText", "Galbevel.Color.WarningText");
        SetBrushColor(app.Resources, "Safe.Brush.WarningBackground", "Galbevel.Color.WarningBackground");
        SetBrushColor(app.Resources, "Safe.Brush.WarningBorder", "Galbevel.Color.WarningBorder");
        SetBrushColor(app.Resources, "Safe.Brush.InfoText", "Galbevel.Color.TextSecondary");
        SetBrushColor(app.Resources, "Safe.Brush.SuccessText", "Galbevel.Color.ReadyText");
        SetBrushColor(app.Resources, "Safe.Brush.ErrorText", "Galbevel.Color.ErrorText");
        SetBrushColor(app.Resources, "Safe.Brush.Good", "Galbevel.Color.Green");
        SetBrushColor(app.Resources, "Safe.Brush.Bad", "Galbevel.Color.Red");
        SetBrushColor(app.Resources, "Safe.Brush.Danger", "Galbevel.Color.Red");
        SetBrushColor(app.Resources, "Safe.Brush.Input", "Galbevel.Color.SurfacePanel");
        SetBrushColor(app.Resources, "Safe.Brush.InputDisabled", "Galbevel.Color.SurfaceElevated");
        SetBrushColor(app.Resources, "Safe.Brush.Dropdown", "Galbevel.Color.DropdownSurface");
        SetBrushColor(app.Resources, "Brush.AnalyzerPlotWell", "Galbevel.Color.ChartBackground");
        SetBrushColor(app.Resources, "Brush.BackgroundMain", "Galbevel.Color.AppBackground");
        // The walk visits app.Resources itself first, so the root gets this smaller set applied a
        // second time, then every nested merged dictionary at any depth.
        WalkMergedDictionaries(app.Resources, dict => UpdateDerivedBrushesInDictionary(dict, effective));
    }

    private static void WalkMergedDictionaries(ResourceDictionary dict, Action<ResourceDictionary> visit)
    {
        visit(dict);
        foreach (ResourceDictionary nested in dict.MergedDictionaries)
            WalkMergedDictionaries(nested, visit);
    }

    /// <summary>
    /// Hover and Selected brushes take fixed hex colours per theme, because they have no
    /// Galbevel.Color source key.
    /// </summary>
    private static void UpdateDerivedBrushesInDictionary(ResourceDictionary dict, AppThemeKind effective)
    {
        SetBrushColor(dict, "Safe.Brush.Background", "Galbevel.Color.AppBackground");
        SetBrushColor(dict, "Safe.Brush.Panel", "Galbevel.Color.Surface");
        SetBrushColor(dict, "Safe.Brush.Text", "Galbevel.Color.TextPrimary");
        SetBrushColor(dict, "Safe.Brush.TextMuted", "Galbevel.Color.TextMuted");
        SetBrushColor(dict, "Safe.Brush.Accent", "Galbevel.Color.Blue");
        SetBrushColor(dict, "Safe.Brush.PlotWell", "Galbevel.Color.ChartBackground");
        SetBrushColor(dict, "Safe.Brush.Good", "Galbevel.Color.Green");
        SetBrushColor(dict, "Safe.Brush.Danger", "Galbevel.Color.Red");

        if (effective == AppThemeKind.GalbevelLight)
        {
            SetBrushColorFromHex(dict, "Safe.Brush.Hover", "#FFE2E8F0");
            SetBrushColorFromHex(dict, "Safe.Brush.Selected", "#FFCBD5E1");
        }
        else
        {
            SetBrushColorFromHex(dict, "Safe.Brush.Hover", "#FF1E2D42");
            SetBrushColorFromHex(dict, "Safe.Brush.Selected", "#FF243548");
        }
    }

    /// <summary>
    /// Brushes are only recoloured, never created: a missing brush key or an unresolved colour key
    /// leaves the dictionary as it was, and only the log records which case happened.
    /// </summary>
    private static void SetBrushColor(ResourceDictionary dict, string brushKey, string colorKey)
    {
        if (!dict.Contains(brushKey))
        {
            LogTheme($"missingResource key={brushKey} colorKey={colorKey} fallback=skip");
            return;
        }

        var resolved = FindColor(dict, colorKey);

        if (!resolved.HasValue)
        {
            // Despite the fallback text in the log, nothing is changed; the brush keeps whatever
            // colour it already had.
            LogTheme($"missingResource key={brushKey} colorKey={colorKey} fallback=GalbevelDark");
            return;
        }

        ReplaceBrush(dict, brushKey, resolved.Value);
    }

    private static void SetBrushColorFromHex(ResourceDictionary dict, string brushKey, string hexColor)
    {
        if (!dict.Contains(brushKey))
            return;
        var color = (Color)ColorConverter.ConvertFromString(hexColor);
        ReplaceBrush(dict, brushKey, color);
    }

    /// <summary>
    /// Lookup order is the dictionary's own entry, then the application resources, then the
    /// dictionary's direct merged dictionaries, one level deep. For example, Galbevel.Color.Red
    /// held only in the swapped palette dictionary is found by the application lookup. A value that
    /// is not a Color, such as a brush, does not match.
    /// </summary>
    private static Color? FindColor(ResourceDictionary dict, string colorKey)
    {
        if (dict[colorKey] is Color c)
            return c;
        if (Application.Current?.Resources[colorKey] is Color appColor)
            return appColor;
        foreach (var nested in dict.MergedDictionaries)
        {
            if (nested[colorKey] is Color nestedColor)
                return nestedColor;
        }
        return null;
    }

    /// <summary>
    /// Writes fixed colours for older Color.* and Brush.* keys that are not derived from the
    /// palette dictionary; both theme branches set the same keys.
    /// </summary>
    private static void UpdateLegacyPalette(AppThemeKind effective)
    {
        var app = Application.Current;
        if (app == null)
            return;

        if (effective == AppThemeKind.GalbevelLight)
        {
            // SetColor adds or overwrites the key unconditionally, unlike the Brush.* updates
            // below, which skip keys that do not exist.
            SetColor(app.Resources, "Color.BackgroundMain", "#FFF0F2F5");
            SetColor(app.Resources, "Color.PanelSecondary", "#FFFFFFFF");
            SetColor(app.Resources, "Color.CardElevated", "#FFF8FAFC");
            SetColor(app.Resources, "Color.BorderSubtle", "#FFC5CFDC");
            SetColor(app.Resources, "Color.TextPrimary", "#FF1A2332");
            SetColor(app.Resources, "Color.TextSecondary", "#FF4A5A6E");
            SetColor(app.Resources, "Color.TextMuted", "#FF64748B");
            SetColor(app.Resources, "Color.Accent1", "#FF1565C0");
            SetColor(app.Resources, "Color.CurveMeasured", "#FF15803D");
            SetColor(app.Resources, "Color.CurveTarget", "#FF0D9488");
            SetColor(app.Resources, "Color.CurveSimulated", "#FFB45309");
            SetBrushColorFromHex(app.Resources, "Brush.SurfaceWell", "#FFF8FAFC");
            SetBrushColorFromHex(app.Resources, "Brush.TextPrimary", "#FF1A2332");
            SetBrushColorFromHex(app.Resources, "Brush.TextSecondary", "#FF4A5A6E");
            SetBrushColorFromHex(app.Resources, "Brush.TextMuted", "#FF64748B");
            SetBrushColorFromHex(app.Resources, "Brush.Accent1", "#FF1565C0");
        }
        else
        {
            SetColor(app.Resources, "Color.BackgroundMain", "#FF0F1115");
            SetColor(app.Resources, "Color.PanelSecondary", "#FF151922");
            SetColor(app.Resources, "Color.CardElevated", "#FF1B2130");
            SetColor(app.Resources, "Color.BorderSubtle", "#FF3A4458");
            SetColor(app.Resources, "Color.TextPrimary", "#FFF5F7FA");
            SetColor(app.Resources, "Color.TextSecondary", "#FFB8C4D6");
            SetColor(app.Resources, "Color.TextMuted", "#FF9BAEC2");
            SetColor(app.Resources, "Color.Accent1", "#FF3DA5FF");
            SetColor(app.Resources, "Color.CurveMeasured", "#FF32D74B");
            SetColor(app.Resources, "Color.CurveTarget", "#FF00E8E0");
            SetColor(app.Resources, "Color.CurveSimulated", "#FFFFB84D");
            SetBrushColorFromHex(app.Resources, "Brush.SurfaceWell", "#FF0C0E12");
            SetBrushColorFromHex(app.Resources, "Brush.TextPrimary", "#FFF5F7FA");
            SetBrushColorFromHex(app.Resources, "Brush.TextSecondary", "#FFB8C4D6");
            SetBrushColorFromHex(app.Resources, "Brush.TextMuted", "#FF9BAEC2");
            SetBrushColorFromHex(app.Resources, "Brush.Accent1", "#FF3DA5FF");
        }
    }

    /// <summary>
    /// Stores a Color value, not a brush, under the key; elements that reference the key by lookup
    /// see the new value.
    /// </summary>
    private static void SetColor(ResourceDictionary dict, string key, string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        dict[key] = color;
    }

    private static void LogTheme(string message)
    {
        // Every theme message carries the [Theme] prefix so it can be filtered in the UI log.
        DiagnosticLog.Ui($"[Theme] {message}");
    }
}
