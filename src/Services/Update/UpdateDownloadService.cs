/*
 * Streams the manifest's installer over HTTP into a ".partial" file, reporting progress after each
 * chunk, and renames the file to the installer path once the byte count checks out. Every outcome
 * comes back as an UpdateDownloadResult rather than an exception: policy or URL refusals, HTTP
 * status, truncation, timeout, user cancellation, network and file errors each map to one reason
 * code. Each failure path after the response starts deletes the partial file.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using MineLix.Models.Update;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Update;

/// <summary>
/// Downloads the installer named by the manifest into the updates folder. The bytes go to a
/// ".partial" file that is renamed to the installer name only when the download is complete; the
/// caller verifies the SHA-256 afterwards.
/// </summary>
public sealed class UpdateDownloadService
{
    /// <summary>
    /// No client-wide timeout; each download gets its own limit from settings through the linked
    /// token below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<UpdateDownloadResult> DownloadInstallerAsync(
        UpdateManifest manifest,
        UpdateSettings settings,
        IProgress<UpdateDownloadProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        // Refused before any folder or network work, so nothing is written when the SHA-256 policy
        // says no.
        if (!UpdateSha256Policy.CanStartDownload(settings, manifest.Sha256))
        {
            DiagnosticLog.Update("download refused reason=missing_sha256");
            return UpdateDownloadResult.Failed("missing_sha256");
        }

        // A URL that does not parse as absolute is reported with the same code as a missing file.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri))
            return UpdateDownloadResult.Failed("download_404");

        var partialPath = UpdatePathsHelper.BuildPartialPath(manifest.LatestVersion);
        var installerPath = UpdatePathsHelper.BuildInstallerPath(manifest.LatestVersion);
        // A zero or negative setting is raised to one second, e.g. 0 gives a 1 s limit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, settings.DownloadTimeoutSeconds)));
        // Fires on either the caller's cancellation or the timeout; the OperationCanceledException
        // handler tells them apart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        DiagnosticLog.Update($"download started url={uri} target={installerPath}");

        try
        {
            Directory.CreateDirectory(UpdatePathsHelper.GetUpdatesDirectory());
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed in
            // chunks instead of buffered whole in memory.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return UpdateDownloadResult.Failed("download_404");
            if (!response.IsSuccessStatusCode)
            {
                DiagnosticLog.Update($"download failed http={(int)response.StatusCode}");
                return UpdateDownloadResult.Failed("http_error");
            }

            // Null when the server sends no length; progress then shows 0 % and the truncation
            // check below is skipped.
            long? total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false))
            await using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                // A first report at zero lets the UI show the download as started before any bytes
                // arrive.
                progress?.Report(new UpdateDownloadProgressReport(0, total));
                while ((read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                    received += read;
                    progress?.Report(new UpdateDownloadProgressReport(received, total));
                }

                // With a known length a short body fails, e.g. 1000 expected and 800 received
                // gives "network" and the partial file is removed.
                if (total is > 0 && received != total)
                {
                    DiagnosticLog.Update($"download truncated received={received} expected={total}");
                    return FailAndClean(partialPath, "network");
                }
            }

            // Runs only after both streams are disposed, so the file is flushed and closed;
            // overwrite replaces an earlier installer of the same version.
            File.Move(partialPath, installerPath, overwrite: true);
            DiagnosticLog.Update("download completed path=" + installerPath);
            return UpdateDownloadResult.Completed(installerPath);
        }
        catch (OperationCanceledException)
        {
            // Only the caller's token counts as a user cancel; any other cancellation here is the
            // download timeout.
            if (cancellationToken.IsCancellationRequested)
            {
                TryDelete(partialPath);
                DiagnosticLog.Update("download canceled");
                return UpdateDownloadResult.Canceled();
            }

            return FailAndClean(partialPath, "timeout");
        }
        catch (HttpRequestException ex)
        {
            DiagnosticLog.Update("download failed network=" + ex.Message);
            return FailAndClean(partialPath, "network");
        }
        catch (IOException ex)
        {
            DiagnosticLog.Update("download failed io=" + ex.Message);
            return FailAndClean(partialPath, "io_error");
        }
        catch (UnauthorizedAccessException ex)
        {
            DiagnosticLog.Update("download failed io=" + ex.Message);
            return FailAndClean(partialPath, "io_error");
        }
    }

    private static UpdateDownloadResult FailAndClean(string partialPath, string reason)
    {
        TryDelete(partialPath);
        return UpdateDownloadResult.Failed(reason);
    }

    /// <summary>
    /// Best-effort removal: a locked or protected file is left in place instead of turning a
    /// failure result into an exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // A partial file that cannot be removed is overwritten by the next attempt.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
