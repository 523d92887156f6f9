/*
 * Dialog code-behind whose cancel handler asks the bound main view model to refresh its auto-FIR
 * dialog state before closing.
 */
using System.Windows;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class AutoFirPhaseFlattenWindow : Window
{
    public AutoFirPhaseFlattenWindow()
    {
        InitializeComponent();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.RefreshAutoFirDialogState();
        }

        Close();
    }
}
