/*
 * Help window whose website button opens the site in the default browser and ignores any failure
 * to launch it.
 */
using System.Diagnostics;
using System.Windows;

namespace MineLix.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/") { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
