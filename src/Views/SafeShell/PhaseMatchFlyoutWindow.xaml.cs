/*
 * Merges theme resources into the application resources before loading the window's markup.
 */
using System.Windows;

namespace MineLix.Views.SafeShell;

public partial class PhaseMatchFlyoutWindow : Window
{
    public PhaseMatchFlyoutWindow()
    {
        Services.Ui.SafeShellThemeResources.EnsureMergedIntoApplicationResources();
        InitializeComponent();
    }
}
