/*
 * Checks the startup language, switching at run time and the completeness of the catalogs. The
 * localization layer holds process-wide state, so these tests share a collection and Dispose
 * restores Vietnamese. Some tests read real texts through Loc.T after PrepareForStartup or Apply.
 * The catalog tests load the embedded JSON for each culture and compare it with keys found by
 * scanning the source tree with regexes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MineLix.Models;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>
/// Start (job 1) and language switch (job 2): the saved language, the string catalogs embedded as
/// MineLix.Resources.strings.&lt;culture&gt;.json, and the lookup rules of LocalizationManager.
/// </summary>
[Collection(ProcessWideStateCollection.Name)]
public class StartLocalizationTests : IDisposable
{
    private static readonly string[] Cultures = { "vi-VN", "en-US" };

    // The process-wide language is put back to the default for other tests.
    public void Dispose() => LocalizationManager.Apply(AppLanguageKind.Vietnamese, raiseEvent: false);

    [Fact]
    public void SavedEnglishAtStartupThenSwitchToVietnameseChangesTheTexts()
    {
        // Passing the saved culture name makes English effective before any Apply call.
        LocalizationManager.PrepareForStartup("en-US");
        Assert.True(LocalizationManager.IsEnglishEffective);
        Assert.Equal("Settings", Loc.T("Settings_Title"));

        var raised = 0;
        // The handler is removed in finally, so a failing Apply cannot leave it attached to the
        // static event for later tests.
        EventHandler onChanged = (_, _) => raised++;
        LocalizationManager.LanguageChanged += onChanged;
        try
        {
            LocalizationManager.Apply(AppLanguageKind.Vietnamese);
        }
        finally
        {
            LocalizationManager.LanguageChanged -= onChanged;
        }

        // Exactly one LanguageChanged event is raised for an Apply with the default event flag.
        Assert.Equal(1, raised);
        Assert.Equal("vi-VN", LocalizationManager.EffectiveCulture.Name);
        Assert.Equal("Cài đặt", Loc.T("Settings_Title"));
    }

    [Theory]
    [InlineData(AppLanguageKind.English, "Delay 1.50 ms")]
    [InlineData(AppLanguageKind.Vietnamese, "Delay 1,50 ms")]
    public void ArgumentsAreFormattedInTheEffectiveCulture(AppLanguageKind language, string expected)
    {
        LocalizationManager.Apply(language, raiseEvent: false);

        // English uses a dot and Vietnamese a comma as the decimal separator, so 1.5 shows as 1.50
        // or 1,50.
        Assert.Equal(expected, Loc.T("ChartStatus_DelayMs", 1.5));
    }

    [Theory]
    [InlineData(AppLanguageKind.English)]
    [InlineData(AppLanguageKind.Vietnamese)]
    public void MissingKeyFallsBackToTheKeyItself(AppLanguageKind language)
    {
        LocalizationManager.Apply(language, raiseEvent: false);

        // Both the plain overload and the formatting overload return the key unchanged when no
        // catalog holds it.
        Assert.Equal("Start_NoSuchKey", Loc.T("Start_NoSuchKey"));
        Assert.Equal("Start_NoSuchKey", Loc.T("Start_NoSuchKey", 3));
    }

    [Fact]
    public void EveryKeyTheCodeUsesIsInBothCatalogs()
    {
        var keys = CollectKeysFromSource();
        foreach (BandSplMeasureMode mode in Enum.GetValues<BandSplMeasureMode>())
        {
            keys.Add(BandSplMeasureModePolicy.LocalizationKey(mode));
            keys.Add(BandSplMeasureModePolicy.TooltipKey(mode));
            keys.Add(BandSplMeasureModePolicy.UnitSuffixKey(mode));
        }

        // The lower bound fails the test if the scan found the wrong folder or too few files,
        // which would otherwise make the missing-key check pass with nothing to check.
        Assert.True(keys.Count > 400, $"only {keys.Count} keys found in src/");
        foreach (var culture in Cultures)
        {
            var catalog = LoadCatalog(culture);
            // A key present with an empty text counts as missing as well.
            var missing = keys.Where(k => !catalog.TryGetValue(k, out var text) || string.IsNullOrEmpty(text)).ToList();
            Assert.True(missing.Count == 0, $"{culture} lacks: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void BothCatalogsUseTheSamePlaceholdersPerKey()
    {
        var vi = LoadCatalog("vi-VN");
        var en = LoadCatalog("en-US");
        // Group 1 captures each placeholder's index and ignores any alignment or format after it,
        // so {0:F2} and {0} both give 0.
        var placeholder = new Regex(@"\{(\d+)[^}]*\}");
        // Distinct and ordered, so placeholders that are reordered or repeated still compare
        // equal; for example, "{1} {0} {0}" gives "0,1".
        static string Indices(Regex re, string s) =>
            string.Join(",", re.Matches(s).Select(m => m.Groups[1].Value).Distinct().Order());

        // The key sets must match first, because en[k] below would throw on a key that only the
        // Vietnamese catalog has.
        Assert.Equal(vi.Keys.Order(), en.Keys.Order());
        var differing = vi.Keys.Where(k => Indices(placeholder, vi[k]) != Indices(placeholder, en[k])).ToList();
        Assert.True(differing.Count == 0, string.Join(", ", differing));
    }

    private static Dictionary<string, string> LoadCatalog(string culture)
    {
        var name = $"MineLix.Resources.strings.{culture}.json";
        using var stream = typeof(LocalizationManager).Assembly.GetManifestResourceStream(name);
        // A missing resource gives a null stream, which fails here with the resource name.
        Assert.True(stream is not null, $"{name} is not embedded");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
    }

    /// <summary>
    /// Literal keys passed to Loc.T / GetString, keys named through L10nKeys, and key literals
    /// that are handed to Loc.T through a variable (errKey, ReasonKey, the palette's LocKey…).
    /// </summary>
    private static HashSet<string> CollectKeysFromSource()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first parent holding src/MineLix.csproj.
        // Reaching the root leaves dir null, which fails the next assertion.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "src", "MineLix.csproj")))
            dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir!.FullName, "src");

        // Group 1 takes a quoted literal with no quotes or backslashes inside it. Group 2 takes
        // the member name after L10nKeys., which is used as the key itself.
        var call = new Regex(@"(?:Loc\.T|LocalizationManager\.GetString|\bGetString)\(\s*(?:""([^""\\]+)""|L10nKeys\.(\w+))");
        // Quoted strings with one of these prefixes count as keys wherever they appear, which
        // catches keys handed over through variables.
        var keyLike = new Regex(@"""((?:FullSubAlign|PhaseMatch|BandSpl|MultiSpl|SweepQuality|GalbevelMeasure)_[A-Za-z0-9_]+)""");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            // Files under any obj folder are skipped.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
                continue;
            var text = File.ReadAllText(file);
            foreach (Match m in call.Matches(text))
                keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            foreach (Match m in keyLike.Matches(text))
                keys.Add(m.Groups[1].Value);
        }

        return keys;
    }
}
