/*
 * Confirmation dialog shown after an export. The constructor fills every label from strings the
 * caller supplies. The buttons open the containing folder in Explorer with the file selected, copy
 * the full path to the clipboard, or close with DialogResult true. Failures in the folder and
 * clipboard actions are logged and otherwise ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using MineLix.Services.Audio;

namespace MineLix.Views;

public partial class SmaartExportSuccessDialog : Window
{
    /// <summary>
    /// Full path of the exported file, used by both the open-folder and the copy-path actions.
    /// </summary>
    private readonly string _fullPath;
    private readonly string _copiedPathFeedback;

    public SmaartExportSuccessDialog(
        string windowTitle,
        string successTitle,
        string fileLabel,
        string pathLabel,
        string fileName,
        string fullPath,
        string hiddenExtensionNote,
        string openFolderLabel,
        string copyPathLabel,
        string okLabel,
        string copiedPathFeedback)
    {
        InitializeComponent();
        Title = windowTitle;
        SuccessTitleText.Text = successTitle;
        FileLabelText.Text = fileLabel;
        PathLabelText.Text = pathLabel;
        FileNameText.Text = fileName;
        _fullPath = fullPath;
        FullPathText.Text = fullPath;
        HiddenExtensionNoteText.Text = hiddenExtensionNote;
        OpenFolderButton.Content = openFolderLabel;
        CopyPathButton.Content = copyPathLabel;
        OkButton.Content = okLabel;
        _copiedPathFeedback = copiedPathFeedback;
    }

    private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            string? dir = Path.GetDirectoryName(_fullPath);
            // If the path has no directory part or the folder does not exist, the click does
            // nothing.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                return;
            }

            // The /select switch makes Explorer open the folder with the file highlighted, and the
            // quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{_fullPath}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "[EXPORT-SMAART] openFolder");
        }
    }

    private void CopyPathButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_fullPath);
            // The feedback is shown only after the clipboard write succeeds, because an exception
            // skips these lines.
            CopyFeedbackText.Text = _copiedPathFeedback;
            CopyFeedbackText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "[EXPORT-SMAART] copyPath");
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
