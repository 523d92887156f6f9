/*
 * Lets the user pick a tap-count choice with tagged buttons. The caller reads
 * SelectedTapCountIndex after Export closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineLix.Views;

public partial class AutoFirTapsExportWindow : Window
{
    public int SelectedTapCountIndex { get; private set; }

    public AutoFirTapsExportWindow()
    {
        InitializeComponent();
        ExportButton.IsEnabled = true;
    }

    /// <summary>
    /// A button whose Tag is not an integer string is ignored, which keeps the previous index,
    /// starting at 0.
    /// </summary>
    private void TapButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not string tagText ||
            !int.TryParse(tagText, out int tapIndex))
        {
            return;
        }

        SelectedTapCountIndex = tapIndex;
        ExportButton.IsEnabled = true;
    }

    private void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
