/*
 * Window that hosts the band SPL dashboard view and hands it the window's DataContext after the
 * first render if it has none. It also lets Escape close layered UI one step at a time.
 */
using System.Windows;
using System.Windows.Input;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class BandSplDashboardWindow : Window
{
    public BandSplDashboardWindow()
    {
        InitializeComponent();
        // The markup names no types of this assembly, so the dashboard view is placed here.
        DashboardRoot.Content = new BandSplDashboardView();
    }

    /// <summary>
    /// Prefers the window's own DataContext and falls back to the hosted root's.
    /// </summary>
    public BandSplDashboardViewModel? DashboardViewModel =>
        DataContext as BandSplDashboardViewModel ??
        DashboardRoot.DataContext as BandSplDashboardViewModel;

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (DataContext is not null && DashboardRoot.DataContext is null)
        {
            DashboardRoot.DataContext = DataContext;
        }
    }

    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the detail first, then the picker, and closes the window only when neither
        // is open. With both open, three presses are needed to close the window.
        if (e.Key == Key.Escape)
        {
            if (DashboardViewModel?.IsDetailOpen == true)
            {
                DashboardViewModel.CloseDetailCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (DashboardViewModel?.IsPickerOpen == true)
            {
                DashboardViewModel.CancelPickerCommand.Execute(null);
                e.Handled = true;
                return;
            }

            Close();
            e.Handled = true;
        }
    }
}
