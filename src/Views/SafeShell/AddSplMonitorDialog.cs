/*
 * Modal dialog that asks its view model to build a monitor definition and exposes it through
 * ResultDefinition. DialogResult tells the caller whether to read it.
 */
using System.Windows;
using MineLix.Models;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class AddSplMonitorDialog : Window
{
    public SplMonitorDefinition? ResultDefinition { get; private set; }

    public AddSplMonitorDialog()
    {
        InitializeComponent();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var vm = DataContext as AddSplMonitorDialogViewModel;
        if (vm is null)
        {
            DialogResult = false;
            Close();
            return;
        }

        // A null result keeps the dialog open so the user can correct the input, and DialogResult
        // stays unset.
        ResultDefinition = vm.BuildResult();
        if (ResultDefinition is null)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
