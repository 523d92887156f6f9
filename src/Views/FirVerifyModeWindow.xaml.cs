/*
 * Asks the user for a FIR verification mode. Each button carries a mode name in its Tag and sets
 * SelectedMode, which stays Cancel unless a known mode is picked.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineLix.Views;

public partial class FirVerifyModeWindow : Window
{
    public MineLix.Models.FirVerifyMode SelectedMode { get; private set; } =
        MineLix.Models.FirVerifyMode.Cancel;

    public FirVerifyModeWindow()
    {
        InitializeComponent();
    }

    private void ModeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tagText)
        {
            return;
        }

        // An unrecognised tag yields Cancel but still returns a true dialog result, so the result
        // alone does not show that a mode was chosen.
        SelectedMode = tagText switch
        {
            "Quick" => MineLix.Models.FirVerifyMode.Quick,
            "Standard" => MineLix.Models.FirVerifyMode.Standard,
            "Confidence" => MineLix.Models.FirVerifyMode.Confidence,
            _ => MineLix.Models.FirVerifyMode.Cancel,
        };

        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        SelectedMode = MineLix.Models.FirVerifyMode.Cancel;
        DialogResult = false;
        Close();
    }
}
