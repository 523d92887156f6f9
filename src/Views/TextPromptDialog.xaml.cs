/*
 * Modal text prompt that focuses the input once loaded. OK stores the trimmed text in ResultText,
 * and Cancel leaves ResultText null.
 */
using System.Windows;

namespace MineLix.Views;

public partial class TextPromptDialog : Window
{
    public string? ResultText { get; private set; }

    public TextPromptDialog(string title, string label, string initial = "")
    {
        InitializeComponent();
        Title = title;
        PromptLabel.Text = label;
        InputBox.Text = initial;
        Loaded += (_, _) => InputBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Because of the trim, input made only of spaces gives an empty string, not null.
        ResultText = InputBox.Text?.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
