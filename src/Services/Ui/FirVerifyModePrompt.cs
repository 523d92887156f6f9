using System.Windows;
using MineLix.Models;
using MineLix.Views;

namespace MineLix.Services.Ui;

/// <summary>Phase 6B — prompt UI only; does not start measurements.</summary>
public static class FirVerifyModePrompt
{
    /// <summary>Unit-test hook for CX3/uiMode — avoids real WPF dialogs in headless runs.</summary>
    public static Func<Window, FirVerifyMode>? TestPromptOverride { get; set; }

    public static FirVerifyMode Prompt(Window? owner)
    {
        // The hook is read once, so the null check and the call use the same delegate even if it
        // is reassigned meanwhile.
        var hook = TestPromptOverride;
        if (hook != null)
            return hook(owner!);

        var dialog = new FirVerifyModeWindow
        {
            Owner = owner,
        };
        // A dialog closed without confirming (false or null result) maps to Cancel.
        if (dialog.ShowDialog() != true)
            return FirVerifyMode.Cancel;
        return dialog.SelectedMode;
    }
}
