using System.Text;
using MineLix.Models.Update;

namespace MineLix.Services.Update;

/// <summary>
/// State of the last update check as the About panel shows it. LastCheckedUtc is null until a
/// check has finished; Manifest is set whenever a manifest was read, even when it is not newer.
/// </summary>
public sealed record UpdateDiagnosticsSnapshot
{
    public string CurrentVersion { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public string ManifestUrl { get; init; } = string.Empty;
    public string AppProductId { get; init; } = string.Empty;
    public string? ManifestProductId { get; init; }
    public UpdateCheckSource? Source { get; init; }
    public DateTimeOffset? LastCheckedUtc { get; init; }
    public UpdateCheckStatus Status { get; init; }
    public string? ErrorReason { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadProbeError { get; init; }
    public UpdateManifest? Manifest { get; init; }

    public bool IsUpdateAvailable => Status == UpdateCheckStatus.Available;

    /// <summary>A snapshot for the given settings before any check has run.</summary>
    public static UpdateDiagnosticsSnapshot NotChecked(UpdateSettings settings) =>
        new()
        {
            CurrentVersion = settings.CurrentVersion,
            Channel = settings.Channel,
            ManifestUrl = settings.ManifestUrl,
            AppProductId = settings.ProductId,
        };

    public string BuildDiagnosticsClipboardText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Update diagnostics");
        sb.AppendLine("Current version: " + CurrentVersion);
        sb.AppendLine("Channel: " + Channel);
        sb.AppendLine("Manifest: " + ManifestUrl);
        sb.AppendLine("Product ID: " + AppProductId);
        sb.AppendLine("Manifest product ID: " + (ManifestProductId ?? "—"));
        sb.AppendLine("Source: " + (Source?.ToString() ?? "—"));
        sb.AppendLine("Last checked: " + UpdateStatusMessages.FormatLastChecked(LastCheckedUtc));
        sb.AppendLine("Status: " + Status);
        sb.AppendLine("Latest version: " + (LatestVersion ?? "—"));
        sb.AppendLine("Error: " + (ErrorReason ?? "—"));
        sb.AppendLine("Download probe: " + (DownloadProbeError ?? "ok"));
        sb.Append("Message: " + (LastCheckedUtc == null
            ? UpdateStatusMessages.NotChecked
            : UpdateStatusMessages.BuildStatusMessage(Status, ErrorReason, LatestVersion, DownloadProbeError)));
        return sb.ToString();
    }
}
