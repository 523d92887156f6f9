namespace MineLix.Services.Ui;

/// <summary>
/// User-visible branding only. Does not change storage, license/validate, or manifest product IDs.
/// </summary>
public static class AppBranding
{
    /// <summary>
    /// ProductSplashTitle and ProductLoadingLine repeat this name, so a rename touches all three.
    /// </summary>
    public const string ProductDisplayName = "Galbevel Tools Analyzer Beta";

    public const string ProductSplashTitle = "GALBEVEL TOOLS ANALYZER BETA";

    public const string ProductLoadingLine = "Loading Galbevel Tools Analyzer Beta...";

    /// <summary>Assembly / executable stem — not user data folder.</summary>
    public const string AssemblyOutputName = "MineLixBeta";
}
