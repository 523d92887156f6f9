/*
 * Three-way exit confirmation that records the choice in Result. Result starts as Cancel, so
 * closing the window any other way also counts as cancel. The warning panel shows only when an
 * audio session is active.
 */
using System.Windows;
using MineLix.Services.Ui;

namespace MineLix.Views;

public partial class ExitSessionDialog : Window
{
    public ExitSessionDialogResult Result { get; private set; } = ExitSessionDialogResult.Cancel;

    public ExitSessionDialog(bool audioSessionActive)
    {
        // Merging the shared theme resources first lets the XAML loaded by InitializeComponent
        // find them.
        SafeShellThemeResources.EnsureMergedIntoApplicationResources();
        InitializeComponent();
        AudioWarningPanel.Visibility = audioSessionActive ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveAndExit_Click(object sender, RoutedEventArgs e)
    {
        Result = ExitSessionDialogResult.SaveAndExit;
        DialogResult = true;
        Close();
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        Result = ExitSessionDialogResult.Discard;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = ExitSessionDialogResult.Cancel;
        DialogResult = false;
        Close();
    }
}
