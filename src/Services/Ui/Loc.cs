namespace MineLix.Services.Ui;

/// <summary>Localized UI strings from <see cref="LocalizationManager"/> resource dictionaries.</summary>
public static class Loc
{
    /// <summary>
    /// Lookup and missing-key handling belong to LocalizationManager.
    /// </summary>
    public static string T(string key) => LocalizationManager.GetString(key);

    public static string T(string key, params object[] args) => LocalizationManager.GetString(key, args);
}
