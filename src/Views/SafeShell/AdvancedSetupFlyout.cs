/*
 * Flyout panel whose code-behind forwards backdrop clicks, which close the flyout, and the
 * refresh-devices button to the main view model. With any other DataContext, both do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class AdvancedSetupFlyout : System.Windows.Controls.UserControl
{
    public AdvancedSetupFlyout()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A press of any mouse button on the backdrop closes the flyout.
    /// </summary>
    private void Backdrop_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseAdvancedSetupCommand.Execute(null);
        }
    }

    private void MicDeviceCombo_OnDropDownOpened(object? sender, EventArgs e)
    {
    }

    private void OutputDeviceCombo_OnDropDownOpened(object? sender, EventArgs e)
    {
    }

    private void RefreshDevicesButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.RequestRefreshAudioDevicesForced();
        }
    }
}
