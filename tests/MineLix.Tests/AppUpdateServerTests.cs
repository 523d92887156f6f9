/*
 * Runs the update check and installer download end to end against an UpdateServer on loopback. The
 * constructor redirects the updates directory, starts the server on a free port, and builds
 * UpdateSettings while the manifest-URL environment variable names the server. Publish then writes
 * a package and a manifest template into the served folder before each check.
 */
using System.Net;
using System.Net.Sockets;
using MineLix.Services.Update;
using UpdateServerStub;

namespace MineLix.Tests;

/// <summary>The update check and download (job 22) against the update server stand-in on loopback.</summary>
[Collection(ProcessWideStateCollection.Name)]
public class AppUpdateServerTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _served;
    private readonly UpdateServer _server;
    private readonly UpdateSettings _settings;

    public AppUpdateServerTests()
    {
        _served = Directory.CreateDirectory(_tmp.File("served")).FullName;
        UpdatePathsHelper.SetUpdatesDirectoryForTests(_tmp.File("updates"));

        // Binding port 0 lets the OS pick a free port; the probe is stopped so UpdateServer can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new UpdateServer(_served, port);
        _server.Start();

        // The settings the app builds, pointed at the stand-in by the environment.
        Environment.SetEnvironmentVariable(UpdateSettings.ManifestUrlEnvironmentVariable, _server.ManifestUrl);
        try
        {
            _settings = UpdateSettings.CreateDefault();
        }
        finally
        {
            // Clearing the variable in finally keeps the override from reaching other tests even
            // if CreateDefault throws; the settings keep the URL they read, as the first test
            // asserts.
            Environment.SetEnvironmentVariable(UpdateSettings.ManifestUrlEnvironmentVariable, null);
        }

        _settings.CurrentVersion = "1.2.0";
    }

    public void Dispose()
    {
        _server.Dispose();
        UpdatePathsHelper.SetUpdatesDirectoryForTests(null);
        _tmp.Dispose();
    }

    private string Publish(string version, byte[] package)
    {
        var name = $"Setup_{version}.exe";
        File.WriteAllBytes(Path.Combine(_served, name), package);
        // The template names the package file but carries no hash or download address, yet the
        // check below is expected to return a manifest whose hash verifies the downloaded bytes.
        File.WriteAllText(Path.Combine(_served, UpdateServer.TemplateFileName), $$"""
            { "productId": "toolsanalyzer", "channel": "{{_settings.Channel}}", "latestVersion": "{{version}}",
              "releaseDate": "2026-12-01", "notes": [ "Faster sweeps" ], "package": "{{name}}" }
            """);
        return Path.Combine(_served, name);
    }

    private Task<UpdateDiagnosticsSnapshot> CheckAsync() =>
        new UpdateCoordinator().CheckAsync(UpdateCheckSource.Manual, _settings);

    private Task<UpdateDownloadResult> DownloadAsync(UpdateDiagnosticsSnapshot check) =>
        new UpdateDownloadService().DownloadInstallerAsync(check.Manifest!, _settings, null, CancellationToken.None);

    [Fact]
    public async Task NewerVersionIsFoundAndItsPackageDownloadsAndVerifies()
    {
        // 200000 bytes of i times 7 wrapped to a byte, so the content is not uniform; for example,
        // i = 40 gives 280, which is stored as 24.
        var package = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        Publish("1.3.0", package);
        Assert.Equal(_server.ManifestUrl, _settings.ManifestUrl);

        var check = await CheckAsync();
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        Assert.Equal("1.3.0", check.LatestVersion);
        Assert.Null(check.DownloadProbeError);

        var download = await DownloadAsync(check);
        Assert.Equal(UpdateDownloadStatus.Completed, download.Status);
        Assert.True(UpdateSha256Policy.ShouldVerifySha256(_settings, check.Manifest!.Sha256));
        var verify = await new UpdateIntegrityService().VerifySha256Async(download.InstallerPath!, check.Manifest.Sha256);
        Assert.Equal(UpdateIntegrityStatus.Pass, verify.Status);
        Assert.Equal(package, File.ReadAllBytes(download.InstallerPath!));
    }

    [Fact]
    public async Task PackageGoneFromTheServerFailsTheDownloadAndLeavesNoFile()
    {
        var served = Publish("1.3.0", [1, 2, 3]);
        var check = await CheckAsync();
        // The installer is deleted after the check has succeeded, so only the download request
        // hits a missing file.
        File.Delete(served);

        var download = await DownloadAsync(check);

        Assert.Equal("download_404", download.FailureReason);
        // A failed download must not leave a partial file in the updates directory.
        Assert.Empty(Directory.GetFiles(UpdatePathsHelper.GetUpdatesDirectory()));
    }
}
