/*
 * Loads the vi-VN and en-US string tables once and serves UI text in the chosen language, falling
 * back to Vietnamese. Each table comes from an embedded JSON resource or a sidecar file. The
 * stored setting is parsed into a language kind and resolved to an effective culture:
 * FollowWindows becomes English only when the Windows UI language is English. That culture is then
 * set as the current and default thread UI culture. PrepareForStartup does this without logging or
 * raising events. Apply does the same at runtime, logs the switch and can raise LanguageChanged.
 * Every entry point loads the catalog first, so no call order is required.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using MineLix.Services.Diagnostics;
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class LocalizationManager
{
    private static readonly CultureInfo VietnameseCulture = CultureInfo.GetCultureInfo("vi-VN");
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Maps a culture name to its key/value table. It is filled once by EnsureCatalogLoaded and
    /// never cleared. A culture whose file could not be loaded still gets an empty table.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Catalog =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Vietnamese is the default until PrepareForStartup or Apply runs.
    /// </summary>
    private static AppLanguageKind _selectedLanguage = AppLanguageKind.Vietnamese;
    private static CultureInfo _effectiveCulture = VietnameseCulture;

    /// <summary>Raised after <see cref="Apply"/> switches localization.</summary>
    public static event EventHandler? LanguageChanged;

    public static AppLanguageKind SelectedLanguage => _selectedLanguage;

    public static CultureInfo EffectiveCulture => _effectiveCulture;

    /// <summary>
    /// Compares culture names case-insensitively, so this is also true when FollowWindows has
    /// resolved to English.
    /// </summary>
    public static bool IsEnglishEffective =>
        string.Equals(_effectiveCulture.Name, EnglishCulture.Name, StringComparison.OrdinalIgnoreCase);

    public static void PrepareForStartup(string? appLanguageName)
    {
        EnsureCatalogLoaded();
        _selectedLanguage = ParseLanguageName(appLanguageName);
        _effectiveCulture = ResolveEffectiveCulture(_selectedLanguage);
        ApplyThreadCulture(_effectiveCulture);
    }

    /// <summary>Switch UI culture without restart.</summary>
    public static void Apply(AppLanguageKind selectedLanguage, bool raiseEvent = true)
    {
        EnsureCatalogLoaded();
        _selectedLanguage = selectedLanguage;
        _effectiveCulture = ResolveEffectiveCulture(selectedLanguage);
        ApplyThreadCulture(_effectiveCulture);

        DiagnosticLog.Ui(
            "[Localization] languageChanged effective=" + _effectiveCulture.Name +
            " selected=" + FormatLanguageStorageName(selectedLanguage));

        // Passing false switches the culture without notifying subscribers.
        if (raiseEvent)
            LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Lookup key with optional format args (uses effective culture).</summary>
    public static string GetString(string key, params object[] args)
    {
        EnsureCatalogLoaded();
        // Looks in the effective culture, then in vi-VN. For example, with English effective and a
        // key present only in vi-VN, the Vietnamese text is returned. If the key is missing from
        // both tables, the key itself is returned and logged.
        if (!TryGetLocalizedValue(_effectiveCulture.Name, key, out var raw) &&
            !TryGetLocalizedValue(VietnameseCulture.Name, key, out raw))
        {
            DiagnosticLog.Ui("[Localization] missingKey=" + key + " fallback=vi-VN");
            return key;
        }

        // Without arguments, the raw text is returned unformatted, so braces in it stay literal.
        // With arguments, the text must be a valid composite format string.
        if (args is not { Length: > 0 })
            return raw;

        return string.Format(_effectiveCulture, raw, args);
    }

    /// <summary>
    /// Empty or whitespace input gives Vietnamese. Next, enum member names are tried
    /// case-insensitively, then culture codes. For example, "EN-US" and "en" map to English, and
    /// "fr" falls back to Vietnamese.
    /// </summary>
    public static AppLanguageKind ParseLanguageName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return AppLanguageKind.Vietnamese;

        if (Enum.TryParse<AppLanguageKind>(name, ignoreCase: true, out var parsed))
            return parsed;

        return name.ToUpperInvariant() switch
        {
            "VI-VN" or "VI" => AppLanguageKind.Vietnamese,
            "EN-US" or "EN" => AppLanguageKind.English,
            "FOLLOWWINDOWS" => AppLanguageKind.FollowWindows,
            _ => AppLanguageKind.Vietnamese
        };
    }

    /// <summary>
    /// Each value returned here is read back by ParseLanguageName as the same kind.
    /// </summary>
    public static string FormatLanguageStorageName(AppLanguageKind language) =>
        language switch
        {
            AppLanguageKind.English => "en-US",
            AppLanguageKind.FollowWindows => "FollowWindows",
            _ => "vi-VN"
        };

    public static string FormatLanguageDisplay(AppLanguageKind language) =>
        language switch
        {
            AppLanguageKind.English => GetString("Settings_LangEnglish"),
            AppLanguageKind.FollowWindows => GetString("Settings_LangFollowWindows"),
            _ => GetString("Settings_LangVietnamese")
        };

    private static bool TryGetLocalizedValue(string cultureName, string key, out string value)
    {
        value = string.Empty;
        if (!Catalog.TryGetValue(cultureName, out var dictionary))
            return false;
        // An empty value counts as missing, so the lookup falls back to the next culture.
        if (!dictionary.TryGetValue(key, out var found) || string.IsNullOrEmpty(found))
            return false;
        value = found;
        return true;
    }

    private static CultureInfo ResolveEffectiveCulture(AppLanguageKind selected) =>
        selected switch
        {
            AppLanguageKind.English => EnglishCulture,
            AppLanguageKind.FollowWindows => ResolveWindowsUiCulture(),
            _ => VietnameseCulture
        };

    private static CultureInfo ResolveWindowsUiCulture()
    {
        try
        {
            // Any UI language other than English, or an exception while reading the culture,
            // resolves to Vietnamese.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                .Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                return EnglishCulture;
            }
        }
        catch
        {
            // Fall through to Vietnamese default.
        }

        return VietnameseCulture;
    }

    private static void ApplyThreadCulture(CultureInfo culture)
    {
        // Only the UI culture is changed. The formatting culture stays as it was, which is why
        // GetString passes the effective culture to string.Format explicitly.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    private static void EnsureCatalogLoaded()
    {
        // LoadCultureFile always adds an entry, so after the first load Count is 2 even if both
        // files were missing, and loading is not retried.
        if (Catalog.Count > 0)
            return;

        LoadCultureFile(VietnameseCulture.Name);
        LoadCultureFile(EnglishCulture.Name);
    }

    private static void LoadCultureFile(string cultureName)
    {
        var dictionary = TryLoadCultureDictionary(cultureName);
        Catalog[cultureName] = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static Dictionary<string, string>? TryLoadCultureDictionary(string cultureName)
    {
        var resourceName = $"MineLix.Resources.strings.{cultureName}.json";
        // The embedded resource takes precedence. The sidecar file is tried only when no resource
        // with this name exists.
        using (var embedded = ResourceAssembly.GetManifestResourceStream(resourceName))
        {
            if (embedded is not null)
                return ParseCultureJson(embedded);
        }

        // The sidecar path is Resources/strings.<culture>.json under the application base
        // directory.
        var sidecarPath = Path.Combine(AppContext.BaseDirectory, "Resources", $"strings.{cultureName}.json");
        if (File.Exists(sidecarPath))
        {
            try
            {
                using var stream = File.OpenRead(sidecarPath);
                return ParseCultureJson(stream);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Ui("[Localization] loadFileFailed culture=" + cultureName + " exception=" + ex.Message);
            }
        }

        // Reached both when the sidecar file is absent and when reading or parsing it threw.
        DiagnosticLog.Ui("[Localization] missingCatalog culture=" + cultureName);
        return null;
    }

    private static Dictionary<string, string> ParseCultureJson(Stream stream)
    {
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        // The JSON must be a flat object of string values. A literal null yields an empty table.
        var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ??
                     new Dictionary<string, string>(StringComparer.Ordinal);
        // Copies the entries into a dictionary that uses an ordinal key comparer.
        return new Dictionary<string, string>(parsed, StringComparer.Ordinal);
    }

    private static readonly Assembly ResourceAssembly = typeof(LocalizationManager).Assembly;
}
