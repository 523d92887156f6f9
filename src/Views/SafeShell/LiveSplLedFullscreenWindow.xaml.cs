using System.Windows;
using System.Windows.Input;

namespace MineLix.Views.SafeShell;

/// <summary>
/// Full-screen LED readout of the live SPL meter, bound to the main view model (which re-raises
/// LiveSplLedSnapshot with every meter update). Escape or a double click closes it.
/// </summary>
public partial class LiveSplLedFullscreenWindow : Window
{
    public LiveSplLedFullscreenWindow()
    {
        InitializeComponent();
    }

    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void Window_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) => Close();
}
