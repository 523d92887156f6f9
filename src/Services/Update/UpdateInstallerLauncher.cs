using System.Diagnostics;
using System.IO;
using System.Windows;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Update;

/// <summary>
/// Starts a downloaded installer and closes the app. Only a file that passed verification
/// (<see cref="MarkVerified"/>), lies in the updates folder and still has the hash it had then is
/// started.
/// </summary>
public static class UpdateInstallerLauncher
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> VerifiedHashes = new(StringComparer.OrdinalIgnoreCase);

    public static void MarkVerified(string installerPath)
    {
        var full = Path.GetFullPath(installerPath);
        var hash = UpdateIntegrityService.ComputeSha256Hex(full);
        lock (Gate)
            VerifiedHashes[full] = hash;
        DiagnosticLog.Update("installer marked verified path=" + full);
    }

    /// <summary>True when the file was marked verified and its content has not changed since.</summary>
    private static bool IsStillVerified(string installerPath)
    {
        var full = Path.GetFullPath(installerPath);
        string? expected;
        lock (Gate)
            VerifiedHashes.TryGetValue(full, out expected);
        return expected != null
               && UpdatePathsHelper.IsUnderUpdatesFolder(full)
               && File.Exists(full)
               && string.Equals(UpdateIntegrityService.ComputeSha256Hex(full), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts the installer and shuts the app down so the installer can replace its files. Returns
    /// false, and leaves the app running, when the file is not (or no longer) verified or cannot
    /// be started.
    /// </summary>
    public static bool LaunchVerifiedAndShutdown(string installerPath)
    {
        if (!IsStillVerified(installerPath))
        {
            DiagnosticLog.Update("installer launch refused not_verified path=" + installerPath);
            MessageBox.Show(
                "Không thể chạy file cài đặt vì file chưa được xác minh hoặc đã bị thay đổi.",
                "Update",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(Path.GetFullPath(installerPath)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Update("installer launch failed " + ex.Message);
            MessageBox.Show("Không chạy được file cài đặt: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        DiagnosticLog.Update("installer launched; shutting down");
        Application.Current?.Shutdown();
        return true;
    }
}
