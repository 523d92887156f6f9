/*
 * Closes the flyout through the view model's close command whenever the backdrop receives a mouse
 * press and DataContext is a MainViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class SmartFirGuideFlyout : UserControl
{
    public SmartFirGuideFlyout()
    {
        InitializeComponent();
    }

    private void Backdrop_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseOperatorSmartFirGuideCommand.Execute(null);
        }
    }
}
