/*
 * Dashboard view that passes its width changes to the view model and turns a tile click into the
 * open-detail command for that tile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class BandSplDashboardView : System.Windows.Controls.UserControl
{
    public BandSplDashboardView()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is BandSplDashboardViewModel vm)
        {
            vm.OnViewportWidthChanged(e.NewSize.Width);
        }
    }

    private void Tile_OnClick(object sender, MouseButtonEventArgs e)
    {
        // The tile's view model comes from the clicked element's Tag, so clicks on elements
        // without one are ignored.
        if (sender is not FrameworkElement fe ||
            fe.Tag is not BandSplTileViewModel vm ||
            DataContext is not BandSplDashboardViewModel dash)
        {
            return;
        }

        dash.OpenTileDetailCommand.Execute(vm);
    }
}
