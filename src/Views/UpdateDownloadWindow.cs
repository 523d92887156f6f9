/*
 * Window that downloads an update installer as soon as it loads, verifies its SHA-256 hash when
 * policy asks, and then offers to launch it. Progress and state go through the view model that the
 * markup binds to. One cancellation source is shared by the running flow, the Cancel button and
 * window closing. Every failure ends in a state with Close, and with Retry except after a hash
 * mismatch; Retry reruns the whole flow.
 */
using System;
using System.Windows;
using MineLix.Models.Update;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using MineLix.Services.Update;
using MineLix.ViewModels;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Controls;

namespace MineLix.Views;

public partial class UpdateDownloadWindow : Window
{
    private readonly UpdateManifest _manifest;
    private readonly UpdateSettings _settings;
    /// <summary>
    /// Each window creates its own download and integrity services.
    /// </summary>
    private readonly UpdateDownloadService _downloadService = new();
    private readonly UpdateIntegrityService _integrityService = new();
    /// <summary>
    /// Replaced on every run of the flow, and cancelled by the Cancel button and when the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? _operationCts;

    public UpdateDownloadViewModel ViewModel { get; }

    public UpdateDownloadWindow(UpdateManifest manifest, UpdateSettings settings)
    {
        _manifest = manifest;
        _settings = settings;
        ViewModel = new UpdateDownloadViewModel
        {
            ProductName = string.IsNullOrWhiteSpace(manifest.Title) ? "Galbevel Tools Analyzer Beta" : manifest.Title,
            LatestVersion = manifest.LatestVersion
        };

        // Theme resources are merged before InitializeComponent so the markup can resolve them.
        SafeShellThemeResources.EnsureMergedIntoApplicationResources();
        InitializeComponent();
        DataContext = ViewModel;
        Loaded += OnLoaded;
        Closed += (_, _) => _operationCts?.Cancel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the download start only on the first load.
        Loaded -= OnLoaded;
        // Started without awaiting, so the handler returns at once while the flow reports through
        // the view model.
        _ = RunDownloadFlowAsync();
    }

    private async Task RunDownloadFlowAsync()
    {
        ResetForDownload();
        // A fresh source per run keeps a retry from starting already cancelled by an earlier
        // Cancel.
        _operationCts = new CancellationTokenSource();
        var token = _operationCts.Token;

        var progress = new Progress<UpdateDownloadProgressReport>(report =>
        {
            Dispatcher.Invoke(() =>
            {
                // An unknown or non-positive total size shows an indeterminate bar. For example,
                // TotalBytes null gives indeterminate, while 1000 shows report.Percent.
                ViewModel.IsIndeterminate = report.TotalBytes is null or <= 0;
                ViewModel.ProgressPercent = report.Percent;
            });
        });

        var downloadResult = await _downloadService.DownloadInstallerAsync(_manifest, _settings, progress, token)
            .ConfigureAwait(true);

        if (downloadResult.Status == UpdateDownloadStatus.Canceled)
        {
            ShowFailedState("canceled", canRetry: true);
            return;
        }

        if (downloadResult.Status != UpdateDownloadStatus.Completed || downloadResult.InstallerPath is null)
        {
            // Any other status, or Completed without a path, counts as a failure. A missing reason
            // is treated as network, which also brings up the download-failure dialog.
            ShowFailedState(downloadResult.FailureReason ?? "network", canRetry: true);
            return;
        }

        await VerifyAndPromptAsync(downloadResult.InstallerPath, token).ConfigureAwait(true);
    }

    private async Task VerifyAndPromptAsync(string installerPath, CancellationToken cancellationToken)
    {
        Dispatcher.Invoke(() =>
        {
            ViewModel.CanCancel = false;
            ViewModel.IsIndeterminate = true;
            ViewModel.StatusText = "Verifying file...";
        });

        UpdateIntegrityResult verify;
        // The policy decides from the settings and the manifest hash whether to verify. A Skipped
        // result passes the checks below just as a match does.
        if (UpdateSha256Policy.ShouldVerifySha256(_settings, _manifest.Sha256))
        {
            verify = await _integrityService.VerifySha256Async(
                installerPath,
                _manifest.Sha256,
                deleteOnMismatch: true,
                cancellationToken).ConfigureAwait(true);
        }
        else
        {
            DiagnosticLog.Update("sha256 verify skipped debug_unsafe");
            verify = UpdateIntegrityResult.Skipped();
        }

        if (verify.Status == UpdateIntegrityStatus.Mismatch)
        {
            UpdateFlowCoordinator.ShowIntegrityFailure(this);
            // A hash mismatch shows the integrity dialog and offers no retry.
            ShowFailedState("sha256_mismatch", canRetry: false);
            return;
        }

        if (verify.Status == UpdateIntegrityStatus.Error)
        {
            // Verification errors, unlike mismatches, allow a retry.
            ShowFailedState("verify_error", canRetry: true);
            return;
        }

        // The path is marked verified before either launch route uses it: the prompt below or the
        // Install Now button.
        UpdateInstallerLauncher.MarkVerified(installerPath);
        ViewModel.VerifiedInstallerPath = installerPath;

        Dispatcher.Invoke(() =>
        {
            ViewModel.IsIndeterminate = false;
            ViewModel.ProgressPercent = 100;
            ViewModel.StatusText = "Ready to install...";
            ViewModel.ShowInstallNow = true;
            ViewModel.ShowLater = true;
            ViewModel.CanCancel = false;
        });

        // If the user declines, the window stays in the ready state with the Install Now and Later
        // buttons.
        var installNow = UpdateFlowCoordinator.PromptInstallNow(this);
        if (installNow)
        {
            UpdateInstallerLauncher.LaunchVerifiedAndShutdown(installerPath);
        }
    }

    private void ResetForDownload()
    {
        ViewModel.StatusText = "Downloading installer...";
        ViewModel.ProgressPercent = 0;
        ViewModel.IsIndeterminate = true;
        ViewModel.CanCancel = true;
        ViewModel.ShowClose = false;
        ViewModel.ShowRetry = false;
        ViewModel.ShowInstallNow = false;
        ViewModel.ShowLater = false;
        ViewModel.VerifiedInstallerPath = null;
    }

    private void ShowFailedState(string reason, bool canRetry)
    {
        Dispatcher.Invoke(() =>
        {
            ViewModel.CanCancel = false;
            ViewModel.IsIndeterminate = false;
            ViewModel.ShowRetry = canRetry;
            ViewModel.ShowClose = true;
            ViewModel.StatusText = reason switch
            {
                "canceled" => "Download canceled.",
                "sha256_mismatch" => "Update file failed integrity check.",
                _ => "Download failed."
            };
        });

        // Only the network and http_error reasons show an extra failure dialog. Canceled,
        // sha256_mismatch and verify_error just update the status.
        if (reason is "network" or "http_error")
        {
            UpdateFlowCoordinator.ShowDownloadFailure(this, reason);
        }
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        _operationCts?.Cancel();
    }

    private async void RetryButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Retry resets the view model and reruns the download and verification.
        await RunDownloadFlowAsync();
    }

    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void InstallNowButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores the click until verification has stored an installer path.
        if (string.IsNullOrWhiteSpace(ViewModel.VerifiedInstallerPath))
        {
            return;
        }

        UpdateInstallerLauncher.LaunchVerifiedAndShutdown(ViewModel.VerifiedInstallerPath);
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
