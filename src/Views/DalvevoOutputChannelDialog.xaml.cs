/*
 * Modal picker for one of eight output channels, OUT1 to OUT8, whose choice is returned through
 * SelectedChannel when OK closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineLix.Views;

public partial class DalvevoOutputChannelDialog : Window
{
    public string? SelectedChannel { get; private set; }

    public DalvevoOutputChannelDialog(string initial = "OUT1")
    {
        InitializeComponent();
        for (int i = 1; i <= 8; i++)
        {
            ChannelCombo.Items.Add($"OUT{i}");
        }
        // A null initial value falls back to OUT1.
        ChannelCombo.SelectedItem = initial ?? "OUT1";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // SelectedChannel is set only here, so Cancel leaves it null.
        SelectedChannel = ChannelCombo.SelectedItem?.ToString();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
