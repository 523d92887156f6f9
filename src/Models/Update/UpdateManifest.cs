using System.Text.Json.Serialization;

namespace MineLix.Models.Update;

/// <summary>
/// The release manifest (update.json) that the update check downloads from
/// UpdateSettings.ManifestUrl. ProductId and Channel must match the installed build; Sha256 is
/// the installer's SHA-256 as 64 hex digits.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    /// <summary>Shown as given, e.g. "2025-03-01".</summary>
    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = [];
}
