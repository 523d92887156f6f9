namespace MineLix.Services.Ui;

/// <summary>Official public URLs for the About tab (no tracking, no analytics).</summary>
public static class AboutExternalLinks
{
    /// <summary>
    /// All three links share one host, so a domain change edits every constant here.
    /// </summary>
    public const string OfficialWebsiteUrl = "https://vendor-home.example";

    public const string UserGuideUrl = "https://vendor-home.example/huong-dan-su-dung.html";

    public const string SupportUrl = "https://vendor-home.example/lien-he-ho-tro.html";
}
