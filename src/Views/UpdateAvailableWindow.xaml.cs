/*
 * Dialog announcing an available update. It copies display values from UpdateAvailableViewModel
 * into its controls, and Update Now hands the manifest, settings and optional MainViewModel to
 * UpdateFlowCoordinator. Later closes with DialogResult false, and a flow that starts closes it
 * with true.
 */
using System.Windows;
using MineLix.Models.Update;
using MineLix.Services.Ui;
using MineLix.Services.Update;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateAvailableViewModel _viewModel;
    private readonly UpdateManifest _manifest;
    private readonly UpdateSettings _settings;
    private readonly MainViewModel? _mainViewModel;

    public UpdateAvailableWindow(
        UpdateAvailableViewModel viewModel,
        UpdateManifest manifest,
        UpdateSettings settings,
        MainViewModel? mainViewModel = null)
    {
        _viewModel = viewModel;
        _manifest = manifest;
        _settings = settings;
        _mainViewModel = mainViewModel;

        // Theme resources are merged into the application resources before InitializeComponent, so
        // the XAML can resolve them.
        SafeShellThemeResources.EnsureMergedIntoApplicationResources();
        InitializeComponent();
        BindViewModel();
    }

    private void BindViewModel()
    {
        ProductNameText.Text = _viewModel.ProductName;
        CurrentVersionRun.Text = _viewModel.CurrentVersion;
        LatestVersionRun.Text = _viewModel.LatestVersion;
        ReleaseDateRun.Text = _viewModel.ReleaseDate;
        ReleaseNotesItems.ItemsSource = _viewModel.ReleaseNotes;
        Title = $"Update Available — {_viewModel.ProductName}";
    }

    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void UpdateNowButton_OnClick(object sender, RoutedEventArgs e)
    {
        // While a download window is open, further clicks are ignored.
        if (UpdateFlowCoordinator.IsDownloadWindowOpen)
        {
            return;
        }

        // The button stays disabled during the attempt, which blocks repeated starts. It is
        // re-enabled only if the flow fails to begin.
        UpdateNowButton.IsEnabled = false;

        if (!UpdateFlowCoordinator.TryBeginUpdateNowFlow(this, _manifest, _settings, _mainViewModel))
        {
            UpdateNowButton.IsEnabled = true;
            return;
        }

        // Starting the installer shuts the app down, which has closed this window already;
        // DialogResult can no longer be set then.
        if (!IsVisible)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
