using System.Windows;
using System.Windows.Input;

namespace MineLix.Views.SafeShell;

/// <summary>
/// Mic SPL calibration dialog (94 dB calibrator or external SPL meter), bound to the main view
/// model, which runs the session while the window is open and saves the offset once the reading
/// is valid and steady. Closing the window ends an unsaved session.
/// </summary>
public partial class MicCal94Window : Window
{
    public MicCal94Window()
    {
        InitializeComponent();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();

    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
