/*
 * Settings window code-behind. It shows a localized hint with the settings file location once the
 * window loads, lets the user drag the window by its header, and closes from the header button.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MineLix.Services;

namespace MineLix.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the hint setup run only once, even if Loaded is raised again.
        Loaded -= OnLoaded;

        try
        {
            string location = AppSettingsStore.SettingsFilePath;
            SettingsPathHint.Text = string.IsNullOrEmpty(location)
                ? string.Empty
                : Services.Ui.Loc.T("Settings_SavedPathHint", location);
        }
        catch
        {
            // Any failure while reading the path or formatting the hint leaves the hint blank
            // instead of breaking the window.
            SettingsPathHint.Text = string.Empty;
        }
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element, so a click on the close button or its
        // content does not start a drag.
        if (IsWithinHeaderCloseButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }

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

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
