/*
 * About dialog with four tab panels (overview, guide, contact, updates) switched by buttons. On
 * first load it fills version, build and release-channel lines and binds the updates panel to the
 * main view model when one was supplied. Link buttons open web pages through the shell, falling
 * back to a message showing the address, and the custom header lets the borderless window be
 * dragged except from its close button.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class AboutWindow : Window
{
    private const string DisplayBuildLabel = "Build 2026-07-15";
    /// <summary>
    /// Null when the parameterless constructor is used; the updates panel then keeps whatever
    /// DataContext it inherits.
    /// </summary>
    private readonly MainViewModel? _viewModel;

    public AboutWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public AboutWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribes first so the text and tab setup run once even if Loaded is raised again.
        Loaded -= OnLoaded;
        VersionLine.Text = $"Version: {GetDisplayVersion()}";
        BuildLine.Text = DisplayBuildLabel;
        StatusLine.Text = ResolveReleaseStatusLabel();
        if (_viewModel != null)
        {
            UpdatesPanel.DataContext = _viewModel;
        }

        SelectTab(0);
    }

    private string ResolveReleaseStatusLabel()
    {
        return MineLix.Services.Update.UpdateChannelResolver.IsBetaBuild()
            ? "Beta"
            : "Stable";
    }

    private static string GetDisplayVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+', StringComparison.Ordinal);
            var core = plus > 0 ? info[..plus] : info;
            core = core.Replace("-beta", string.Empty, StringComparison.OrdinalIgnoreCase);
            return core.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? core : $"v{core}";
        }

        var version = assembly.GetName().Version;
        return version is null ? "v1.0.7" : $"v{version.Major}.{version.Minor}.{version.Build}";
    }

    private void TabOverview_Click(object sender, RoutedEventArgs e) => SelectTab(0);
    private void TabGuide_Click(object sender, RoutedEventArgs e) => SelectTab(1);
    private void TabContact_Click(object sender, RoutedEventArgs e) => SelectTab(2);
    private void TabUpdates_Click(object sender, RoutedEventArgs e) => SelectTab(3);

    /// <summary>
    /// Index 0 to 3 selects one panel and its button; any other value hides all four panels and
    /// dims every button.
    /// </summary>
    private void SelectTab(int index)
    {
        OverviewPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        GuidePanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        ContactPanel.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        UpdatesPanel.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;

        HighlightTab(TabOverviewButton, index == 0);
        HighlightTab(TabGuideButton, index == 1);
        HighlightTab(TabContactButton, index == 2);
        HighlightTab(TabUpdatesButton, index == 3);
    }

    private void HighlightTab(System.Windows.Controls.Button button, bool selected)
    {
        // Unselected tabs are dimmed to 0.78 opacity with a transparent background.
        button.Opacity = selected ? 1 : 0.78;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        button.Background = selected
            ? new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x4A))
            : Brushes.Transparent;
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e) => OpenExternalUrlAsync("https://eq-helper.example");
    private void OpenGuide_Click(object sender, RoutedEventArgs e) => OpenExternalUrlAsync("https://eq-helper.example/huong-dan-su-dung.html");
    private void OpenSupport_Click(object sender, RoutedEventArgs e) => OpenExternalUrlAsync("https://eq-helper.example/lien-he-ho-tro.html");

    private void OpenDeveloperSupport_Click(object sender, RoutedEventArgs e) =>
        new DeveloperSupportWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Shell execution hands the URL to the system's default handler; the start runs on a pool
    /// thread, and ConfigureAwait(true) returns to the UI thread so the fallback message box can be
    /// shown with the address for manual copying.
    /// </summary>
    private static async Task OpenExternalUrlAsync(string url)
    {
        try
        {
            await Task.Run(() =>
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Không mở được trình duyệt.\n\nVui lòng truy cập:\n{url}\n\n({ex.Message})",
                "ToolsAnalyzer",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that originate inside the close button skip dragging, so the button still
        // receives its click.
        if (IsWithinHeaderCloseButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // Only single clicks start DragMove; double clicks are ignored.
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the hit element, returning true if HeaderCloseButton is an
    /// ancestor or the element itself.
    /// </summary>
    private bool IsWithinHeaderCloseButton(DependencyObject? current)
    {
        while (current is not null)
        {
            if (ReferenceEquals(current, HeaderCloseButton))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
