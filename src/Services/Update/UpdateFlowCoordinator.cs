using System.Windows;
using MineLix.Models.Update;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;
using MineLix.Views;

namespace MineLix.Services.Update;

/// <summary>
/// The "Update now" flow: checks that the download may start, then shows the download window
/// modally over the given owner, plus the message boxes that window needs.
/// </summary>
public static class UpdateFlowCoordinator
{
    private const string Caption = "Update";

    public static bool IsDownloadWindowOpen { get; private set; }

    /// <summary>
    /// Returns false, after telling the user why, when the manifest has no valid SHA-256 or a
    /// measurement is running. Otherwise shows the download window until it closes and returns
    /// true.
    /// </summary>
    public static bool TryBeginUpdateNowFlow(
        Window owner,
        UpdateManifest manifest,
        UpdateSettings settings,
        MainViewModel? viewModel)
    {
        if (IsDownloadWindowOpen)
            return false;

        if (!UpdateSha256Policy.CanStartDownload(settings, manifest.Sha256))
        {
            DiagnosticLog.Update("update_now blocked reason=missing_sha256");
            MessageBox.Show(owner,
                "Bản cập nhật không có mã SHA-256 hợp lệ nên không thể tải an toàn.",
                Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (viewModel != null
            && UpdatePromptGateHelper.ShouldDeferUpdatePrompt(
                viewModel.IsMeasuring,
                viewModel.IsMeasureRunGateBusy,
                viewModel.IsBetaIoCheckBusy,
                viewModel.IsCableTestRunning))
        {
            DiagnosticLog.Update("update_now deferred reason=measurement_running");
            MessageBox.Show(owner,
                "Đang đo hoặc kiểm tra I/O. Hãy đợi xong rồi cập nhật.",
                Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var window = new UpdateDownloadWindow(manifest, settings) { Owner = owner };
        IsDownloadWindowOpen = true;
        try
        {
            window.ShowDialog();
        }
        finally
        {
            IsDownloadWindowOpen = false;
        }

        return true;
    }

    public static void ShowIntegrityFailure(Window owner)
    {
        DiagnosticLog.Update("integrity failure shown");
        MessageBox.Show(owner,
            "File cập nhật không khớp mã SHA-256 và đã bị xoá. Không cài đặt file này.",
            Caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static bool PromptInstallNow(Window owner) =>
        MessageBox.Show(owner,
            "Đã tải và xác minh bản cập nhật. Đóng ứng dụng và cài đặt ngay?",
            Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static void ShowDownloadFailure(Window owner, string reason)
    {
        MessageBox.Show(owner,
            "Không tải được bản cập nhật: " + UpdateStatusMessages.DescribeFailure(reason),
            Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
