/*
 * Code-behind for the phase tools panel. It forwards visibility changes and combo box selections
 * to MainViewModel when that is the DataContext, and stops the mouse wheel from changing a closed
 * combo box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class PhaseToolsView : UserControl
{
    public PhaseToolsView()
    {
        InitializeComponent();
    }

    private void PhaseToolsCombo_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Marking the wheel event handled while the drop-down is closed stops scrolling over the
        // panel from changing the selection.
        if (sender is ComboBox combo && !combo.IsDropDownOpen)
        {
            e.Handled = true;
        }
    }

    private void PhaseToolsView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.OnPhaseToolsTabVisibilityChanged(IsVisible);
        }
    }

    private void PhaseToolsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || sender is not ComboBox { } combo)
        {
            return;
        }

        if (viewModel.IsRefreshingPhaseToolsUi)
        {
            return;
        }

        // A selection counts as user-initiated only while the drop-down is open and focus is
        // inside the combo, so programmatic changes fail this test.
        bool userInitiated = combo.IsDropDownOpen && combo.IsKeyboardFocusWithin;
        string key = combo == PhaseModeCombo
            ? "PhaseModeCombo"
            : combo == SmoothingCombo
                ? "SmoothingCombo"
                : "UnknownCombo";

        viewModel.OnPhaseToolsComboSelectionObserved(key, userInitiated);
    }
}
