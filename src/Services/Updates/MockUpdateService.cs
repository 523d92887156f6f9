/*
 * Simulates an update check after a short cancellable delay: the beta channel always reports a
 * fixed newer build, and every other channel reports that the current version is the latest.
 */
namespace MineLix.Services.Updates;

/// <summary>
/// Mock update connector.
/// </summary>
public sealed class MockUpdateService : IUpdateService
{
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        UpdateChannel channel,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        // Cancelling the token during the delay ends the call with a cancellation exception
        // instead of a result.
        await Task.Delay(220, cancellationToken).ConfigureAwait(false);

        if (channel == UpdateChannel.Beta)
        {
            return new UpdateCheckResult
            {
                Channel = channel,
                CurrentVersion = currentVersion,
                HasUpdate = true,
                LatestVersion = "1.1.0-beta.1",
                DownloadUrl = "https://audio-vendor.example/downloads",
                Message = "Mock: beta build available."
            };
        }

        return new UpdateCheckResult
        {
            Channel = channel,
            CurrentVersion = currentVersion,
            HasUpdate = false,
            LatestVersion = currentVersion,
            DownloadUrl = null,
            Message = "Mock: stable channel is up to date."
        };
    }
}
