using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MineLix.Services.Ui;

public static class ChartKeyboardNavigationHelper
{
    /// <summary>Shared default Up/Down nudge (dB). Kept in sync across all charts.</summary>
    public const double DefaultStepDb = 1.0;

    /// <summary>Shift + Up/Down — coarse nudge (dB).</summary>
    public const double ShiftStepDb = 5.0;

    /// <summary>Step size for Up/Down vertical offset nudges (dB).</summary>
    public static double ResolveVerticalOffsetStepDb(ModifierKeys modifiers)
        => (modifiers & ModifierKeys.Shift) == 0 ? DefaultStepDb : ShiftStepDb;

    /// <summary>True while a text field, editable combo, or open drop-down owns the keyboard.</summary>
    public static bool ShouldIgnoreChartKeyboardShortcut(IInputElement? focusedElement)
    {
        if (focusedElement is null)
        {
            return false;
        }

        if (focusedElement is TextBox or PasswordBox or RichTextBox)
        {
            return true;
        }

        if (focusedElement is TextBoxBase)
        {
            return true;
        }

        // An open drop-down keeps Up/Down for moving through its items.
        if (focusedElement is ComboBox openCombo && openCombo.IsDropDownOpen)
        {
            return true;
        }

        // An editable combo is ignored only while its template text box has keyboard focus. Before
        // the template is applied there is no text box, so the shortcut goes through.
        if (focusedElement is ComboBox combo && combo.IsEditable)
        {
            var editableTextBox = combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;
            if (editableTextBox?.IsKeyboardFocused == true)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsChartVerticalOffsetKey(Key key)
        => key is Key.Up or Key.Down;

    /// <summary>
    /// Parses as (D0 or NumPad0) &amp;&amp; exactly Control, so Ctrl+Shift+0 does not reset.
    /// </summary>
    public static bool IsChartVerticalOffsetReset(Key key, ModifierKeys modifiers)
        => key is Key.D0 or Key.NumPad0 && modifiers == ModifierKeys.Control;
}
