/*
 * Single-line text prompt. Callers set PromptText and InitialText, show it modally, then read
 * ResultText, which stays empty unless OK is pressed.
 */
using System.Windows;

namespace MineLix.Views;

public partial class InputDialogWindow : Window
{
    public InputDialogWindow()
    {
        InitializeComponent();
        // Focus is set on Loaded, once the text box is in the visual tree, so the user can type at
        // once.
        Loaded += (_, _) => InputTextBox.Focus();
    }

    public string PromptText
    {
        get => PromptTextBlock.Text;
        set => PromptTextBlock.Text = value;
    }

    public string InitialText
    {
        get => InputTextBox.Text;
        set => InputTextBox.Text = value;
    }

    public string ResultText { get; private set; } = string.Empty;

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        ResultText = InputTextBox.Text;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
