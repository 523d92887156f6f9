/*
 * Window that shows a diagnostic text and lets the user copy it to the clipboard or close.
 */
using System.Windows;

namespace MineLix.Views;

public partial class OutputRollbackDiagnosticWindow : Window
{
    private readonly string _text;

    public OutputRollbackDiagnosticWindow(string diagnosticText)
    {
        InitializeComponent();
        _text = diagnosticText;
        DiagnosticBody.Text = diagnosticText;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any clipboard exception is caught and ignored, so a failed copy shows no message and
            // leaves the window open.
            Clipboard.SetText(_text);
        }
        catch
        {
            /* swallow */
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
