/*
 * Holds one update check outcome; channel, current version and the update flag must be set on
 * creation, while Message defaults to empty.
 */
namespace MineLix.Services.Updates;

public sealed class UpdateCheckResult
{
    public required UpdateChannel Channel { get; init; }
    public required string CurrentVersion { get; init; }
    public required bool HasUpdate { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string Message { get; init; } = string.Empty;
}
