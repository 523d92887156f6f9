/*
 * Drives UpdateCoordinator against a manifest read from a local file, through the
 * AllowLocalManifestForDebug and LocalManifestPath settings. This way version comparison, product
 * and channel checks and failure reasons run without a network. It also checks
 * UpdateIntegrityService hashing and deletion, the download service's refusal of a bad hash before
 * any request, and the channel chosen for the build.
 */
using MineLix.Services.Update;

namespace MineLix.Tests;

/// <summary>Update check and download verification (job 22), about/help channel (job 23).</summary>
public class AppUpdateTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// Writes the JSON to the same update.json path on each call, so a test calling it twice
    /// overwrites the earlier manifest.
    /// </summary>
    private UpdateSettings LocalManifest(string json, string currentVersion = "1.2.0")
    {
        var path = _tmp.File("update.json");
        File.WriteAllText(path, json);
        var settings = UpdateSettings.CreateDefault();
        settings.CurrentVersion = currentVersion;
        settings.AllowLocalManifestForDebug = true;
        settings.LocalManifestPath = path;
        return settings;
    }

    /// <summary>
    /// Defaults give the accepted product id and an empty channel, so a caller changes just the
    /// field under test. The download address is not a web address, which the check-only tests
    /// never use.
    /// </summary>
    private static string Manifest(string version, string product = "toolsanalyzer", string channel = "") =>
        $$"""
        {
          "productId": "{{product}}",
          "channel": "{{channel}}",
          "latestVersion": "{{version}}",
          "title": "Galbevel Tools Analyzer",
          "releaseDate": "2026-11-02",
          "downloadUrl": "not-a-web-address",
          "sha256": "{{new string('a', 64)}}",
          "notes": [ "Faster sweep analysis" ]
        }
        """;

    /// <summary>
    /// Rows pair latest with current. A pre-release current is older than the same release, and a
    /// pre-release latest is not newer than its release. An older latest is reported as UpToDate,
    /// not offered as a downgrade.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.2.0", UpdateCheckStatus.UpToDate)]
    [InlineData("1.2.0-beta.2", "1.2.0", UpdateCheckStatus.UpToDate)]
    [InlineData("1.2.0", "1.2.0-beta.2", UpdateCheckStatus.Available)]
    [InlineData("1.1.9", "1.2.0", UpdateCheckStatus.UpToDate)]
    public async Task OnlyAStrictlyNewerVersionCounts(string latest, string current, UpdateCheckStatus expected)
    {
        var settings = LocalManifest(Manifest(latest), current);

        var result = await new UpdateCoordinator().CheckAsync(UpdateCheckSource.Auto, settings);

        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task ManifestOfAnotherProductOrChannelIsRefused()
    {
        var coordinator = new UpdateCoordinator();

        var product = await coordinator.CheckAsync(UpdateCheckSource.Manual, LocalManifest(Manifest("9.0.0", product: "othertool")));
        Assert.Equal(UpdateCheckStatus.ProductMismatch, product.Status);
        Assert.False(product.IsUpdateAvailable);

        var settings = LocalManifest(Manifest("9.0.0", channel: "nightly"));
        var channel = await coordinator.CheckAsync(UpdateCheckSource.Manual, settings);
        Assert.Equal(UpdateCheckStatus.ChannelMismatch, channel.Status);
    }

    /// <summary>
    /// An empty file gives empty_manifest, while truncated JSON and a manifest with only productId
    /// both give invalid_json, so a missing latestVersion counts as unreadable.
    /// </summary>
    [Theory]
    [InlineData("", "empty_manifest")]
    [InlineData("{ \"latestVersion\": ", "invalid_json")]
    [InlineData("{ \"productId\": \"toolsanalyzer\" }", "invalid_json")]
    public async Task UnreadableManifestFailsWithItsReason(string json, string reason)
    {
        var coordinator = new UpdateCoordinator();
        UpdateDiagnosticsSnapshot? raised = null;
        // The handler keeps only the snapshot raised when checking ends, which must be the same
        // instance that is returned and stored as LastSnapshot.
        coordinator.SnapshotChanged += (s, checking) => { if (!checking) raised = s; };

        var result = await coordinator.CheckAsync(UpdateCheckSource.Manual, LocalManifest(json));

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Equal(reason, result.ErrorReason);
        Assert.Same(result, raised);
        Assert.Same(result, coordinator.LastSnapshot);
    }

    [Fact]
    public async Task MissingLocalManifestReportsNotFound()
    {
        var settings = UpdateSettings.CreateDefault();
        settings.AllowLocalManifestForDebug = true;
        settings.LocalManifestPath = _tmp.File("absent.json");

        var result = await new UpdateCoordinator().CheckAsync(UpdateCheckSource.Manual, settings);

        Assert.Equal("manifest_404", result.ErrorReason);
        Assert.Contains("update.json", UpdateStatusMessages.BuildStatusMessage(result.Status, result.ErrorReason, null, null));
    }

    [Fact]
    public async Task InstallerWithWrongHashIsRejectedAndDeleted()
    {
        var installer = _tmp.File("setup.exe");
        await File.WriteAllBytesAsync(installer, new byte[] { 1, 2, 3, 4 });
        var good = UpdateIntegrityService.ComputeSha256Hex(installer);

        // The expected hash is passed in lower case, so the comparison must accept that case
        // whatever case ComputeSha256Hex returns.
        var pass = await new UpdateIntegrityService().VerifySha256Async(installer, good.ToLowerInvariant());
        Assert.Equal(UpdateIntegrityStatus.Pass, pass.Status);

        var mismatch = await new UpdateIntegrityService().VerifySha256Async(installer, new string('0', 64), deleteOnMismatch: true);
        Assert.Equal(UpdateIntegrityStatus.Mismatch, mismatch.Status);
        Assert.False(File.Exists(installer));
    }

    [Fact]
    public async Task DownloadWithoutValidShaIsRefusedBeforeAnyRequest()
    {
        var manifest = new MineLix.Models.Update.UpdateManifest
        {
            LatestVersion = "2.0.0",
            DownloadUrl = "https://downloads.invalid/setup.exe",
            Sha256 = "abc",
        };

        // The reserved .invalid domain never resolves, so a missing_sha256 result shows the
        // three-character hash was refused before any request was made.
        var result = await new UpdateDownloadService().DownloadInstallerAsync(manifest, UpdateSettings.CreateDefault(), null, CancellationToken.None);

        Assert.Equal(UpdateDownloadStatus.Failed, result.Status);
        Assert.Equal("missing_sha256", result.FailureReason);
    }

    [Fact]
    public void BuildChannelPointsTheManifestAtThatChannel()
    {
        var settings = UpdateSettings.CreateDefault();
        // The expected channel follows IsBetaBuild, so the test holds for both beta and stable
        // builds.
        var expected = UpdateChannelResolver.IsBetaBuild() ? UpdateChannelResolver.BetaChannel : UpdateChannelResolver.StableChannel;

        Assert.Equal(expected, settings.Channel);
        Assert.Contains("/" + expected + "/update.json", settings.ManifestUrl);
    }
}
