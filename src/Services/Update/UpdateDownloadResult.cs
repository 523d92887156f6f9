namespace MineLix.Services.Update;

/// <summary>
/// Outcome of an installer download. InstallerPath is set only for Completed; FailureReason only
/// for Failed ("missing_sha256", "download_404", "http_error", "timeout", "network", "io_error").
/// </summary>
public sealed record UpdateDownloadResult(UpdateDownloadStatus Status, string? InstallerPath, string? FailureReason)
{
    public static UpdateDownloadResult Completed(string installerPath) => new(UpdateDownloadStatus.Completed, installerPath, null);

    public static UpdateDownloadResult Failed(string reason) => new(UpdateDownloadStatus.Failed, null, reason);

    public static UpdateDownloadResult Canceled() => new(UpdateDownloadStatus.Canceled, null, "canceled");
}
