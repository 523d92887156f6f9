using MineLix.Services.Update;

namespace MineLix.Tests;

/// <summary>
/// About (job 23): its Updates tab shows the update coordinator's last snapshot, and "Copy
/// diagnostics" copies that snapshot's text.
/// </summary>
public class AboutTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public async Task AboutShowsNotCheckedUntilACheckThenItsResultInTheDiagnostics()
    {
        var coordinator = new UpdateCoordinator();
        var before = coordinator.LastSnapshot;
        Assert.Null(before.LastCheckedUtc);
        Assert.Equal(UpdateSettings.ResolveCurrentVersion(), before.CurrentVersion);
        Assert.EndsWith("Message: " + UpdateStatusMessages.NotChecked, before.BuildDiagnosticsClipboardText());

        var manifestPath = _tmp.File("update.json");
        File.WriteAllText(manifestPath, """
            { "productId": "toolsanalyzer", "latestVersion": "9.1.0", "downloadUrl": "ftp://example.invalid/setup.exe",
              "sha256": "", "notes": [ "Help texts" ] }
            """);
        var settings = UpdateSettings.CreateDefault();
        settings.AllowLocalManifestForDebug = true;
        settings.LocalManifestPath = manifestPath;

        await coordinator.CheckAsync(UpdateCheckSource.Manual, settings);

        var text = coordinator.LastSnapshot.BuildDiagnosticsClipboardText();
        Assert.Contains("Status: Available", text);
        Assert.Contains("Latest version: 9.1.0", text);
        // The installer address is no web address, so the message tells that the file is missing
        // rather than offering the update.
        Assert.Contains("Download probe: download_404", text);
        Assert.EndsWith(UpdateStatusMessages.DescribeFailure("download_404"), text);
    }
}
