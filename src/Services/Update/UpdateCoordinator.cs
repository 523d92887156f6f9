using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using MineLix.Models.Update;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Update;

/// <summary>
/// Process-wide update check: reads the release manifest, compares its version with the running
/// one and keeps the outcome as <see cref="LastSnapshot"/>. Automatic and manual checks share it,
/// and a check requested while one is running joins the running one.
/// </summary>
public sealed class UpdateCoordinator
{
    public static UpdateCoordinator Instance { get; } = new();

    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly object _gate = new();
    private Task<UpdateDiagnosticsSnapshot>? _running;

    public UpdateCoordinator()
    {
        LastSnapshot = UpdateDiagnosticsSnapshot.NotChecked(UpdateSettings.CreateDefault());
    }

    public UpdateDiagnosticsSnapshot LastSnapshot { get; private set; }

    public bool IsChecking
    {
        get
        {
            lock (_gate)
                return _running is { IsCompleted: false };
        }
    }

    /// <summary>
    /// Raised when a check starts (isChecking true, previous snapshot) and when it ends. It may be
    /// raised off the UI thread.
    /// </summary>
    public event Action<UpdateDiagnosticsSnapshot, bool>? SnapshotChanged;

    public Task<UpdateDiagnosticsSnapshot> CheckAsync(UpdateCheckSource source, UpdateSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            if (_running is { IsCompleted: false })
                return _running;
            _running = RunCheckAsync(source, settings);
            return _running;
        }
    }

    private async Task<UpdateDiagnosticsSnapshot> RunCheckAsync(UpdateCheckSource source, UpdateSettings settings)
    {
        // Leave the caller's context first, so the lock in CheckAsync is released before any
        // handler runs.
        await Task.Yield();
        SnapshotChanged?.Invoke(LastSnapshot, true);
        DiagnosticLog.Update($"check started source={source} channel={settings.Channel} current={settings.CurrentVersion}");

        UpdateDiagnosticsSnapshot result;
        try
        {
            result = await EvaluateAsync(source, settings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            result = Finish(source, settings, UpdateCheckStatus.Failed, "network", null);
            DiagnosticLog.Update("check failed unexpected=" + ex.Message);
        }

        LastSnapshot = result;
        DiagnosticLog.Update(
            $"check done status={result.Status} latest={result.LatestVersion ?? "-"} reason={result.ErrorReason ?? "-"} probe={result.DownloadProbeError ?? "-"}");
        SnapshotChanged?.Invoke(result, false);
        return result;
    }

    private static async Task<UpdateDiagnosticsSnapshot> EvaluateAsync(UpdateCheckSource source, UpdateSettings settings)
    {
        var (json, failure) = await ReadManifestTextAsync(settings).ConfigureAwait(false);
        if (failure != null)
            return Finish(source, settings, UpdateCheckStatus.Failed, failure, null);
        if (string.IsNullOrWhiteSpace(json))
            return Finish(source, settings, UpdateCheckStatus.Failed, "empty_manifest", null);

        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, ManifestJsonOptions);
        }
        catch (JsonException)
        {
            return Finish(source, settings, UpdateCheckStatus.Failed, "invalid_json", null);
        }

        if (manifest == null)
            return Finish(source, settings, UpdateCheckStatus.Failed, "empty_manifest", null);
        manifest.Notes ??= [];
        if (string.IsNullOrWhiteSpace(manifest.LatestVersion))
            return Finish(source, settings, UpdateCheckStatus.Failed, "invalid_json", manifest);

        // The product must be named and match; a manifest without a channel serves any channel.
        if (!string.Equals(manifest.ProductId?.Trim(), settings.ProductId, StringComparison.OrdinalIgnoreCase))
            return Finish(source, settings, UpdateCheckStatus.ProductMismatch, "product_mismatch", manifest);
        if (!string.IsNullOrWhiteSpace(manifest.Channel)
            && !string.Equals(manifest.Channel.Trim(), settings.Channel, StringComparison.OrdinalIgnoreCase))
        {
            return Finish(source, settings, UpdateCheckStatus.ChannelMismatch, "channel_mismatch", manifest);
        }

        if (!UpdateVersionHelper.IsNewer(manifest.LatestVersion, settings.CurrentVersion))
            return Finish(source, settings, UpdateCheckStatus.UpToDate, null, manifest);

        var probeError = await ProbeDownloadAsync(manifest.DownloadUrl, settings).ConfigureAwait(false);
        return Finish(source, settings, UpdateCheckStatus.Available, null, manifest) with { DownloadProbeError = probeError };
    }

    /// <summary>
    /// The one place the manifest location is read: the local debug file when the settings allow
    /// it, otherwise an HTTP GET of ManifestUrl. Returns the text or a failure code.
    /// </summary>
    private static async Task<(string? Json, string? Failure)> ReadManifestTextAsync(UpdateSettings settings)
    {
        if (settings.AllowLocalManifestForDebug)
        {
            var path = Path.IsPathRooted(settings.LocalManifestPath)
                ? settings.LocalManifestPath
                : Path.Combine(AppContext.BaseDirectory, settings.LocalManifestPath);
            if (!File.Exists(path))
                return (null, "manifest_404");
            return (await File.ReadAllTextAsync(path).ConfigureAwait(false), null);
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, settings.TimeoutSeconds)));
        try
        {
            using var response = await Http.GetAsync(settings.ManifestUrl, cts.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "manifest_404");
            if (!response.IsSuccessStatusCode)
                return (null, "http_" + (int)response.StatusCode);
            return (await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException)
        {
            return (null, "timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            DiagnosticLog.Update("manifest fetch failed " + ex.Message);
            return (null, "network");
        }
    }

    /// <summary>
    /// Asks the server for the installer's headers so a missing file is reported before the
    /// user starts the download. Null means the installer looks reachable.
    /// </summary>
    private static async Task<string?> ProbeDownloadAsync(string? downloadUrl, UpdateSettings settings)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl)
            || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return "download_404";
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, settings.TimeoutSeconds)));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return "download_404";
            // Some servers refuse HEAD; that says nothing about the file itself.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.MethodNotAllowed)
                return "http_" + (int)response.StatusCode;
            return null;
        }
        catch (OperationCanceledException)
        {
            return "timeout";
        }
        catch (HttpRequestException)
        {
            return "network";
        }
    }

    private static UpdateDiagnosticsSnapshot Finish(
        UpdateCheckSource source,
        UpdateSettings settings,
        UpdateCheckStatus status,
        string? errorReason,
        UpdateManifest? manifest) =>
        UpdateDiagnosticsSnapshot.NotChecked(settings) with
        {
            Source = source,
            LastCheckedUtc = DateTimeOffset.UtcNow,
            Status = status,
            ErrorReason = errorReason,
            ManifestProductId = manifest?.ProductId,
            LatestVersion = string.IsNullOrWhiteSpace(manifest?.LatestVersion) ? null : manifest.LatestVersion.Trim(),
            Manifest = manifest,
        };
}
